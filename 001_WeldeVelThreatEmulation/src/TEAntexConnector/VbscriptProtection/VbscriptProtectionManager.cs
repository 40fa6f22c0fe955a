/*
 * Reads VbscriptProtection.xml from the application base directory once, at construction, and
 * deserializes it twice: into the Antex-side Protection type and into the
 * Infrastructure.Configuration Protection type. A flag is set after each deserialization succeeds.
 * AddProtectionToTEPolicy takes server anti-exploit XML and appends a new enabled protection,
 * carrying the file's TE hooks, to every iexplore.exe image. AddProtectionToPolicy takes a file
 * policy and overwrites the hooks of enabled protections with id "3" in groups that hold an
 * iexplore.exe image. Both methods return the reserialized XML. They return the input unchanged
 * when processing throws or serialization yields nothing, and an empty string when their flag is
 * not set.
 */
using WeldeVel.ThreatEmulation.ExtensionsConnector.AppScanner.Parser;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using EPNetUtils.Core;
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;
using System;
using System.IO;

namespace WeldeVel.ThreatEmulation.TEAntexConnector.VbscriptProtection
{
    using File = System.IO.File;

    public class VbscriptProtectionManager
    {
        private System.Type _source = typeof(VbscriptProtectionManager);
        private bool _isInitAntex;
        private bool _isInitTE;
        private string _vbscriptProtectionData;
        private Protection _protection;
        private WeldeVel.ThreatEmulation.Infrastructure.Configuration.Protection _TEProtection;
        /// <summary>
        /// This id is stamped on the new TE protections and is also used to select existing
        /// protections in file policies.
        /// </summary>
        private string _vbscriptProtectionId = "3";
        /// <summary>
        /// Compared case-insensitively with the file-name part of each image path, so "C:\Program
        /// Files\Internet Explorer\IEXPLORE.EXE" matches.
        /// </summary>
        private string _iexplore = "iexplore.exe";
        private string _modeAll = "all";

        public VbscriptProtectionManager()
        {
            _isInitAntex = false;
            _isInitTE = false;

            try
            {
                _vbscriptProtectionData = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VbscriptProtection.xml"));
                
                // An empty file leaves both flags false, so both Add methods then return an empty
                // string.
                if (string.IsNullOrEmpty(_vbscriptProtectionData))
                {
                    return;
                }

                _protection = XMLHelper.XMLDeserializeObject<Protection>(_vbscriptProtectionData);
                _isInitAntex = true;

                // The flags are set in sequence, so if this second deserialization throws, only
                // the Antex side is usable.
                _TEProtection = XMLHelper.XMLDeserializeObject<Infrastructure.Configuration.Protection>(_vbscriptProtectionData);
                _isInitTE = true;
            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Warning, "VbscriptProtectionManager crash during ctor exception:{0}", e);
            }
        }

        public string AddProtectionToTEPolicy(string antiExploitFromServerStr)
        {
            if (!_isInitTE)
            {
                return string.Empty;
            }

            try
            {
                AntiExploit antiExploitFromServer = XMLHelper.XMLDeserializeObject<AntiExploit>(antiExploitFromServerStr);
                foreach (var image in antiExploitFromServer.Image)
                {
                    if (Path.GetFileName(image.Path).ToLower() != _iexplore.ToLower())
                    {
                        continue;
                    }

                    Infrastructure.Configuration.Protection protection = new Infrastructure.Configuration.Protection();
                    protection.Enabled = true;
                    protection.ExtendedTrapAllocation = false;
                    protection.Hooks = _TEProtection.Hooks;
                    protection.Id = _vbscriptProtectionId;
                    protection.Mode = _modeAll;
                    // The protection is appended even if the image already holds one with the same
                    // id.
                    image.Protection.Add(protection);
                }

                string res = ParserXml.Serialize<AntiExploit>(antiExploitFromServer);
                if (!string.IsNullOrEmpty(res))
                {
                    return res;
                }
            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Warning, "VbscriptProtectionManager crash during AddVbscriptProtectionToPolicy exception:{0}", e);
            }

            // Reached on an exception or an empty serialization result, so the caller keeps its
            // original policy.
            return antiExploitFromServerStr;
        }

        public string AddProtectionToPolicy(string antiExploitFromFileStr)
        {
            if (!_isInitAntex)
            {
                // An uninitialized manager returns an empty string, whereas a failure after
                // initialization returns the input.
                return string.Empty;
            }

            try
            {
                AntiExploitFromFile antiExploitFromFile = XMLHelper.XMLDeserializeObject<AntiExploitFromFile>(antiExploitFromFileStr);
                AddProtectionToAntexPolicy(antiExploitFromFile);
                string resStr = ParserXml.Serialize<AntiExploitFromFile>(antiExploitFromFile);

                if (!string.IsNullOrEmpty(resStr))
                {
                    return resStr;
                }
            }
            catch(Exception e)
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Warning, "VbscriptProtectionManager crash during AddVbscriptProtectionToPolicy exception:{0}", e);
            }
            
            return antiExploitFromFileStr;
        }

        /// <summary>
        /// Mutates the deserialized object in place: within each group that holds an iexplore.exe
        /// image, every enabled protection with id "3" receives the hooks loaded from the file. A
        /// group with several matching images repeats the same assignment with no further effect.
        /// </summary>
        private void AddProtectionToAntexPolicy(AntiExploitFromFile antiExploitFromFile)
        {
            foreach (var protectionGroup in antiExploitFromFile.ProtectionGroup)
            {
                foreach (var image in protectionGroup.Image)
                {
                    if (Path.GetFileName(image.Path).ToLower() != _iexplore.ToLower())
                    {
                        continue;
                    }

                    foreach (var protection in protectionGroup.Protection)
                    {
                        if (protection.Id != _vbscriptProtectionId)
                        {
                            continue;
                        }

                        // Disabled matching protections keep their existing hooks.
                        if (!protection.Enabled)
                        {
                            continue;
                        }

                        protection.Hooks = _protection.Hooks;
                    }
                }
            }
        }
    }
}
