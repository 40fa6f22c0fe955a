/*
 * Process-wide singleton holding two loaded policies: InternalInfo from the internal policy file,
 * and Info from the policy file or from XML pushed by a server. Both file names are resolved
 * against the application base directory. Init() loads both files once; Init(string) loads the
 * internal file only if it is missing and replaces Info only when the pushed XML differs; the
 * reload methods reread a file every time. No member here takes a lock, but UpdatesManager runs
 * the reloads inside the engine's _guard.
 */
using EPNetUtils.Helper;
using DataCollection.Const;
using DataCollection.Entities;
using DataCollection.Engine;
using DataCollection.Parsers;
using System;
using System.IO;
using EPNetUtils.Helper.Log;
namespace DataCollection.Settings
{
    public class Policy
    {
        private static Type _source = typeof(Policy);

        private static readonly Policy _instance = new Policy();
        public ParserDcPolicy Info;
        public DCInternalPolicy InternalInfo;
        /// <summary>
        /// Set from outside, for example by ExternalOperationTest; nothing in this class reads it.
        /// </summary>
        public bool IsDebug;

        private static string _currentExeDir = AppDomain.CurrentDomain.BaseDirectory;

        public static Policy Instance
        {
            get { return _instance; }
        }

        public void Init()
        {            
            // This guards on Info only. If Info was already set, for example by Init(string),
            // neither file is read, even when InternalInfo is still null.
            if (Info == null)
            {
                CallbackLogManager.Instance.DebugFormat(_source, "Init policy from file");
                InternalInfo = XMLHelper.XMLDeserializeObjectFromPath<DCInternalPolicy>(Path.Combine(_currentExeDir, Constants.InternalPolicy));
                // Serializing the object back logs what was actually parsed, including defaults
                // filled in by the DCInternalPolicy constructor, rather than the raw file text.
                string internalPolicyString = XMLHelper.XMLSerialize<DCInternalPolicy>(InternalInfo, false, true);
                CallbackLogManager.Instance.DebugFormat(_source, "Internal policy: {0}", internalPolicyString);
                
                Info = XMLHelper.XMLDeserializeObjectFromPath<ParserDcPolicy>(Path.Combine(_currentExeDir, Constants.Policy));
                string policyString = XMLHelper.XMLSerialize<ParserDcPolicy>(Info, false, true);
                CallbackLogManager.Instance.DebugFormat(_source, "Policy: {0}", policyString);
                
            }
        }

        /// <summary>
        /// Returns SamePolicy when the pushed XML matches the current policy, Succeeded when Info
        /// was set or replaced, and Faile when loading or parsing throws. On failure the earlier
        /// Info is kept, because the assignment is never reached.
        /// </summary>
        public InitPolicy Init(string policy)
        {
            CallbackLogManager.Instance.DebugFormat(_source, "Init policy from server");
            try
            {
                if (InternalInfo == null)
                {
                    InternalInfo = XMLHelper.XMLDeserializeObjectFromPath<DCInternalPolicy>(Path.Combine(_currentExeDir, Constants.InternalPolicy));
                    string internalPolicyString = XMLHelper.XMLSerialize<DCInternalPolicy>(InternalInfo, false, true);
                    CallbackLogManager.Instance.InfoFormat(_source, "Internal policy: {0}", internalPolicyString);
                }

                CallbackLogManager.Instance.InfoFormat(_source, "Policy: {0}", policy);

                if (Info == null)
                {
                    Info = XMLHelper.XMLDeserializeObject<ParserDcPolicy>(policy);
                }
                else
                {
                    // The pushed text is compared with Info serialized back to XML, both
                    // lowercased. It counts as unchanged only when it equals that serialization
                    // apart from letter case, so different whitespace or attribute order triggers
                    // a reload.
                    if (XMLHelper.XMLSerialize<ParserDcPolicy>(Info, false, true).ToLower() != policy.ToLower())
                    {
                        Info = XMLHelper.XMLDeserializeObject<ParserDcPolicy>(policy);
                    }
                    else
                    {
                        CallbackLogManager.Instance.Error(_source, "DCpolicy.xml will not be reloaded, no changes was made");
                        return InitPolicy.SamePolicy;
                    }
                }

                return InitPolicy.Succeeded;
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "Exception occurred during reload policy: {0}", ex.ToString());
                return InitPolicy.Faile;
            }
        }

        /// <summary>
        /// Rereads the policy file whether or not it changed, then has the engine reload so it
        /// works from the new Info. If deserialization throws, Engine.Reload is not reached and the
        /// exception goes to the caller.
        /// </summary>
        public void ReloadDCpolicy()
        {            
            CallbackLogManager.Instance.Info(_source, "Reloading dc policy");
            Info = XMLHelper.XMLDeserializeObjectFromPath<ParserDcPolicy>(Path.Combine(_currentExeDir, Constants.Policy));
            string policyString = XMLHelper.XMLSerialize<ParserDcPolicy>(Info, false, true);
            CallbackLogManager.Instance.InfoFormat(_source, "Policy: {0}", policyString);
            Engine.Engine.Instance.Reload();
        }

        /// <summary>
        /// Unlike ReloadDCpolicy, this does not reload the engine. EvnoNiaServer, for one, picks up
        /// the new InternalInfo only when its DynamicComfiguration next runs.
        /// </summary>
        public void ReloadInternalDCpolicy()
        {
            CallbackLogManager.Instance.Info(_source, "Reloading internal dc policy");
            InternalInfo = XMLHelper.XMLDeserializeObjectFromPath<DCInternalPolicy>(Path.Combine(_currentExeDir, Constants.InternalPolicy));
            string internalPolicyString = XMLHelper.XMLSerialize<DCInternalPolicy>(InternalInfo, false, true);
            CallbackLogManager.Instance.InfoFormat(_source, "Internal policy: {0}", internalPolicyString);
        }
    }
}
