/*
 * Holds two nested enums: registry root keys, each with a Win32-style name and an alias of equal
 * value, and anti-exploit attack kinds whose Description attributes carry display text.
 */
namespace WeldeVel.ThreatEmulation.Infrastructure.Globals
{
    using System.Collections.Generic;
    using System.ComponentModel;

    public static class Enumerations
    {
        // Possible base keys under the root of the registry.  
        public enum RegistryBaseKey 
        {  
            /// <summary>
            /// Values are implicit, from HKEY_CLASSES_ROOT at 0 to HKEY_USERS at 5, so reordering
            /// these lines changes the numbers.
            /// </summary>
            HKEY_CLASSES_ROOT,          // Default key name  
            HKEY_CURRENT_CONFIG,        // Default key name  
            HKEY_CURRENT_USER,          // Default key name  
            HKEY_LOCAL_MACHINE,         // Default key name  
            HKEY_PERFORMANCE_DATA,     // Default key name  
            HKEY_USERS,                 // Default key name  

            /// <summary>
            /// Each alias shares its key's value, so ClassesRoot equals HKEY_CLASSES_ROOT and
            /// Enum.ToString may return either name.
            /// </summary>
            ClassesRoot = HKEY_CLASSES_ROOT,
            CurrentConfig = HKEY_CURRENT_CONFIG,
            CurrentUser = HKEY_CURRENT_USER,
            LocalMachine = HKEY_LOCAL_MACHINE,
            PerformanceData = HKEY_PERFORMANCE_DATA,
            Users = HKEY_USERS
        }

        /// <summary>
        /// Values run from 0 for ANTEX_AK_UNKNOWN to 11 for ANTEX_AK_STACK_PIVOT in declaration
        /// order, so inserting a member shifts every later value.
        /// </summary>
        public enum AntexAttackType
        {
            [Description("unkown")]
            ANTEX_AK_UNKNOWN,
            [Description("error")]
            ANTEX_AK_INTERNAL_ERROR,
            [Description("unhandled exception")]
            ANTEX_AK_UNHANDLED_EXCEPTION,
            [Description("shellcode exploit")]
            ANTEX_AK_IMPORTS_EXPORTS,
            [Description("ROP exploit")]
            ANTEX_AK_ROP_GENERIC,
            [Description("ROP virtual memory allocation exploit")]
            ANTEX_AK_ROP_VM_ALLOC,
            [Description("ROP virtual memory protection exploit")]
            ANTEX_AK_ROP_VM_PROTECT,
            [Description("ROP virtual memory mapping exploit")]
            ANTEX_AK_ROP_VM_MAP,
            [Description("ROP execution exploit")]
            ANTEX_AK_ROP_EXEC,
            [Description("VB script execution exploit")]
            ANTEX_AK_VB_SANDBOX,
            [Description("JScript execution exploit")]
            ANTEX_AK_JSCRIPT_SANDBOX,
            [Description("Stack Pivot exploit")]
            ANTEX_AK_STACK_PIVOT
        }
    }
}
