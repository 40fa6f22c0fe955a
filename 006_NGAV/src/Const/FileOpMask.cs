/*
 * Defines single-bit flags for file operations, which are combined with bitwise OR and tested with
 * AND; for example Read | Write is 0x14.
 */
namespace NGAV.Const
{
        /// <summary>
        /// The fields are static but neither const nor readonly, so any code in the program can
        /// assign them.
        /// </summary>
        public struct FileOpMask 
        {
            public static long Open = 0x1;
            public static long Create = 0x2;
            public static long Read = 0x4;
            public static long Readspecial = 0x8;
            public static long Write = 0x10;
            public static long MapRead = 0x20;
            public static long MapWrite = 0x40;
            public static long MapReadSpecial = 0x80;
            public static long Rename = 0x100;
            public static long Delete = 0x200;
            public static long Queryinfo = 0x400;
            public static long Overwritten = 0x800;
            /// <summary>
            /// The failure flags start at bit 16, leaving 0x1000 through 0x8000 unused, so masking
            /// with 0xFF0000 isolates every failure flag.
            /// </summary>
            public static long OpenFail = 0x10000;
            public static long CreateFail = 0x20000;
            public static long ReadFail = 0x40000;
            public static long WriteFail = 0x80000;
            public static long MapFail = 0x100000;
            public static long RenameFail = 0x200000;
            public static long DeleteFail = 0x400000;
            public static long QueryinfoFailed = 0x800000;
        }

}
