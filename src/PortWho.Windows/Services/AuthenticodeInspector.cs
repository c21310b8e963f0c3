/*
 * Checks an executable's Authenticode signature with WinVerifyTrust's generic verify action,
 * offline and without revocation checks. A verified embedded signature gives EmbeddedSigned with
 * the signing certificate's names. A file without one is looked up by its SHA-256 hash in the
 * system security catalogs; a catalog that lists it, verified with the file as its member, gives
 * CatalogSigned with the catalog signer's names, and no catalog gives NotSigned. No trust provider
 * for the file gives Unavailable, as does a file that can't be opened or read; any other failure
 * gives Invalid with the names the signature claims. Inspect keeps each path's verdict for the
 * instance's life, since one inspector serves one listing and many endpoints share an executable.
 */
using Microsoft.Win32.SafeHandles;
using PortWho.Core.Models;
using PortWho.Windows.Interop;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace PortWho.Windows.Services;

/// <summary>
/// Verifies Authenticode signatures, embedded or through a security catalog.
/// </summary>
internal sealed class AuthenticodeInspector
{
    private const int TrustEProviderUnknown = unchecked((int)0x800B0001);
    private const int TrustEActionUnknown = unchecked((int)0x800B0002);
    private const int TrustESubjectFormUnknown = unchecked((int)0x800B0003);
    private const int TrustENoSignature = unchecked((int)0x800B0100);
    /// <summary>
    /// HRESULT_FROM_WIN32 puts a Win32 error in the low word under this facility and severity: how
    /// WinVerifyTrust reports a file it could not open or read.
    /// </summary>
    private const int Win32ErrorMask = unchecked((int)0xFFFF0000);
    private const int Win32ErrorHResult = unchecked((int)0x80070000);

    private const uint WtdUiNone = 2;
    private const uint WtdRevokeNone = 0;
    private const uint WtdChoiceFile = 1;
    private const uint WtdChoiceCatalog = 2;
    private const uint WtdStateActionVerify = 1;
    private const uint WtdStateActionClose = 2;
    private const uint WtdRevocationCheckNone = 0x10;
    /// <summary>
    /// Keeps verification offline: certificates are fetched from the local cache only.
    /// </summary>
    private const uint WtdCacheOnlyUrlRetrieval = 0x1000;

    private const uint CertNameAttrType = 3;
    private const uint CertNameSimpleDisplayType = 4;
    private const uint CertNameIssuerFlag = 1;
    private const string OrganizationOid = "2.5.4.10";

    private const string HashAlgorithm = "SHA256";
    private const int HashLength = 32;
    private const string NoTrustProviderDetail = "No trust provider on this system can check this kind of file.";

    /// <summary>
    /// INVALID_HANDLE_VALUE as the window: WinVerifyTrust never interacts with the user.
    /// </summary>
    private static readonly IntPtr NoWindow = new(-1);

    private readonly Dictionary<string, SignatureInfo> _verdicts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Verifies <paramref name="path"/> once; later calls for the same path get the first verdict.
    /// </summary>
    internal SignatureInfo Inspect(string path, CancellationToken cancellationToken)
    {
        if (!_verdicts.TryGetValue(path, out SignatureInfo? verdict))
        {
            verdict = Verify(path, cancellationToken);
            _verdicts.Add(path, verdict);
        }

        return verdict;
    }

    /// <summary>
    /// Verifies <paramref name="path"/> afresh.
    /// </summary>
    internal static SignatureInfo InspectUncached(string path) => Verify(path, CancellationToken.None);

    private static unsafe SignatureInfo Verify(string path, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // One open handle serves the signature check and the hash, so both see the same file.
        SafeFileHandle file;
        try
        {
            file = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return SignatureInfo.Unavailable(ex.Message);
        }

        using (file)
        {
            int result;
            SignerNames names;
            fixed (char* filePath = path)
            {
                var subject = new WinTrustFileInfo
                {
                    Size = (uint)sizeof(WinTrustFileInfo),
                    FilePath = (IntPtr)filePath,
                    File = file.DangerousGetHandle(),
                };
                result = VerifyTrust(WtdChoiceFile, (IntPtr)(&subject), out names);
            }

            if (result == 0)
            {
                return new SignatureInfo(SignatureStatus.EmbeddedSigned, names.Signer, names.Organization, names.Issuer, null);
            }

            if (result != TrustENoSignature)
            {
                return Failure(result, names);
            }

            cancellationToken.ThrowIfCancellationRequested();
            return InspectCatalogs(path, file, cancellationToken);
        }
    }

    /// <summary>
    /// Looks for a security catalog that lists the file's hash and verifies the file as its member.
    /// </summary>
    private static unsafe SignatureInfo InspectCatalogs(string path, SafeFileHandle file, CancellationToken cancellationToken)
    {
        if (!WinTrust.CryptCATAdminAcquireContext2(out IntPtr catAdmin, IntPtr.Zero, HashAlgorithm, IntPtr.Zero, 0))
        {
            return SignatureInfo.Unavailable(
                "Could not open the security catalogs: " + new Win32Exception(Marshal.GetLastPInvokeError()).Message);
        }

        try
        {
            byte[] hash = new byte[HashLength];
            uint hashLength = HashLength;
            if (!WinTrust.CryptCATAdminCalcHashFromFileHandle2(catAdmin, file, ref hashLength, hash, 0))
            {
                return SignatureInfo.Unavailable(
                    "Could not read the file: " + new Win32Exception(Marshal.GetLastPInvokeError()).Message);
            }

            cancellationToken.ThrowIfCancellationRequested();
            IntPtr catalog = WinTrust.CryptCATAdminEnumCatalogFromHash(catAdmin, hash, hashLength, 0, IntPtr.Zero);
            if (catalog == IntPtr.Zero)
            {
                return SignatureInfo.NotSigned;
            }

            try
            {
                var info = new CatalogInfo { Size = (uint)sizeof(CatalogInfo) };
                if (!WinTrust.CryptCATCatalogInfoFromContext(catalog, ref info, 0))
                {
                    return SignatureInfo.Unavailable(
                        "Could not read the security catalog: " + new Win32Exception(Marshal.GetLastPInvokeError()).Message);
                }

                cancellationToken.ThrowIfCancellationRequested();
                int result;
                SignerNames names;
                // The member tag is the hash in upper-case hexadecimal, as catalogs list it.
                fixed (char* memberTag = Convert.ToHexString(hash, 0, (int)hashLength), memberPath = path)
                fixed (byte* fileHash = hash)
                {
                    var subject = new WinTrustCatalogInfo
                    {
                        Size = (uint)sizeof(WinTrustCatalogInfo),
                        CatalogFilePath = (IntPtr)info.CatalogFile,
                        MemberTag = (IntPtr)memberTag,
                        MemberFilePath = (IntPtr)memberPath,
                        MemberFile = file.DangerousGetHandle(),
                        CalculatedFileHash = (IntPtr)fileHash,
                        CalculatedFileHashLength = hashLength,
                        CatAdmin = catAdmin,
                    };
                    result = VerifyTrust(WtdChoiceCatalog, (IntPtr)(&subject), out names);
                }

                return result == 0
                    ? new SignatureInfo(SignatureStatus.CatalogSigned, names.Signer, names.Organization, names.Issuer, null)
                    : Failure(result, names);
            }
            finally
            {
                WinTrust.CryptCATAdminReleaseCatalogContext(catAdmin, catalog, 0);
            }
        }
        finally
        {
            WinTrust.CryptCATAdminReleaseContext(catAdmin, 0);
        }
    }

    /// <summary>
    /// The verdict for a WinVerifyTrust failure other than a missing signature.
    /// </summary>
    private static SignatureInfo Failure(int result, SignerNames names)
    {
        if (result is TrustEProviderUnknown or TrustEActionUnknown or TrustESubjectFormUnknown)
        {
            return SignatureInfo.Unavailable(NoTrustProviderDetail);
        }

        if ((result & Win32ErrorMask) == Win32ErrorHResult)
        {
            return SignatureInfo.Unavailable(new Win32Exception(result & 0xFFFF).Message);
        }

        // The names are what the signature claims, not what Windows vouched for.
        return new SignatureInfo(
            SignatureStatus.Invalid,
            names.Signer,
            names.Organization,
            names.Issuer,
            new Win32Exception(result).Message);
    }

    /// <summary>
    /// Runs WinVerifyTrust on one subject, reads the signer's names from the state it leaves, and
    /// closes that state.
    /// </summary>
    private static int VerifyTrust(uint unionChoice, IntPtr subject, out SignerNames names)
    {
        var data = new WinTrustData
        {
            Size = (uint)Marshal.SizeOf<WinTrustData>(),
            UiChoice = WtdUiNone,
            RevocationChecks = WtdRevokeNone,
            UnionChoice = unionChoice,
            Subject = subject,
            StateAction = WtdStateActionVerify,
            ProviderFlags = WtdRevocationCheckNone | WtdCacheOnlyUrlRetrieval,
        };
        Guid action = WinTrust.GenericVerifyV2;
        int result = WinTrust.WinVerifyTrust(NoWindow, ref action, ref data);
        try
        {
            names = ReadSigner(data.StateData);
        }
        finally
        {
            // The state is kept by VERIFY even when verification fails, and only CLOSE frees it.
            data.StateAction = WtdStateActionClose;
            WinTrust.WinVerifyTrust(NoWindow, ref action, ref data);
        }

        return result;
    }

    /// <summary>
    /// The first signer's certificate names, or none when the state holds no signer.
    /// </summary>
    private static SignerNames ReadSigner(IntPtr stateData)
    {
        IntPtr providerData = stateData == IntPtr.Zero ? IntPtr.Zero : WinTrust.WTHelperProvDataFromStateData(stateData);
        IntPtr signer = providerData == IntPtr.Zero ? IntPtr.Zero : WinTrust.WTHelperGetProvSignerFromChain(providerData, 0, false, 0);
        IntPtr providerCertificate = signer == IntPtr.Zero ? IntPtr.Zero : WinTrust.WTHelperGetProvCertFromChain(signer, 0);
        if (providerCertificate == IntPtr.Zero)
        {
            return default;
        }

        IntPtr certificate = Marshal.PtrToStructure<CryptProviderCert>(providerCertificate).Certificate;
        return new SignerNames(
            CertificateName(certificate, CertNameSimpleDisplayType, 0, null),
            CertificateName(certificate, CertNameAttrType, 0, OrganizationOid),
            CertificateName(certificate, CertNameSimpleDisplayType, CertNameIssuerFlag, null));
    }

    /// <summary>
    /// One name from the certificate, or <see langword="null"/> when it has none.
    /// </summary>
    private static string? CertificateName(IntPtr certificate, uint type, uint flags, string? typePara)
    {
        uint length = Crypt32.CertGetNameString(certificate, type, flags, typePara, null, 0);
        if (length <= 1)
        {
            return null;
        }

        char[] name = new char[length];
        length = Crypt32.CertGetNameString(certificate, type, flags, typePara, name, length);
        return length <= 1 ? null : new string(name, 0, (int)length - 1);
    }

    /// <summary>
    /// Signer and Issuer are the simple names of the certificate and its issuer; Organization is
    /// the subject's O attribute.
    /// </summary>
    private readonly record struct SignerNames(string? Signer, string? Organization, string? Issuer);
}
