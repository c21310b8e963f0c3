/*
 * The one crypt32 function the Authenticode inspector uses, to read names from a certificate.
 */
using System.Runtime.InteropServices;

namespace PortWho.Windows.Interop;

internal static partial class Crypt32
{
    /// <summary>
    /// Returns the characters the name needs, its terminating null included: 1 when the
    /// certificate has no such name. With no buffer it only measures.
    /// </summary>
    /// <param name="typePara">For CERT_NAME_ATTR_TYPE, the attribute's OID; otherwise null.</param>
    [LibraryImport("crypt32.dll", EntryPoint = "CertGetNameStringW", StringMarshalling = StringMarshalling.Utf16)]
    internal static partial uint CertGetNameString(
        IntPtr certificate,
        uint type,
        uint flags,
        [MarshalAs(UnmanagedType.LPStr)] string? typePara,
        [Out] char[]? name,
        uint nameLength);
}
