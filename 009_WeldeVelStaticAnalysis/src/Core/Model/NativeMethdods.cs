/*
 * Declares the P/Invoke entry points of two native libraries loaded from the SA subdirectory. The
 * report library's generate call takes a file path and hands back an output pointer plus an opaque
 * pointer and length. The predict library's init call returns a handle, and the free, predict and
 * model-version calls take that handle as their first argument. Every function uses the cdecl
 * calling convention. The public constants repeat the directory and file names that make up the
 * private import paths, so other code can find the same files.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace WeldeVel.StaticAnalysis.Core.Model
{
    internal static class NativeMethdods
    {
        public const string ModelFilesDirName = "SA";

        public const string PredictDllName = "predict.dll";
        public const string ReportDllName = "report.dll";

        /// <summary>
        /// These paths are relative, so the loader resolves them against its DLL search locations
        /// rather than a fixed install path.
        /// </summary>
        private const string _reportDllPath = @"SA\report.dll";
        private const string _predictDllPath = @"SA\predict.dll";

        /// <summary>
        /// The path reaches native code as a UTF-16 string, and output, opaque and opaqueLen are
        /// passed by reference so the native side can write them back.
        /// </summary>
        [DllImport(_reportDllPath, CharSet = CharSet.None, CallingConvention = CallingConvention.Cdecl, ExactSpelling = false, EntryPoint = "static_report_generate", SetLastError = false)]
        public static extern int static_report_generate(ref System.IntPtr output, [MarshalAs(UnmanagedType.LPWStr)] string path, ref System.IntPtr opaque, ref uint opaqueLen);

        [DllImport(_reportDllPath, CharSet = CharSet.None, CallingConvention = CallingConvention.Cdecl, ExactSpelling = false, EntryPoint = "static_report_free", SetLastError = false)]
        public static extern int static_report_free(System.IntPtr ptr);

        [DllImport(_reportDllPath, CharSet = CharSet.None, CallingConvention = CallingConvention.Cdecl, ExactSpelling = false, EntryPoint = "static_report_get_version", SetLastError = false)]
        public static extern System.IntPtr static_report_get_version();

        [DllImport(_reportDllPath, CharSet = CharSet.None, CallingConvention = CallingConvention.Cdecl, ExactSpelling = false, EntryPoint = "static_report_free_opaque", SetLastError = false)]
        public static extern int static_report_free_opaque(System.IntPtr opaque, uint opaqueLen);

        [DllImport(_predictDllPath, EntryPoint = "blender_light_init", CharSet = CharSet.None, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        public static extern System.IntPtr blender_light_init([MarshalAs(UnmanagedType.LPWStr)] string configPath, ref int errorCode);

        [DllImport(_predictDllPath, EntryPoint = "blender_light_free", CharSet = CharSet.None, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        public static extern void blender_light_free(System.IntPtr blender);

        /// <summary>
        /// With CharSet.None the json string is marshaled as ANSI, unlike the UTF-16 paths of the
        /// generate and init calls. The by-reference is_malicious, opaque and opaqueLen arguments
        /// are written back to the caller.
        /// </summary>
        [DllImport(_predictDllPath, EntryPoint = "blender_light_predict", CharSet = CharSet.None, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        public static extern int blender_light_predict(System.IntPtr blender, string json, uint jsonLength, ref int is_malicious, ref System.IntPtr opaque, ref uint opaqueLen);

        [DllImport(_predictDllPath, EntryPoint = "blender_light_predict_free_opaque", CharSet = CharSet.None, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        public static extern int blender_light_predict_free_opaque(System.IntPtr opaque, uint opaqueLen);

        /// <summary>
        /// Returns a raw native pointer rather than a managed string, so this declaration does no
        /// string conversion or freeing.
        /// </summary>
        [DllImport(_predictDllPath, EntryPoint = "blender_light_version", CharSet = CharSet.None, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        public static extern System.IntPtr blender_light_version();

        /// <summary>
        /// The StringBuilder is marshaled as a writable ANSI buffer for the native side to fill,
        /// and its length is passed separately.
        /// </summary>
        [DllImport(_predictDllPath, EntryPoint = "blender_light_model_version", CharSet = CharSet.None, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        public static extern int blender_light_model_version(System.IntPtr blender, StringBuilder model_version, uint model_version_len);

    }
}
