/*
 * Checks that an installer file has an Authenticode signature Windows trusts and that the signing
 * certificate names a given publisher. The path goes into a WinTrustFileInfo, which is copied to
 * unmanaged memory. That pointer is placed in a WinTrustData passed by reference to
 * WinVerifyTrust. Only when that call returns zero is the certificate read from the file and its
 * subject compared. It returns nothing: every failure surfaces as FileNotFoundException or
 * IOException with a localized message.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace PelraRix;

internal static class Authenticode
{
    /// <summary>
    /// Passed as the action argument of the WinVerifyTrust call below.
    /// </summary>
    private static readonly Guid VerifyAction = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    internal static void RequireTrustedPublisher(string path, string publisher)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException(LocalizedStrings.T("installer_missing_authenticity", "No se encontró el instalador que se debe verificar."), path);
        }

        var fileInfo = new WinTrustFileInfo(path);
        // The unmanaged block must outlive the WinVerifyTrust call, because WinTrustData holds
        // only its address; the finally block releases it.
        var unmanagedInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            // Copies the struct, including a native copy of the path string, into the block;
            // DestroyStructure later releases that string copy before the block itself is freed.
            Marshal.StructureToPtr(fileInfo, unmanagedInfo, false);
            var data = new WinTrustData(unmanagedInfo);
            var result = WinVerifyTrust(IntPtr.Zero, VerifyAction, ref data);
            // Any nonzero status is rejected and reported as eight hex digits.
            if (result != 0)
            {
                throw new IOException(MessageCatalog.Format("installer_signature_untrusted", "Windows no confía en la firma digital del instalador (0x{0}).", result.ToString("X8")));
            }
            // A file without a readable signature makes this throw CryptographicException, which
            // the catch below turns into IOException.
            using var certificate = X509Certificate.CreateFromSignedFile(path);
            // Accepts the publisher as either the whole organization or common name, ignoring case.
            // The subject is split at the commas outside quoted values, so a name that only starts
            // with or contains the publisher's is another publisher.
            var names = Regex.Matches(certificate.Subject, "(?:[^,\"]|\"(?:[^\"]|\"\")*\")+").Cast<Match>().Select(name => name.Value.Trim());
            // For the subject "CN=Acme Tools, O=Acme, C=US" the parts are "CN=Acme Tools",
            // "O=Acme" and "C=US", so publisher "Acme" passes through the O part while "Acme Tool"
            // matches neither.
            if (!names.Any(name => name.Equals("O=" + publisher, StringComparison.OrdinalIgnoreCase) ||
                                   name.Equals("CN=" + publisher, StringComparison.OrdinalIgnoreCase)))
            {
                throw new IOException(MessageCatalog.Format("installer_publisher_mismatch", "La firma digital no pertenece a {0}.", publisher));
            }
        }
        catch (System.Security.Cryptography.CryptographicException exception)
        {
            throw new IOException(LocalizedStrings.T("installer_invalid_signature", "El instalador no contiene una firma digital válida."), exception);
        }
        finally
        {
            Marshal.DestroyStructure<WinTrustFileInfo>(unmanagedInfo);
            Marshal.FreeHGlobal(unmanagedInfo);
        }
    }

    /// <summary>
    /// Returns zero when the signature is trusted; no last error is captured, so the returned
    /// status is the only failure detail.
    /// </summary>
    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true, SetLastError = false)]
    private static extern uint WinVerifyTrust(IntPtr window, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        internal uint StructSize;
        internal string FilePath;
        internal IntPtr FileHandle;
        internal IntPtr KnownSubject;

        internal WinTrustFileInfo(string path)
        {
            // Set to the marshaled size, which is what the native side sees, not a managed size.
            StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>();
            FilePath = path;
            FileHandle = IntPtr.Zero;
            KnownSubject = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Field order and Unicode layout must match the native structure this is passed as; reordering
    /// fields breaks the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        internal uint StructSize;
        internal IntPtr PolicyCallbackData;
        internal IntPtr SipClientData;
        internal uint UiChoice;
        internal uint RevocationChecks;
        internal uint UnionChoice;
        internal IntPtr FileInfo;
        internal uint StateAction;
        internal IntPtr StateData;
        internal string? UrlReference;
        internal uint ProviderFlags;
        internal uint UiContext;
        internal IntPtr SignatureSettings;

        internal WinTrustData(IntPtr fileInfo)
        {
            StructSize = (uint)Marshal.SizeOf<WinTrustData>();
            PolicyCallbackData = IntPtr.Zero;
            SipClientData = IntPtr.Zero;
            UiChoice = 2;
            RevocationChecks = 0;
            UnionChoice = 1;
            // Points at memory owned by RequireTrustedPublisher, valid only until its finally
            // block runs.
            FileInfo = fileInfo;
            StateAction = 0;
            StateData = IntPtr.Zero;
            UrlReference = null;
            ProviderFlags = 0x00000100;
            UiContext = 0;
            SignatureSettings = IntPtr.Zero;
        }
    }
}
