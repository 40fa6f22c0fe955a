/*
 * Classifies a Yara indicator string by the registry or file access markers it contains, setting
 * the indicator type and a single operation verb through ref parameters.
 */
using NGAV.Const;

namespace NGAV.Helpers
{
    public class HelperYara
    {
        public static void GetIndicatorTypeAndOp(string indicator, ref DataType indicatorType, ref string opMask)
        {
            // Registry is tested first, so a string holding both markers is treated as registry.
            // With neither marker, both ref values stay as the caller set them.
            if (indicator.Contains(Constants.YaraRegKeyKeyAccess))
            {
                indicatorType = DataType.Registry;
                // Verbs are tried in the order rename, delete, write, create, read, and the first
                // one found wins. If none is present, the type is still set but opMask keeps its
                // previous value.
                if (indicator.Contains(Constants.YaraRegKeyKeyAccessRename))
                {
                    opMask = "rename";
                    return;
                }

                if (indicator.Contains(Constants.YaraRegKeyKeyAccessDelete))
                {
                    opMask = "delete";
                    return;
                }

                if (indicator.Contains(Constants.YaraRegKeyKeyAccessWrite))
                {
                    opMask = "write";
                    return;
                }

                if (indicator.Contains(Constants.YaraRegKeyKeyAccessCreate))
                {
                    opMask = "create";
                    return;
                }

                if (indicator.Contains(Constants.YaraRegKeyKeyAccessRead))
                {
                    opMask = "read";
                }
            }
            else if (indicator.Contains(Constants.YaraRegKeyFileAccess))
            {
                indicatorType = DataType.File;
                // Same priority order as the registry branch, using the file access markers.
                if (indicator.Contains(Constants.YaraRegKeyFileAccessRename))
                {
                    opMask = "rename";
                    return;
                }

                if (indicator.Contains(Constants.YaraRegKeyFileAccessDelete))
                {
                    opMask = "delete";
                    return;
                }

                if (indicator.Contains(Constants.YaraRegKeyFileAccessWrite))
                {
                    opMask = "write";
                    return;
                }

                if (indicator.Contains(Constants.YaraRegKeyFileAccessCreate))
                {
                    opMask = "create";
                    return;
                }

                if (indicator.Contains(Constants.YaraRegKeyFileAccessRead))
                {
                    opMask = "read";
                }
            }
        }

    }
}
