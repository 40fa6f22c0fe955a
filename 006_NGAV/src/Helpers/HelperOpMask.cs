/*
 * Works with operation masks written as "|"-separated verbs such as "write|delete". MatchFileMask
 * and MatchedRegMask turn raw file or registry flag bits into that text form. IsMatched compares a
 * rule's mask with such text, and IsValidOpMask checks that a mask uses only the six known verbs.
 */
using System.Collections.Generic;

namespace NGAV.Helpers
{
    public class HelperOpMask
    {
        public static bool IsMatched(string opMask, string recOpMask)
        {
            // Each part is tested as a substring of the whole text, and any hit is enough:
            // "write|delete" against "open|write" is true. An empty part, as in "" or "write|", is
            // contained in any string, so such a mask matches everything.
            foreach (var opMaskPart in opMask.Split('|'))
            {
                if (recOpMask.Contains(opMaskPart))
                {
                    return true;
                }
            }
            return false;
        }
        public static string MatchFileMask(long recOpMask)
        {
            var toReturn = new List<string>();
            // Failed attempts count the same as successful ones, so OpenFail alone still yields
            // "open".
            if ((recOpMask & Const.FileOpMask.Open) != 0 || (recOpMask & Const.FileOpMask.OpenFail) != 0)
            {
                toReturn.Add("open");
            }
            if ((recOpMask & Const.FileOpMask.Create) != 0 || (recOpMask & Const.FileOpMask.CreateFail) != 0)
            {
                toReturn.Add("create");
            }
            if ((recOpMask & Const.FileOpMask.Write) != 0 || (recOpMask & Const.FileOpMask.WriteFail) != 0 ||
                (recOpMask & Const.FileOpMask.MapWrite) != 0 || (recOpMask & Const.FileOpMask.Overwritten) != 0)
            {
                toReturn.Add("write");
            }
            if ((recOpMask & Const.FileOpMask.MapReadSpecial) != 0 || (recOpMask & Const.FileOpMask.Read) != 0 ||
                (recOpMask & Const.FileOpMask.ReadFail) != 0 ||
                (recOpMask & Const.FileOpMask.Readspecial) != 0 || (recOpMask & Const.FileOpMask.MapRead) != 0 ||
                (recOpMask & Const.FileOpMask.Queryinfo) != 0 ||
                (recOpMask & Const.FileOpMask.QueryinfoFailed) != 0)
            {
                toReturn.Add("read");
            }
            if ((recOpMask & Const.FileOpMask.Rename) != 0 || (recOpMask & Const.FileOpMask.RenameFail) != 0)
            {
                // A rename also reports "create", so Create plus Rename bits give
                // "create|rename|create"; the repeat does not change what IsMatched returns.
                toReturn.Add("rename");
                toReturn.Add("create");
            }
            if ((recOpMask & Const.FileOpMask.Delete) != 0 || (recOpMask & Const.FileOpMask.DeleteFail) != 0)
            {
                toReturn.Add("delete");
            }
            // Verbs come out in a fixed order; a zero mask gives an empty string.
            return string.Join("|", toReturn);
        }

        public static string MatchedRegMask(long recOpMask)
        {
            // Registry masks never produce "open", and verbs come in the order create, write,
            // rename, delete, read.
            var toReturn = new List<string>();
            //create
            if ((recOpMask & Const.RegistryOpMask.CreateKey) != 0 ||
                (recOpMask & Const.RegistryOpMask.LoadKey) != 0)
            {
                toReturn.Add("create");
            }
            //write
            if ((recOpMask & Const.RegistryOpMask.SetInformationKey) != 0 ||
                (recOpMask & Const.RegistryOpMask.SetKeySecurity) != 0 ||
                (recOpMask & Const.RegistryOpMask.SetValueKey) != 0 ||
                (recOpMask & Const.RegistryOpMask.FlushKey) != 0)
            {
                toReturn.Add("write");
            }
            //rename
            if ((recOpMask & Const.RegistryOpMask.RenameKey) != 0 ||
                (recOpMask & Const.RegistryOpMask.ReplaceKey) != 0 ||
                (recOpMask & Const.RegistryOpMask.RestoreKey) != 0)
            {
                toReturn.Add("rename");
            }
            //delete
            if ((recOpMask & Const.RegistryOpMask.DeleteKey) != 0 ||
                (recOpMask & Const.RegistryOpMask.DeleteValueKey) != 0 ||
                (recOpMask & Const.RegistryOpMask.UnloadKey) != 0)
            {
                toReturn.Add("delete");
            }
            //read
            if ((recOpMask & Const.RegistryOpMask.EnumerateKey) != 0 ||
                (recOpMask & Const.RegistryOpMask.EnumerateValueKey) != 0 ||
                (recOpMask & Const.RegistryOpMask.QueryKey) != 0 ||
                (recOpMask & Const.RegistryOpMask.QueryKeyName) != 0 ||
                (recOpMask & Const.RegistryOpMask.QueryMultipleValueKey) != 0 ||
                (recOpMask & Const.RegistryOpMask.QueryValueKey) != 0)
            {
                toReturn.Add("read");
            }

            return string.Join("|", toReturn);
        }

        public static bool IsValidOpMask(string opMask)
        {
            // Every part must be one of the six verbs, compared case-sensitively. An empty mask
            // splits into one empty part and is rejected, and "open" passes although
            // MatchedRegMask never emits it.
            var splitted = opMask.Split('|');
            foreach (var op in splitted)
            {
                if (op != "create" &&
                    op != "write" &&
                    op != "read" &&
                    op != "rename" &&
                    op != "delete" &&
                    op != "open")
                {
                    return false;
                }
            }
            return true;
        }
    }
}
