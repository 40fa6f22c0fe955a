/*
 * Keeps the current static-analysis policy, decides whether a file may be scanned under it, and
 * tells listeners when it changes. ApplyPolicy clones the incoming policy, fills in a default
 * confidence, and compares it with the stored one as case-insensitive XML. Only a differing policy
 * is stored, has its extension list rebuilt and raises PolicyChangedEvent, which Engine.Start
 * subscribes to. EligibleForEngine reads both the stored policy and that extension list, so it
 * reports PolicyError until a first policy is applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using WeldeVel.ThreatEmulation.Infrastructure.File;
using WeldeVel.StaticAnalysis.Const;
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;
using System.Collections.Concurrent;
namespace WeldeVel.StaticAnalysis.Core.Configuration
{
    public class PolicyHandler
    {

        #region private vars
        private readonly System.Type _source = typeof(PolicyHandler);
        List<string> _supportedExtensions = new List<string>();



        private bool _firstPolicy = true;
        #endregion

        #region public events
        public event EventHandler<SAPolicy> PolicyChangedEvent;
        #endregion

        #region properties

        public SAPolicy Policy { get; private set; }

        /// <summary>
        /// Checks in this order: no policy gives PolicyError, monitoring Off gives UnInitialized, a
        /// StrongExt missing from the list gives NotSupportedExtension, otherwise Eligible. The
        /// match uses List.Contains, so it is exact and case-sensitive: "EXE" does not match a
        /// listed "exe".
        /// </summary>
        public EligibleErrorType EligibleForEngine(FileInfo record)
        {
            if (Policy == null)
                return EligibleErrorType.PolicyError;

            if (Policy.Monitoring == SAModeEnum.Off)
                return EligibleErrorType.UnInitialized;
            if (!SupportedExtensions.Contains(record.StrongExt))
                return EligibleErrorType.NotSupportedExtension;
            return EligibleErrorType.Eligible;

        }

        /// <summary>
        /// Clearing first means a policy without extension elements leaves the list empty, and
        /// every file then fails the extension check.
        /// </summary>
        private void setSupportExtensions()
        {
            _supportedExtensions.Clear();
            if (Policy == null)
                return;
            if (Policy.FileExtensions.FileExtensionElement == null)
                return;
            foreach (var ext in Policy.FileExtensions.FileExtensionElement)
            {
                _supportedExtensions.Add(ext.Ext);
            }
        }

        public List<string> SupportedExtensions
        {
            get
            {
                return _supportedExtensions;
            }
        }

        /// <summary>
        /// Reads and writes the stored policy directly, so it throws if no policy has been applied
        /// yet; negative values are dropped silently. Setting it raises no PolicyChangedEvent, so
        /// Engine keeps its earlier timeout until the next applied policy.
        /// </summary>
        public Int32 TimeOut
        {
            get
            {
                return Policy.TimeOut;
            }
            set
            {
                if (value < 0)
                    return;
                Policy.TimeOut = value;
            }
        }

        #endregion


        #region functions
        /// <summary>
        /// This function is called by the provider whenever policy should be changed.
        /// </summary>
        /// <param name="policy">new SAPolicy</param>
        public void ApplyPolicy(SAPolicy policy)
        {
            CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.Info, "Apply Policy is been called");
            var clone = (SAPolicy)policy.Clone();

            // None is replaced by Medium before the comparison, so a policy with None and one with
            // Medium count as the same.
            if(clone.DetectionByConfidence == SAConfidenceEnum.None)
            {
                clone.DetectionByConfidence = SAConfidenceEnum.Medium;
            }
            // The first call always takes this branch, because IsTheSamePolicy returns false while
            // no policy is stored.
            if (!IsTheSamePolicy(clone))
            {
                CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.Info, "parse policy - {0}", clone);
                //triger the set Ready only when we have legit chang in the policy.
                Policy = clone;

                // The extension list is rebuilt before the event is raised, so listeners and
                // EligibleForEngine already see the new list.
                setSupportExtensions();
                if (PolicyChangedEvent != null)
                    PolicyChangedEvent(this, Policy);
            }
            else
            {
                // Reached only when the policy matches the stored one; the first such call is
                // logged as the first policy and clears the flag, and later ones are logged as
                // skipped.
                if (_firstPolicy)
                {
                    CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.Info, "parse first policy - {0}", clone);
                    _firstPolicy = false;
                }       
                else
                {
                    CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.Info, "Skip Apply policy - same as current policy");
                }
            }


        }

        /// <summary>
        /// Make sure that the newPolicy to apply is not the same as the existing one (for performence imropvment).
        /// </summary>
        /// <param name="newPolicy">policy to compare with existings</param>
        /// <returns>true if equale else false</returns>
        private bool IsTheSamePolicy(SAPolicy newPolicy)
        {
            if (Policy == null)
                return false;
            // Both policies are serialized with the same options and compared after lower-casing,
            // so policies that differ only in letter case count as equal and are not applied.
            var currPolicyString = XMLHelper.XMLSerialize(Policy, true, false);
            var newPolicyString = XMLHelper.XMLSerialize(newPolicy, true, false);
            return (newPolicyString.ToLower() == currPolicyString.ToLower());
        }
        #endregion
    }
}
