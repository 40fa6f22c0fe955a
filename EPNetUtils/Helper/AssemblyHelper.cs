using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace EPNetUtils.Helper
{
    public static class AssemblyHelper
    {
        /// <summary>
        /// The file of the assembly whose code called this method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetCallingAssemblyPath()
        {
            return Assembly.GetCallingAssembly().Location;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetCallingAssemblyDirectoryPath()
        {
            return Path.GetDirectoryName(Assembly.GetCallingAssembly().Location);
        }
    }
}
