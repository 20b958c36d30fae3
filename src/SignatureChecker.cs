/*
 * Checks a file's Authenticode signature through WinVerifyTrust with the generic verify action, no
 * UI and no revocation check. The managed structures are marshaled to unmanaged memory and the
 * verifier is called once. Only a zero return counts as signed and trusted.
 */
using System;
using System.Runtime.InteropServices;

namespace WindowsService
{
    public class SignatureChecker
    {
        static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        // Windows Flags
        const uint WTD_UI_NONE = 2;
        const uint WTD_REVOKE_NONE = 0;
        const uint WTD_CHOICE_FILE = 1;
        /// <summary>
        /// With WTD_STATEACTION_IGNORE no state handle is kept, so no second, closing call to
        /// WinVerifyTrust is needed.
        /// </summary>
        const uint WTD_STATEACTION_IGNORE = 0;
        const uint WTD_SAFER_FLAG = 0x00000100;

        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        static extern uint WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, IntPtr pWVTData);

        /// <summary>
        /// Sequential layout with Unicode strings matches the native layout, so pcwszFilePath
        /// marshals as a wide-character pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// cbStruct carries the marshaled size, so the native side knows which layout it receives.
        /// </summary>
        struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
        }

        public static bool IsFileSignedAndTrusted(string sFileName)
        {
            // hFile stays zero, so the verifier opens the file by its path.
            WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
                pcwszFilePath = sFileName,
                hFile = IntPtr.Zero,
                pgKnownSubject = IntPtr.Zero
            };

            // Both structs are copied to unmanaged memory so the native call gets stable pointers.
            // The finally block frees both, and the native copy of the path, on every path.
            IntPtr pfile = Marshal.AllocHGlobal(Marshal.SizeOf(fileInfo));
            Marshal.StructureToPtr(fileInfo, pfile, false);

            WINTRUST_DATA trustData = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = pfile,
                dwStateAction = WTD_STATEACTION_IGNORE,
                hWVTStateData = IntPtr.Zero,
                dwProvFlags = WTD_SAFER_FLAG,
                dwUIContext = 0
            };

            IntPtr pTrustData = Marshal.AllocHGlobal(Marshal.SizeOf(trustData));
            Marshal.StructureToPtr(trustData, pTrustData, false);

            try
            {
                uint result = WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, pTrustData);
                // Any nonzero result, for an unsigned file, an untrusted root or a bad hash alike,
                // yields false.
                return (result == 0);
            }
            finally
            {
                Marshal.DestroyStructure(pfile, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(pfile);
                Marshal.FreeHGlobal(pTrustData);
            }
        }
    }
}
