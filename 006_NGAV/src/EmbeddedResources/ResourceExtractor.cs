using System.IO;
using System.Reflection;
using NGAV.Const;

namespace NGAV.EmbeddedResources
{
    public static class ResourceExtractor
    {
        /// <summary>
        /// Extracts specified resource to destination file
        /// </summary>
        /// <param name="resourceName">name of the embedded resource to extract(include namespace but not including .dll)</param>
        /// <param name="filename">the name of the file that we want to create(the file will be create in the current directory</param>
        public static void ExtractResourceToFile(string resourceName, string filename)
        {
            // The file is written only when it does not already exist, so an older copy on disk is
            // kept.
            var file = Path.Combine(Constants.CurrentDirectory, filename);
            if (!File.Exists(file))
            {
                var _assembly = Assembly.GetExecutingAssembly();

                using (var resourceStream = _assembly.GetManifestResourceStream(resourceName))
                using (var fileStream = new FileStream(file, FileMode.Create))
                {
                    // A single Read is assumed to fill the whole buffer; GetManifestResourceStream
                    // returns null for an unknown name, which throws at Length.
                    var bytes = new byte[resourceStream.Length];
                    resourceStream.Read(bytes, 0, bytes.Length);
                    fileStream.Write(bytes, 0, bytes.Length);
                }
            }
        }
    }
}
