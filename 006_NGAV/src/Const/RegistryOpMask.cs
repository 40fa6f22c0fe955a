/*
 * Defines 22 registry operation flags, each a distinct single bit from 0x1 to 0x200000, which are
 * combined with OR and tested with AND; for example CreateKey | SetValueKey is 0x402.
 */
namespace NGAV.Const
{
    /// <summary>
    /// Has no access modifier, so it is internal to the assembly; its fields are static and
    /// assignable, not const.
    /// </summary>
    struct RegistryOpMask 
    {
        public static long DeleteKey = 0x1;
        public static long SetValueKey = 0x2;
        public static long DeleteValueKey = 0x4; 
		public static long SetInformationKey = 0x8;
		public static long RenameKey = 0x10; 
		public static long EnumerateKey = 0x20; 
		public static long EnumerateValueKey = 0x40; 
		public static long QueryKey = 0x80; 
		public static long QueryValueKey = 0x100; 
		public static long QueryMultipleValueKey = 0x200; 
		public static long CreateKey = 0x400;
		public static long OpenKey = 0x800; 
		public static long FlushKey = 0x1000; 
		public static long LoadKey = 0x2000; 
		public static long UnloadKey = 0x4000; 
		public static long QueryKeySecurity = 0x8000; 
		public static long SetKeySecurity = 0x10000; 
		public static long RestoreKey = 0x20000; 
		public static long SaveKey = 0x40000; 
		public static long ReplaceKey = 0x80000; 
		public static long CloseKey = 0x100000; 
		public static long QueryKeyName = 0x200000;
    }
}
