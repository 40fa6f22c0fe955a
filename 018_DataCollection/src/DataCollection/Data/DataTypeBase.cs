/*
 * Gathers a set of files for one kind of collected data and copies them into a fresh subfolder,
 * masking sensitive names on the way when masking patterns are registered. Callers add files
 * through SetFile or SetFiles, and derived types register patterns through the two protected Add
 * methods; all of this has to happen before Collect runs. Size works on the same file list. Each
 * output line passes through every pattern in turn. Lines of the malmeta JSON file that carry
 * machine, domain or user fields use the bare-name list instead of the backslash-wrapped one.
 */
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DataCollection.Data
{
    public class DataTypeBase
    {
#pragma warning disable 414
        /// <summary>
        /// Regexes applied to each collected line. File-name patterns are stored wrapped in
        /// backslashes, and IP patterns are stored as given.
        /// </summary>
        private List<string> _obfuscatePatterns = new List<string>();
        /// <summary>
        /// Bare file-name patterns, used only for free-text lines of the malmeta JSON file.
        /// </summary>
        private List<string> _obfuscatePatternsForMalmeta = new List<string>();


        private List<string> _filesToCollect = new List<string>();

#pragma warning restore 414
        /// <summary>
        /// Log source for this instance. The getter reports the runtime type, so log entries name
        /// the derived class.
        /// </summary>
        protected Type _source
        {
            get
            {
                return GetType();
            }
            set
            {
                _source = GetType();
            }
        }        

        public List<string> GetFileToCollect()
        {
            return _filesToCollect;
        }

        public virtual long Size()
        {
            return FileHelper.GetFilesSize( _filesToCollect);
        }

        public virtual bool Collect(string collectDir)
        {
            try
            {
                CallbackLogManager.Instance.InfoFormat(_source, "Starting to collect: {0}", GetType().Name);

                //create destination directory
                string dataTypeDir = Path.Combine(collectDir, GetType().Name + Guid.NewGuid().ToString());
                Directory.CreateDirectory(dataTypeDir);

                // With no patterns registered, files are copied unchanged; otherwise every file
                // goes through line-based masking.
                if (_obfuscatePatterns.Count == 0)
                {
                    //Just copy file
                    _filesToCollect.ForEach(file => FileHelper.CopyFile(file, Path.Combine(dataTypeDir, Path.GetFileName(file))));
                }
                else
                {
                    //Foreach file need to collect 

                    _obfuscatePatterns = _obfuscatePatterns.OrderByDescending(x => x).ToList();
                    _obfuscatePatternsForMalmeta = _obfuscatePatternsForMalmeta.OrderByDescending(x => x).ToList();

                    _filesToCollect.ForEach(file => ObfuscateFile(file, Path.Combine(dataTypeDir, Path.GetFileName(file))));
                }
                return true;
            }
            catch (Exception ex)
            {
                // A failure at any point, even partway through the file list, ends collection with
                // false, and files already written stay in the new folder.
                CallbackLogManager.Instance.ErrorFormat(_source, "Exception occurred during collect {0}, Exception: {1}", GetType().Name, ex.ToString());
                return false;
            }
        }
        
        public void SetFile(string fileToCollect)
        {
            // A missing path is logged and skipped rather than thrown, so one absent file does not
            // stop the rest.
            if(!File.Exists(fileToCollect))
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "File: {0} not exist", fileToCollect);
                return;
            }

            _filesToCollect.Add(fileToCollect);
        }
        
        public void SetFiles(string[] filesToCollect, List<string> excludedFiles = null)
        {
            // Without an exclusion list, paths are added as given and skip the existence check
            // that SetFile performs.
            if (excludedFiles == null)
            {
                _filesToCollect.AddRange(filesToCollect);
            }
            else
            {
                // Each exclusion entry is a regex matched anywhere in the full path, not anchored.
                // An entry \.log$ drops C:\logs\a.log, while an entry logs drops every path
                // containing that text.
                foreach (var file in filesToCollect)
                {
                    //Need to exclude file as there is no file pattern (*,?)
                    if (excludedFiles.Any(excludedFile=>Regex.Match(file, excludedFile).Success))
                    {
                        CallbackLogManager.Instance.InfoFormat(_source, "Excluding: {0}", file);
                        continue;
                    }

                    SetFile(file);
                }
            }
        }

        protected void AddObfuscationPatternsForFile(string pattern)
        {
            if (String.IsNullOrEmpty(pattern))
                return;

            //Add double back-slash to pattern for regex
            _obfuscatePatterns.Add(string.Format("\\\\{0}\\\\", pattern));
            _obfuscatePatternsForMalmeta.Add(pattern);
        }

        protected void AddObfuscationPatternsForIP(string pattern)
        {
            if (String.IsNullOrEmpty(pattern))
                return;

            // IP patterns go only into the main list, so malmeta free-text lines are not
            // IP-masked.
            _obfuscatePatterns.Add(pattern);
        }

        private void ObfuscateFile(string inputFile, string outputFile)
        {
            bool isMalmetaFile = false;

            if (Path.GetFileName(inputFile) == Const.Constants.MalmetaJsonJs)
                isMalmetaFile = true;

            //Obfuscate file

            //Need to append new lines
            using (FileStream stream = new FileStream(outputFile, FileMode.Append, FileAccess.Write))
            {
                // The output is opened for append, so two inputs with the same file name land in
                // one output file, the second after the first.
                using (StreamWriter outputWriter = new StreamWriter(stream))
                {
                    //Open file for reading
                    using (StreamReader inputReader = File.OpenText(inputFile))
                    {
                        string line=String.Empty;
                        while ((line = inputReader.ReadLine()) !=null)
                        {
                            // Free-text fields of malmeta_json.js are masked with the bare name patterns.
                            if (isMalmetaFile && IsObfuscateFreeText(line))
                            {
                                ObfuscateData(line, outputWriter, _obfuscatePatternsForMalmeta);
                            }
                            else
                            {
                                ObfuscateData(line, outputWriter, _obfuscatePatterns);
                            }
                        }
                        
                    }
                }
            }

        }

        private void ObfuscateData(string line, StreamWriter sw, List<string> obfuscatePatterns)
        {

            foreach (var pattern in obfuscatePatterns)
            {
                // Each replacement works on the previous result and ignores case, so an XXX
                // produced by one pattern can be matched by a later one.
                line = Regex.Replace(line, pattern, @"XXX", RegexOptions.IgnoreCase);
            }
            sw.WriteLine(line);
        }

        /// <summary>
        /// A line counts as free text when it contains any of the three field-name constants
        /// anywhere, as ordinal substrings.
        /// </summary>
        private bool IsObfuscateFreeText(string s)
        {
            //free text fields
            return s.Contains(Const.Constants.MachineName) || s.Contains(Const.Constants.DomainName) || s.Contains(Const.Constants.UserName);
        }
    }
}
