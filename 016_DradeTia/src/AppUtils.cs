using System;
using System.Reflection;

namespace DradeTia
{
public class AppUtils
{
    public static void SetEntryAssembly(Assembly assembly)
    {
        AppDomainManager manager = new AppDomainManager();
        FieldInfo entryFieldInfo = manager.GetType().GetField("m_entryAssembly", BindingFlags.Instance | BindingFlags.NonPublic);
        entryFieldInfo.SetValue(manager, assembly);
        AppDomain domain = AppDomain.CurrentDomain;
        FieldInfo domainManagerFieldInfo = domain.GetType().GetField("_domainManager", BindingFlags.Instance | BindingFlags.NonPublic);
        domainManagerFieldInfo.SetValue(domain, manager);
    }
}
}
