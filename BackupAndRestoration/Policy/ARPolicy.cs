using System;
using System.Collections.Generic;
using System.Linq;
using BackupAndRestoration.Entities;
using BackupAndRestoration.Entities.Policy;
using BackupAndRestoration.Helpers;
using Newtonsoft.Json;

namespace BackupAndRestoration.Policy
{
    /// <summary>
    /// The anti-ransomware policy. UpdatePolicy takes it as JSON; sections it leaves out keep their
    /// values.
    /// </summary>
    public class ARPolicy
    {
        public delegate void PolicyChanged();

        private static readonly ARPolicy _instance = new ARPolicy();

        private static readonly JsonSerializerSettings _settings = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };

        public event PolicyChanged PolicyChangedEvent;

        public static ARPolicy Instance
        {
            get { return _instance; }
        }

        public bool AntiRansomewareEnabled { get; set; }

        public DetectionsPolicy Detections { get; set; } = new DetectionsPolicy();

        public SilentDetectionsPolicy SilentDetections { get; set; } = new SilentDetectionsPolicy();

        public List<SpecialFolderExclusions> FolderExclusions { get; set; } = new List<SpecialFolderExclusions>();

        public void UpdatePolicy(string policyJson)
        {
            JsonConvert.PopulateObject(policyJson, this, _settings);
            this.PolicyChangedEvent?.Invoke();
        }

        /// <summary>
        /// The first exclusion whose folder holds path, or null.
        /// </summary>
        public SpecialFolderExclusions SearchFolderExclusion(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            return this.FolderExclusions.FirstOrDefault(exclusion => !string.IsNullOrEmpty(exclusion.Path) &&
                path.StartsWith(EnvironmentVariables.Instance.ExpandEnvironmentVariables(exclusion.Path, false), StringComparison.OrdinalIgnoreCase));
        }
    }
}
