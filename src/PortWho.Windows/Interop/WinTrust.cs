/*
 * The wintrust functions the Authenticode inspector uses: WinVerifyTrust with its WINTRUST_DATA
 * and subject structures, the helpers that find the signer's certificate in the verification
 * state, and the catalog admin functions that find a security catalog listing a file's hash.
 */
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace PortWho.Windows.Interop;

internal static partial class WinTrust
{
    private const string Library = "wintrust.dll";

    /// <summary>
    /// WINTRUST_ACTION_GENERIC_VERIFY_V2: Authenticode verification.
    /// </summary>
    internal static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

    /// <summary>
    /// Returns 0 when the subject is trusted, else the HRESULT telling why not.
    /// </summary>
    [LibraryImport(Library)]
    internal static partial int WinVerifyTrust(IntPtr window, ref Guid action, ref WinTrustData data);

    [LibraryImport(Library)]
    internal static partial IntPtr WTHelperProvDataFromStateData(IntPtr stateData);

    [LibraryImport(Library)]
    internal static partial IntPtr WTHelperGetProvSignerFromChain(
        IntPtr providerData,
        uint signerIndex,
        [MarshalAs(UnmanagedType.Bool)] bool counterSigner,
        uint counterSignerIndex);

    /// <summary>
    /// Returns a CRYPT_PROVIDER_CERT; index 0 is the signing certificate.
    /// </summary>
    [LibraryImport(Library)]
    internal static partial IntPtr WTHelperGetProvCertFromChain(IntPtr signer, uint certificateIndex);

    /// <summary>
    /// Opens a catalog admin context that hashes files with <paramref name="hashAlgorithm"/>.
    /// </summary>
    [LibraryImport(Library, SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool CryptCATAdminAcquireContext2(
        out IntPtr catAdmin,
        IntPtr subsystem,
        string hashAlgorithm,
        IntPtr strongHashPolicy,
        uint flags);

    [LibraryImport(Library, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool CryptCATAdminCalcHashFromFileHandle2(
        IntPtr catAdmin,
        SafeFileHandle file,
        ref uint hashLength,
        [Out] byte[] hash,
        uint flags);

    /// <summary>
    /// Returns the first catalog that lists the hash, or zero when none does.
    /// </summary>
    [LibraryImport(Library, SetLastError = true)]
    internal static partial IntPtr CryptCATAdminEnumCatalogFromHash(
        IntPtr catAdmin,
        byte[] hash,
        uint hashLength,
        uint flags,
        IntPtr previousCatalog);

    [LibraryImport(Library, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool CryptCATCatalogInfoFromContext(IntPtr catalog, ref CatalogInfo info, uint flags);

    [LibraryImport(Library, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool CryptCATAdminReleaseCatalogContext(IntPtr catAdmin, IntPtr catalog, uint flags);

    [LibraryImport(Library, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool CryptCATAdminReleaseContext(IntPtr catAdmin, uint flags);
}

/// <summary>
/// WINTRUST_DATA. Subject points to a <see cref="WinTrustFileInfo"/> or a
/// <see cref="WinTrustCatalogInfo"/>, as UnionChoice says.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct WinTrustData
{
    internal uint Size;
    internal IntPtr PolicyCallbackData;
    internal IntPtr SipClientData;
    internal uint UiChoice;
    internal uint RevocationChecks;
    internal uint UnionChoice;
    internal IntPtr Subject;
    internal uint StateAction;
    internal IntPtr StateData;
    internal IntPtr UrlReference;
    internal uint ProviderFlags;
    internal uint UiContext;
    internal IntPtr SignatureSettings;
}

/// <summary>
/// WINTRUST_FILE_INFO: the path, and the open file when the caller has one.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct WinTrustFileInfo
{
    internal uint Size;
    internal IntPtr FilePath;
    internal IntPtr File;
    internal IntPtr KnownSubject;
}

/// <summary>
/// WINTRUST_CATALOG_INFO: a file checked as a member of a catalog, tagged by its hash.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct WinTrustCatalogInfo
{
    internal uint Size;
    internal uint CatalogVersion;
    internal IntPtr CatalogFilePath;
    internal IntPtr MemberTag;
    internal IntPtr MemberFilePath;
    internal IntPtr MemberFile;
    internal IntPtr CalculatedFileHash;
    internal uint CalculatedFileHashLength;
    internal IntPtr CatalogContext;
    internal IntPtr CatAdmin;
}

/// <summary>
/// CATALOG_INFO: the catalog file's path, MAX_PATH characters at most.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct CatalogInfo
{
    internal uint Size;
    internal fixed char CatalogFile[260];
}

/// <summary>
/// The start of CRYPT_PROVIDER_CERT, as far as the certificate context.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct CryptProviderCert
{
    internal uint Size;
    internal IntPtr Certificate;
}
