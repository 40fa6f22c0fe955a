/*
 * Finds the Yara rule files on disk and tests rule attribute lists for the reputation and
 * machine-learning validation markers.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NGAV.Const;

namespace NGAV.Helpers
{
    public class HelperLoadSignatures
    {
        public static List<string> GetYaraSignatures()
        {
            var path = Path.Combine(Constants.CurrentDirectory, "yara");
            // A missing yara folder yields an empty list instead of an exception; subfolders are
            // searched too.
            if (!Directory.Exists(path))
            {
                return new List<string>();
            }
            
            var yaraFiles = Directory.GetFiles(path, "*.yar", SearchOption.AllDirectories);
            return yaraFiles.ToList();
        }

        public static bool ValidateByReputation(IEnumerable<string> attributes)
        {
            // Exact, case-sensitive comparison; an empty list gives false.
            return attributes.Any(attribute => attribute == Constants.ValidateByReputation);
        }

        public static bool validateByMachineLearning(IEnumerable<string> attributes)
        {
            return attributes.Any(attribute => attribute == Constants.ValidateByMachineLearning);
        }

    }
}
