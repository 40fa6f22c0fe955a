/*
 * Checks the Authenticode signatures of files in two independent ways. VerifyEmbeddedSignature
 * copies the file path into sequential-layout classes that mirror the native structures. It then
 * calls WinVerifyTrust with the generic verify action and no UI, and returns true only on Success.
 * GetSignerName reads the signer certificate's simple name, and the name check compares that name
 * against a fixed list of accepted common names. Each method catches its exceptions, logs them and
 * returns false instead of throwing. Unmanaged memory allocated in the constructors is released in
 * finally blocks.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace DradeTia
{ 
public class Certificates
    {
        /// <summary>
        /// Passed as the window handle. With UIChoice set to None, no dialog is shown.
        /// </summary>
        readonly static IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        private const string WINTRUST_ACTION_GENERIC_VERIFY_V2 = "{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}";

        /// <summary>
        /// Matched with string.Equals, which is exact and case-sensitive. Any other spelling or
        /// suffix fails the check.
        /// </summary>
        public static readonly string[] WELDEVEL_COMMON_NAMES = new String[] { "WeldeVel Software Technologies Ltd.", "WeldeVel Software Technologies Inc." };
        /// <summary>
        /// Combined with |=, so each value must stay a distinct bit.
        /// </summary>
        [Flags]
        enum WinTrustDataProvFlags : uint
        {
            UseIe4TrustFlag = 0x1,
            NoIe4ChainFlag = 0x2,
            NoPolicyUsageFlag = 0x4,
            RevocationCheckNone = 0x10,
            RevocationCheckEndCert = 0x20,
            RevocationCheckChain = 0x40,
            RevocationCheckChainExcludeRoot = 0x80,
            SaferFlag = 0x100,
            HashOnlyFlag = 0x200,
            UseDefaultOsverCheck = 0x400,
            LifetimeSigningFlag = 0x800,
            CacheOnlyUrlRetrieval = 0x1000,
            DisableMD2andMD4 = 0x2000
        }
        enum WinTrustDataChoice : uint
        {
            File = 1,
            Catalog = 2,
            Blob = 3,
            Signer = 4,
            Certificate = 5
        }
        enum WinTrustDataStateAction : uint
        {
            Ignore = 0x00000000,
            Verify = 0x00000001,
            Close = 0x00000002,
            AutoCache = 0x00000003,
            AutoCacheFlush = 0x00000004
        }
        enum WinTrustDataUIChoice : uint
        {
            All = 1,
            None = 2,
            NoBad = 3,
            NoGood = 4
        }
        enum WinTrustDataUIContext : uint
        {
            Execute = 0,
            Install = 1
        }
        enum WinTrustDataRevocationChecks : uint
        {
            None = 0x00000000,
            WholeChain = 0x00000001
        }
        /// <summary>
        /// Only Success counts as passing. Every other value, including codes not listed here, is
        /// logged through ToString, which prints undefined values as numbers.
        /// </summary>
        enum WinVerifyTrustResult : uint
        {
            Success = 0,
            ProviderUnknown = 0x800b0001,
            ActionUnknown = 0x800b0002,
            SubjectFormUnknown = 0x800b0003,
            SubjectNotTrusted = 0x800b0004,
            FileNotSigned = 0x800b0100,
            SubjectExplicitlyDistrusted = 0x800b0111,
            SignatureOrFileCorrupt = 0x80096010,
            SubjectCertExpired = 0x800B0101,
            SubjectCertificateRevoked = 0x800B010C,
            UntrustedRoot = 0x800B0109
        }
        /// <summary>
        /// Sequential layout makes StructureToPtr copy the fields in declared order. That order and
        /// the field types must match the native layout, so fields cannot be reordered or added.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        class WinTrustFileInfo
        {
            UInt32 StructSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));
            IntPtr pszFilePath;
            IntPtr hFile = IntPtr.Zero;
            IntPtr pgKnownSubject = IntPtr.Zero;
            public WinTrustFileInfo(String _filePath)
            {
                // The native call reads the path through this pointer. The buffer must stay alive
                // until WinVerifyTrust returns and is freed in the caller's finally.
                pszFilePath = Marshal.StringToCoTaskMemAuto(_filePath);
            }

            public void Dispose()
            {
                Marshal.FreeCoTaskMem(pszFilePath);
            }
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        class WinTrustData
        {
            UInt32 StructSize = (uint)Marshal.SizeOf(typeof(WinTrustData));
            IntPtr PolicyCallbackData = IntPtr.Zero;
            IntPtr SIPClientData = IntPtr.Zero;
            WinTrustDataUIChoice UIChoice = WinTrustDataUIChoice.None;
            /// <summary>
            /// Left at zero, so RevocationChecks is None. StateAction and UIContext likewise
            /// default to Ignore and Execute.
            /// </summary>
            WinTrustDataRevocationChecks RevocationChecks;
            WinTrustDataChoice UnionChoice = WinTrustDataChoice.File;
            IntPtr FileInfoPtr;
            WinTrustDataStateAction StateAction;
            IntPtr StateData = IntPtr.Zero;
            string URLReference;
            WinTrustDataProvFlags ProvFlags = WinTrustDataProvFlags.RevocationCheckChainExcludeRoot;
            WinTrustDataUIContext UIContext;

            public WinTrustData(String _fileName, WinTrustFileInfo wtfiData)
            {
                // For example, version 6.1 with a non-empty service pack string, or any version
                // above 6.1, gets DisableMD2andMD4 added. Version 6.1 with an empty service pack
                // string does not.
                if (Environment.OSVersion.Version.Major > 6 || Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor > 1 || Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 1 && !String.IsNullOrEmpty(Environment.OSVersion.ServicePack))
                {
                    ProvFlags |= WinTrustDataProvFlags.DisableMD2andMD4;
                }

                // Copies a snapshot of wtfiData, including its path pointer, into fresh unmanaged
                // memory. fDeleteOld is false because nothing was there before. The copy is only
                // valid while fileInfo's path buffer is still allocated.
                FileInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WinTrustFileInfo)));
                Marshal.StructureToPtr(wtfiData, FileInfoPtr, false);
            }

            public void Dipose()
            {
                Marshal.FreeCoTaskMem(FileInfoPtr);
            }
        }

        /// <summary>
        /// WinTrustData is a class, so it is marshalled as a pointer. LPStruct passes the Guid by
        /// pointer as well.
        /// </summary>
        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
        static extern WinVerifyTrustResult WinVerifyTrust(
            [In] IntPtr hwnd,
            [In, MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID,
            [In] WinTrustData pWVTData);

        public static bool VerifyEmbeddedSignature(String FullFile, out String err)
        {
            err = null;
            WinTrustFileInfo fileInfo = null;
            WinTrustData winTrustData = null;
            bool bRetVal = false;
            try
            {
                fileInfo = new WinTrustFileInfo(FullFile);
                winTrustData = new WinTrustData(FullFile, fileInfo);
                Guid guidAction = new Guid(WINTRUST_ACTION_GENERIC_VERIFY_V2);
                // Success is returned only when the file is signed and its chain is trusted under
                // the flags set above.
                WinVerifyTrustResult result = WinVerifyTrust(INVALID_HANDLE_VALUE, guidAction, winTrustData);
                Logger.Info("WinVerifyTrust({0})={1}", FullFile, result.ToString());
                bRetVal = result == WinVerifyTrustResult.Success;
                err = null;
            }
            catch (Exception e)
            {
                Logger.Error(String.Format("Could not get certificate of file: {0}", FullFile), e);
            }
            finally
            {
                // Null-conditional calls handle a constructor that threw before both objects
                // existed.
                fileInfo?.Dispose();
                winTrustData?.Dipose();
            }
            return bRetVal;
        }

        public static bool GetSignerName(String FullFile, out String SignerName, out String Err)
        {
            SignerName = null;
            Err = null;
            try
            {
                // Throws for an unsigned file. The catch turns that into false, with the exception
                // message in Err.
                X509Certificate Cert = X509Certificate.CreateFromSignedFile(FullFile);
                // Wraps the same certificate handle so that X509Certificate2.GetNameInfo is
                // available.
                X509Certificate2 cert = new X509Certificate2(Cert.Handle);
                // false selects the subject's name, not the issuer's.
                SignerName = cert.GetNameInfo(X509NameType.SimpleName, false);
                return true;
            }
            catch (Exception e)
            {
                Err = e.Message;
                Logger.Error(String.Format("Could not get certificate of file: {0}", FullFile), e);
            }
            return false;
        }

        public static bool IsWeldeVelSigned(String FullFile)
        {
            String SignerName;
            String Err;
            if (!GetSignerName(FullFile, out SignerName, out Err))
            {
                Logger.Error("IsWeldeVelSigned({0}) failed to get signer name, error = {1}", FullFile, Err);
                return false;
            }
            Logger.Info("Verify Signer Name: {0}", SignerName);
            // Array.Find returns null when no entry matches, which the check below reports as not
            // signed.
            String value = Array.Find(WELDEVEL_COMMON_NAMES, name => name.Equals(SignerName));
            if (String.IsNullOrEmpty(value))
            {
                Logger.Error("Not signed by WeldeVel. Signer: {0}", SignerName);
                return false;
            }
            return true;
        }
    }
}
