using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace EPNetUtils.Helper
{
    public static class EmbeddedResourceHelper
    {
        /// <summary>
        /// The text of a resource embedded in the assembly file, found by its name or by the end
        /// of its name.
        /// </summary>
        public static string GetResourceString(string assemblyPath, string resourceName)
        {
            Assembly assembly = Assembly.LoadFrom(assemblyPath);
            string name = assembly.GetManifestResourceNames().FirstOrDefault(n =>
                n.Equals(resourceName, StringComparison.OrdinalIgnoreCase) || n.EndsWith("." + resourceName, StringComparison.OrdinalIgnoreCase));
            if (name == null)
            {
                throw new FileNotFoundException(string.Format("Resource '{0}' not found in '{1}'", resourceName, assemblyPath));
            }

            using (var reader = new StreamReader(assembly.GetManifestResourceStream(name)))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
