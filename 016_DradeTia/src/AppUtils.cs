using System;
using System.Reflection;

namespace DradeTia
{
public class AppUtils
{
    /// <summary>
    /// Makes the given assembly the one reported as entry assembly by writing private runtime
    /// fields through reflection. Each step is skipped if its field is absent.
    /// </summary>
    public static void SetEntryAssembly(Assembly assembly)
    {
        AppDomainManager manager = new AppDomainManager();
        FieldInfo entryFieldInfo = manager.GetType().GetField("m_entryAssembly", BindingFlags.Instance | BindingFlags.NonPublic);
        // Mono keeps the entry assembly elsewhere and has neither private field: nothing to set.
        entryFieldInfo?.SetValue(manager, assembly);
        AppDomain domain = AppDomain.CurrentDomain;
        FieldInfo domainManagerFieldInfo = domain.GetType().GetField("_domainManager", BindingFlags.Instance | BindingFlags.NonPublic);
        domainManagerFieldInfo?.SetValue(domain, manager);
    }
}
}
