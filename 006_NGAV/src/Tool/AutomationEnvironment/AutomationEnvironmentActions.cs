using System;
using System.IO;
using NGAV.Const;
using EPNetUtils.Helper;
using NGAV.Logging;
using System.Xml.Serialization;

namespace NGAV.Tool.AutomationEnvironment
{
    /// <summary>
    /// Automation hooks write policy, detection and engine-status files into shared folders only
    /// when the registry flag AutomationEnabled equals 1; every write swallows its own failures.
    /// </summary>
    public static class AutomationEnvironmentActions
    {
        internal readonly static bool AutomationEnvironment = false;
        private static Type _source = typeof(AutomationEnvironmentActions);

        /// <summary>
        /// On startup the three shared folders are deleted and recreated, so files left from an
        /// earlier run never survive. Any failure, including a missing or non-integer registry
        /// value, leaves the automation flag false.
        /// </summary>
        static AutomationEnvironmentActions()
        {
            try
            {
                // The cast to int throws if the value is absent or of another type; the catch
                // below turns that into false.
                AutomationEnvironment = ((int)RegistryHelper.GetValueByPath(RegistryHelper.OpenKey_Software_x86(false), Constants.EPRegKey, "AutomationEnabled") == 1) ? true : false;

                if (AutomationEnvironment)
                {
                    var lastPolicyFromBladeDirectoryInfo = new DirectoryInfo(Constants.LastPolicyFromBladePath);
                    if (lastPolicyFromBladeDirectoryInfo.Exists) DirectoryHelper.ForceDeleteDirectory(lastPolicyFromBladeDirectoryInfo, true);
                    lastPolicyFromBladeDirectoryInfo.Create();

                    var detectionsFromBladeDirectoryInfo = new DirectoryInfo(Constants.DetectionsPath);
                    if (detectionsFromBladeDirectoryInfo.Exists) DirectoryHelper.ForceDeleteDirectory(detectionsFromBladeDirectoryInfo, true);
                    detectionsFromBladeDirectoryInfo.Create();
                    
                    var engineStatus = new DirectoryInfo(Constants.EngineStatus);
                    if (engineStatus.Exists) DirectoryHelper.ForceDeleteDirectory(engineStatus, true);
                    engineStatus.Create();
                }
            }
            catch
            {
                AutomationEnvironment = false;
            }
        }


        /// <summary>
        /// AutomationEnvironment relevant
        /// Sets indicators and rules paths
        /// </summary>
        public static void SetOptimusAutomationProtectionsLocation(ref string indicatorsPath, ref string rulesPath, ref string yaraPath)
        {
            // The ref arguments are overwritten only when the settings XML exists and
            // deserializes; otherwise the caller's paths stay as they were.
            try
            {
                if (!File.Exists(Constants.OptimusAutomationSettingsXmlPath))
                {
                    Logger.Instance.Log(LogLevel.Error, _source, "Engine is in optimus automation environment, but the xml for protections location is not found.");
                    return;
                }

                var optimusAutomationSettings = XMLHelper.XMLDeserializeObject<OptimusAutomationSettings>(File.ReadAllText(Constants.OptimusAutomationSettingsXmlPath));
                indicatorsPath = optimusAutomationSettings.IndicatorsPath;
                rulesPath = optimusAutomationSettings.RulesPath;
                yaraPath = optimusAutomationSettings.YaraPath;
            }
            catch (Exception e)
            {
                Logger.Instance.Log(LogLevel.Error, _source, "Engine is in optimus automation environment, but failed to load automation settings xml{0}Error:{0}{1}", Environment.NewLine, e.Message);
            }
        }

        /// <summary>
        /// AutomationEnvironment relevant
        /// Saves the policy in a new file in a shared folder that can then be used by an automation application
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="policyContent"></param>
        public static void UpdateLastPolicyArrival(string fileName, string policyContent)
        {
            if (!AutomationEnvironment)
            {
                return;
            }
            // Same file name overwrites the previous policy copy, so only the latest arrival per
            // name is kept.
            try
            {
                File.WriteAllText(Path.Combine(Constants.LastPolicyFromBladePath, fileName), policyContent);
            }
            catch (Exception) { } // do not fail the src code due to a failure in the automation flow
        }

        public static void UpdateDetection(string detectionJson)
        {
            if (!AutomationEnvironment)
            {
                return;
            }
            try
            {
                // Always the same file name, so each detection replaces the previous one; only the
                // latest detection is visible.
                File.WriteAllText(Path.Combine(Constants.DetectionsPath, Constants.SignatureInfojson), detectionJson);
            }
            catch (Exception) { } // do not fail the src code due to a failure in the automation flow
        }

        /// <summary>
        /// AutomationEnvironment relevant
        /// Replaces the engine status marker file in a shared folder that can then be used by an automation application
        /// </summary>
        /// <param name="engineStatus"></param>
        public static void UpdateEngineEnabled(EngineStatus engineStatus)
        {
            // The status is signalled by the name of a single empty file, such as the lowercased
            // enum value, so all existing files are removed first to leave exactly one marker.
            if (!AutomationEnvironment)
            {
                return;
            }
            try
            {
                var arr = Directory.GetFiles(Constants.EngineStatus);
                if (arr.Length > 0)
                {
                    foreach (var file in arr)
                    {
                        File.Delete(file);
                    }
                }

                File.WriteAllText(Path.Combine(Constants.EngineStatus, engineStatus.ToString().ToLower()), string.Empty);
            }
            catch (Exception) { } // do not fail the src code due to a failure in the automation flow
        }

    }
}
