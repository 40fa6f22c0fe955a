/*
 * Singleton that reloads one policy file, chosen by config type. It holds the engine's _guard lock
 * for the whole reload, so the reload cannot overlap other code that locks the same object, and
 * then dispatches to Policy's internal or DC policy reload. Any exception is logged and swallowed,
 * so callers get no signal that a reload failed.
 */
using EPNetUtils.Helper.Log;
using DataCollection.Const;
using System;
namespace DataCollection.Settings
{
    public class UpdatesManager
    {
        private static Type _source = typeof(UpdatesManager);

        private static readonly UpdatesManager _instance = new UpdatesManager();

        public static UpdatesManager Instance
        {
            get { return _instance; }
        }

        public void ReloadPolicyXml(ConfigType configType)
        {
            try
            {
                // For ConfigType.Policy, the Engine.Reload call made by ReloadDCpolicy also runs
                // inside this lock.
                lock(Engine.Engine.Instance._guard)
                {
                    switch (configType)
                    {
                        case ConfigType.InternalPolicy:
                            Policy.Instance.ReloadInternalDCpolicy();
                            break;
                        case ConfigType.Policy:
                            Policy.Instance.ReloadDCpolicy();
                            break;
                        // Any other ConfigType value is only logged; no file is reloaded.
                        default:
                            {
                                CallbackLogManager.Instance.ErrorFormat(_source, "Failed to reload xml file name: {0} not correct", configType.ToString());
                                break;
                            }
                    }
                }
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "Exception occurred during policy xml, Exception: {0}", ex.ToString());
            }
        }
    }
}
