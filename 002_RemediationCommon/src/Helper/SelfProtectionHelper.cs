/*
 * Builds two static lists of protected folder and file paths from the self-protection XML config.
 * Before either list is first read, the static initializer runs the private constructor, which
 * fills a map of placeholder tokens to real Windows folders, loads the config file, selects the
 * path entries of the disallowed rules and expands each token in their values. Any failure along
 * the way is logged, not thrown, so the lists can end up empty or partly filled.
 */
using EPNetDAF;
using EPNetUtils.Core;
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace RemediationCommon.Helper
{
    public class SelfProtectionHelper
    {
        #region Properties

        private static readonly Type source = typeof(SelfProtectionHelper);
        /// <summary>
        /// Creating the single instance here is what fills SelfProtectionFolders and
        /// SelfProtectionFiles; nothing else assigns them.
        /// </summary>
        private static SelfProtectionHelper Instance = new SelfProtectionHelper();

        public static List<string> SelfProtectionFolders
        {
            get;
            private set;
        }

        public static List<string> SelfProtectionFiles
        {
            get;
            private set;
        }
        #endregion

        #region Private
        private enum SpSpecialFolder
        {
            WINDIR,
            WINSYSDIR,
            SYSWOWDIR,
            WINDRVDIR,
            CPAPPDATADIR,
            CPCOMMFILEDIR,
            CPEPSDIR,
            ROOT
        }

        /// <summary>
        /// Keys are looked up by their enum names as text, so each member name is also the token
        /// written in the config values.
        /// </summary>
        private static Dictionary<SpSpecialFolder, string> _specialFolders;

        private XmlNodeList _nodes;

        #endregion

        private SelfProtectionHelper()
        {
            SelfProtectionFolders = new List<string>();
            SelfProtectionFiles = new List<string>();
            _specialFolders = new Dictionary<SpSpecialFolder, string>();

            try
            {
                // FillSpecialFolder must run first, because the path expansion in
                // GetSelfProtectionFolders reads _specialFolders.
                FillSpecialFolder();
                XmlDocument vsconfig = LoadVsconfigXml();
                _nodes = ParseSelfProtectionPathes(vsconfig);
                GetSelfProtectionFolders();
            }
            catch (Exception e)
            {
                LoggerBase logger = CallbackLogManager.Instance;
                logger.Error(source, "Failed to load self protection configuration", e);
            }
        }


        private static void FillSpecialFolder()
        {
            _specialFolders[SpSpecialFolder.WINDIR] = Environment.GetEnvironmentVariable("WINDIR");
            _specialFolders[SpSpecialFolder.WINSYSDIR] = Environment.GetFolderPath(Environment.SpecialFolder.System);
            // SYSWOWDIR and ROOT are derived from WINDIR, so a missing WINDIR variable throws here
            // and ends the whole load.
            _specialFolders[SpSpecialFolder.SYSWOWDIR] = Path.Combine(_specialFolders[SpSpecialFolder.WINDIR], "SysWOW64");
            _specialFolders[SpSpecialFolder.WINDRVDIR] =
                Path.Combine(_specialFolders[SpSpecialFolder.WINSYSDIR], "drivers");
            _specialFolders[SpSpecialFolder.CPAPPDATADIR] =
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            _specialFolders[SpSpecialFolder.CPCOMMFILEDIR] =
                Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
            _specialFolders[SpSpecialFolder.CPEPSDIR] =
                Path.Combine(EnvironmentHelper.ProgramFiles_x86, "WeldeVel\\Endpoint Security");
            // ROOT is the parent of WINDIR; for example "C:\Windows" gives "C:\".
            _specialFolders[SpSpecialFolder.ROOT] = new FileInfo(_specialFolders[SpSpecialFolder.WINDIR]).DirectoryName;
        }

        private void GetSelfProtectionFolders()
        {
            foreach (XmlNode node in _nodes)
            {
                // A node without a value attribute throws here, which stops the loop; the
                // constructor logs it and keeps whatever was added so far.
                var value = node.Attributes["value"].Value;

                var path = ReplaceSpecialFolders(value);

                // For WINSYSDIR entries only the SysWOW64 form is kept, replacing the System32
                // form; for example "WINSYSDIR\x.sys" becomes "C:\Windows\SysWOW64\x.sys".
                if (value.Contains("WINSYSDIR"))
                {
                    path = ReplaceSpecialFolders(value.Replace("WINSYSDIR", "SYSWOWDIR")).Trim();
                }

                if (IsDirectory(node))
                {
                    // Directory paths always end in a backslash, so "C:\Data" is stored as
                    // "C:\Data\".
                    if (!path.EndsWith("\\"))
                    {
                        path += "\\";
                    }

                    // The duplicate check uses exact, case-sensitive string equality.
                    if (!SelfProtectionFolders.Contains(path))
                    {
                        SelfProtectionFolders.Add(path);
                    }
                }
                else if (!SelfProtectionFiles.Contains(path))
                {
                    SelfProtectionFiles.Add(path);
                }
            }
        }

        private string ReplaceSpecialFolders(string path)
        {
            foreach (KeyValuePair<SpSpecialFolder, string> kvp in _specialFolders)
            {
                path = path.Replace(kvp.Key.ToString(), kvp.Value);
            }

            return path;
        }

        private XmlDocument LoadVsconfigXml()
        {
            try
            {
                string xml = "";
                string vsconfigFilePath = DAFWrapper.GetSelfProtectionFileName();
                using (new WowHelper(vsconfigFilePath))
                {
                    xml = File.ReadAllText(vsconfigFilePath);
                }

                // This drops any text before the XML declaration; if no declaration is found,
                // IndexOf returns -1 and Substring throws, which is wrapped below.
                xml = xml.Substring(xml.IndexOf("<?xml "));
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(xml);
                return xmlDoc;
            }
            catch (Exception e)
            {
                throw new ApplicationException("LoadVsconfigXml failed", e);
            }
        }

        private XmlNodeList ParseSelfProtectionPathes(XmlDocument vscoonfig)
        {
            XmlNode root = vscoonfig.DocumentElement;
            // Takes only itementry nodes whose param is filename or path, under ruleentry elements
            // with allow="false" in the protourfiles rulegroup.
            return root.SelectNodes(
                "//rulegroup[@name=\"protourfiles\"]/ruleentry[@allow=\"false\"]/itementry[@param=\"filename\" or @param=\"path\"]"
                );
        }

        private bool IsDirectory(XmlNode node)
        {
            string value = node.Attributes["value"].Value;
            // A missing operator or context attribute is treated as an empty string, so the node
            // counts as a file.
            string @operator = node.Attributes["operator"] == null ? "" : node.Attributes["operator"].Value ?? "";
            string context = node.Attributes["context"] == null ? "" : node.Attributes["context"].Value ?? "";

            return context == "dirpath" || context == "dircontent" || @operator == "partialnocase";
        }

    }
}
