/*
 * Decides whether a file on disk carries an Authenticode signature that Windows accepts and,
 * optionally, whether the signer's name matches an expected publisher. IsSignedAndValid first
 * extracts the signer certificate from the file, then asks WinVerifyTrust through the nested
 * marshaling classes. IsSignedByTrustedPublisher runs that check before comparing names, while
 * TryGetPublisher only reads the name and does no trust check. Each public method logs any
 * exception as a warning and returns false instead of throwing.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using TalveTro.Common.Logging;

namespace TalveTro.Common.Security
{
    public static class AuthenticodeValidator
    {
        /// <summary>
        /// Used as the expected publisher whenever a caller passes null or whitespace, both here
        /// and in the error message SecureProcess.StartWithInfo builds.
        /// </summary>
        public const string TrustedPublisherName = "Northwind Carrier Corp";
        public const string AtomSdkPublisherName = "GZ Systems Limited";

        public static bool IsSignedAndValid(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath)) return false;

            try
            {
                // CreateFromSignedFile throws when the file has no embedded signature, so an
                // unsigned file ends in the catch below and returns false without reaching
                // WinVerifyTrust.
                using (var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath)))
                {
                    // The certificate only proves that a signature is present, and it is disposed
                    // before the trust call runs.
                    if (cert == null || cert.Handle == IntPtr.Zero) return false;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
                return false;
            }

            // WinVerifyTrust returns 0 only when the file verifies under the flags set in
            // WinTrustData, and any nonzero status counts as invalid.
            return VerifyTrust(filePath) == 0;
        }

        public static bool IsSignedByTrustedPublisher(string filePath, string expectedPublisher = null)
        {
            if (string.IsNullOrWhiteSpace(expectedPublisher))
                expectedPublisher = TrustedPublisherName;

            // Trust is checked before the name, so a matching name on a signature that Windows
            // rejects never passes.
            if (!IsSignedAndValid(filePath)) return false;

            try
            {
                using (var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath)))
                {
                    // Comparing whole strings means an expected "Acme" does not match a signer
                    // named "Acme Labs".
                    var simple = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false) ?? string.Empty;
                    // UseNewLines puts each attribute on its own line and DoNotUseQuotes drops
                    // quoting, so an organization appears as a bare "O=Acme" line. The Trim below
                    // also removes any carriage return left after splitting on '\n' alone.
                    var subject = cert.SubjectName.Decode(X500DistinguishedNameFlags.UseNewLines | X500DistinguishedNameFlags.DoNotUseQuotes) ?? string.Empty;
                    // Whole-name match, ignoring case, against either the simple name or the
                    // subject's organization (O=) attribute.
                    return string.Equals(simple, expectedPublisher, StringComparison.OrdinalIgnoreCase)
                        || subject.Split('\n').Any(part => string.Equals(part.Trim(), "O=" + expectedPublisher, StringComparison.OrdinalIgnoreCase));
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
                return false;
            }
        }

        public static bool TryGetPublisher(string filePath, out string publisher)
        {
            publisher = null;
            try
            {
                using (var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath)))
                {
                    // Only the embedded signer's name is read, and nothing is verified. If the
                    // name is whitespace, publisher keeps that value even though the method
                    // returns false.
                    publisher = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
                    return !string.IsNullOrWhiteSpace(publisher);
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
                return false;
            }
        }

        /// <summary>
        /// Action identifier passed to WinVerifyTrust that selects the generic Authenticode
        /// verification policy.
        /// </summary>
        private static readonly Guid WinTrustActionGenericVerifyV2 =
            new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");

        /// <summary>
        /// The Guid is marshaled as a pointer to a GUID. WinTrustData, being a class with
        /// sequential layout, is passed as a pointer to its marshaled fields.
        /// </summary>
        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, WinTrustData pWVTData);

        private static int VerifyTrust(string filePath)
        {
            // Nested usings dispose data before fileInfo, so the copied structure is torn down
            // before the path buffer it points at is freed.
            using (var fileInfo = new WinTrustFileInfo(filePath))
            using (var data = new WinTrustData(fileInfo))
            {
                return WinVerifyTrust(IntPtr.Zero, WinTrustActionGenericVerifyV2, data);
            }
        }

        /// <summary>
        /// Mirrors the native WINTRUST_FILE_INFO, so field order and types must stay as they are
        /// because Marshal.StructureToPtr copies them in declaration order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class WinTrustFileInfo : IDisposable
        {
            /// <summary>
            /// Native code reads this size to learn the structure's extent, so it is computed from
            /// the marshaled layout instead of being written as a literal.
            /// </summary>
            private uint StructSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));
            private IntPtr FilePath;
            private IntPtr hFile = IntPtr.Zero;
            private Guid pgKnownSubject = Guid.Empty;

            /// <summary>
            /// The path lives in unmanaged memory owned by this object and must stay allocated
            /// until WinVerifyTrust returns, which the using order in VerifyTrust ensures.
            /// </summary>
            public WinTrustFileInfo(string filePath) { FilePath = Marshal.StringToCoTaskMemAuto(filePath); }

            public void Dispose()
            {
                if (FilePath != IntPtr.Zero) { Marshal.FreeCoTaskMem(FilePath); FilePath = IntPtr.Zero; }
            }
        }

        /// <summary>
        /// Field order mirrors the native WINTRUST_DATA; UIChoice 2 shows no UI, UnionChoice 1
        /// selects file info, RevocationChecks 1 checks the whole chain for revocation and
        /// ProvFlags 0x80 checks each certificate but the root.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class WinTrustData : IDisposable
        {
            private uint StructSize = (uint)Marshal.SizeOf(typeof(WinTrustData));
            private IntPtr PolicyCallbackData = IntPtr.Zero;
            private IntPtr SIPClientData = IntPtr.Zero;
            private uint UIChoice = 2;
            private uint RevocationChecks = 1;
            private uint UnionChoice = 1;
            private IntPtr FileInfoPtr;
            private uint StateAction = 0;
            private IntPtr StateData = IntPtr.Zero;
            private string URLReference = null;
            private uint ProvFlags = 0x00000080;
            private uint UIContext = 0;

            public WinTrustData(WinTrustFileInfo fileInfo)
            {
                // StructureToPtr copies the fields, including the raw path pointer, into a new
                // unmanaged block. The fileInfo passed in must therefore outlive this object.
                FileInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WinTrustFileInfo)));
                Marshal.StructureToPtr(fileInfo, FileInfoPtr, false);
            }

            public void Dispose()
            {
                if (FileInfoPtr != IntPtr.Zero)
                {
                    // DestroyStructure releases only marshaler-owned allocations. The path is a
                    // plain IntPtr, so it stays owned by WinTrustFileInfo and is freed there.
                    Marshal.DestroyStructure(FileInfoPtr, typeof(WinTrustFileInfo));
                    Marshal.FreeCoTaskMem(FileInfoPtr);
                    FileInfoPtr = IntPtr.Zero;
                }
            }
        }
    }
}
