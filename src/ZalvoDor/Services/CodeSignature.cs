using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ZalvoDor.Native;

namespace ZalvoDor.Services;

/// <summary>Authenticode signer of the running executable (or of any file), checked by WinVerifyTrust.</summary>
internal static class CodeSignature
{
    internal readonly record struct SignerInfo(bool Succeeded, string Publisher, string Thumbprint);

    /// <summary>CERT_E_CHAINING, CERT_E_UNTRUSTEDROOT, CERT_E_UNTRUSTEDTESTROOT: intact signature, untrusted chain.</summary>
    internal static readonly int[] UntrustedChain = [unchecked((int)0x800B010A), unchecked((int)0x800B0109), unchecked((int)0x800B010D)];

    /// <summary>The running executable's signer; Succeeded only when its signature verifies.</summary>
    internal static SignerInfo GetSignerInfo()
    {
        string? path = Environment.ProcessPath;
        if (path is null) return new SignerInfo(false, "", "");
        try
        {
            using var image = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            int result = Verify(image, out var signer);
            using (signer)
                return signer is null ? new SignerInfo(false, "", "")
                    : new SignerInfo(result == 0, signer.GetNameInfo(X509NameType.SimpleName, false), signer.Thumbprint);
        }
        catch { return new SignerInfo(false, "", ""); }
    }

    internal static string ExeSha256()
    {
        using var image = new FileStream(Environment.ProcessPath!, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(image));
    }

    /// <summary>
    /// WinVerifyTrust's result for the open file (0 = valid and trusted; cached revocation data only), and the
    /// certificate of its embedded signature, or null when it has none.
    /// </summary>
    internal static unsafe int Verify(FileStream file, out X509Certificate2? signer)
    {
        signer = null;
        try
        {
            // The Authenticode signer has no X509CertificateLoader replacement.
#pragma warning disable SYSLIB0057
            using var embedded = X509Certificate.CreateFromSignedFile(file.Name);
#pragma warning restore SYSLIB0057
            signer = new X509Certificate2(embedded);
        }
        catch (CryptographicException) { return unchecked((int)0x800B0100); }
        fixed (char* name = file.Name)
        {
            var fileInfo = new Win32.WINTRUST_FILE_INFO
            {
                cbStruct = (uint)sizeof(Win32.WINTRUST_FILE_INFO), pcwszFilePath = (nint)name,
                hFile = file.SafeFileHandle.DangerousGetHandle(),
            };
            var data = new Win32.WINTRUST_DATA
            {
                cbStruct = (uint)sizeof(Win32.WINTRUST_DATA), dwUIChoice = Win32.WTD_UI_NONE,
                fdwRevocationChecks = Win32.WTD_REVOKE_NONE, dwUnionChoice = Win32.WTD_CHOICE_FILE,
                pFile = (nint)(&fileInfo), dwProvFlags = Win32.WTD_CACHE_ONLY_URL_RETRIEVAL,
            };
            var action = Win32.WINTRUST_ACTION_GENERIC_VERIFY_V2;
            return Win32.WinVerifyTrust(-1, ref action, ref data);
        }
    }
}
