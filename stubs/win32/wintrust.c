/*
 * Stand-in for the Windows API on Linux: the wintrust and crypt32 functions PortWho imports. Linux
 * files carry no Authenticode signature and Linux has no security catalogs. WinVerifyTrust reads
 * the file's PE header: no certificate table gives TRUST_E_NOSIGNATURE, and a table gives
 * TRUST_E_PROVIDER_UNKNOWN, since this stand-in checks no certificate. The catalog admin context
 * opens and hashes files with SHA-256 (libcrypto), and no catalog lists any hash. No call leaves
 * verification state, a signer or a certificate behind, so the functions that read those find none.
 */
#include "win32.h"

#include <errno.h>
#include <fcntl.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <openssl/evp.h>

#define TRUST_E_PROVIDER_UNKNOWN ((LONG)0x800B0001)
#define TRUST_E_ACTION_UNKNOWN ((LONG)0x800B0002)
#define TRUST_E_SUBJECT_FORM_UNKNOWN ((LONG)0x800B0003)
#define TRUST_E_NOSIGNATURE ((LONG)0x800B0100)
#define HRESULT_FROM_WIN32(error) ((LONG)(0x80070000u | ((error) & 0xFFFF)))
#define WTD_CHOICE_FILE 1
#define WTD_STATEACTION_CLOSE 2
#define SHA256_LENGTH 32

typedef struct { DWORD Data1; uint16_t Data2, Data3; BYTE Data4[8]; } GUID;

typedef struct
{
    DWORD cbStruct;
    const WCHAR *pcwszFilePath;
    HANDLE hFile;
    const GUID *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct
{
    DWORD cbStruct;
    void *pPolicyCallbackData, *pSIPClientData;
    DWORD dwUIChoice, fdwRevocationChecks, dwUnionChoice;
    void *pSubject; /* WINTRUST_FILE_INFO for WTD_CHOICE_FILE */
    DWORD dwStateAction;
    HANDLE hWVTStateData;
    WCHAR *pwszURLReference;
    DWORD dwProvFlags, dwUIContext;
    void *pSignatureSettings;
} WINTRUST_DATA;

static const GUID generic_verify_v2 = {0x00AAC56B, 0xCD44, 0x11D0, {0x8C, 0xC2, 0x00, 0xC0, 0x4F, 0xC2, 0x95, 0xEE}};

/* The one catalog admin context there is; its handle is this object's address. */
static char catalog_admin;

static uint32_t le32(const BYTE *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }

/* Whether the file is a PE image whose security directory (entry 4) is not empty: 1 or 0, or -1
   with errno set when the file can't be read. */
static int has_certificate_table(int fd)
{
    BYTE dos[64], header[24 + 112 + 5 * 8];
    ssize_t length = pread(fd, dos, sizeof dos, 0);
    if (length < 0)
        return -1;
    if (length < (ssize_t)sizeof dos || dos[0] != 'M' || dos[1] != 'Z')
        return 0;
    /* The "PE\0\0" signature and the COFF header (24 bytes), then the optional header, whose data
       directories start at 96 (PE32) or 112 (PE32+), after their count. */
    length = pread(fd, header, sizeof header, le32(dos + 0x3C));
    if (length < 0)
        return -1;
    if (length < 26 || memcmp(header, "PE\0\0", 4) != 0)
        return 0;
    unsigned magic = header[24] | header[25] << 8;
    size_t directories = magic == 0x20B ? 112 : magic == 0x10B ? 96 : 0;
    if (!directories || length < (ssize_t)(24 + directories + 5 * 8) || le32(header + 24 + directories - 4) <= 4)
        return 0;
    return le32(header + 24 + directories + 4 * 8 + 4) != 0;
}

EXPORT LONG WinVerifyTrust(HANDLE window, GUID *action, void *data)
{
    (void)window;
    WINTRUST_DATA *trust = data;
    if (memcmp(action, &generic_verify_v2, sizeof *action) != 0)
        return TRUST_E_ACTION_UNKNOWN;
    if (trust->dwStateAction == WTD_STATEACTION_CLOSE)
        return ERROR_SUCCESS;
    if (trust->dwUnionChoice != WTD_CHOICE_FILE)
        return TRUST_E_SUBJECT_FORM_UNKNOWN;

    /* The caller's open file when it passes one, else the file at the path. */
    WINTRUST_FILE_INFO *file = trust->pSubject;
    int fd = (int)(intptr_t)file->hFile;
    if (!file->hFile)
    {
        char *path = utf16_to_utf8(file->pcwszFilePath);
        if (!path)
            return HRESULT_FROM_WIN32(ERROR_NOT_ENOUGH_MEMORY);
        fd = open(path, O_RDONLY);
        int saved = errno;
        free(path);
        if (fd < 0)
            return HRESULT_FROM_WIN32(win32_error(saved));
    }
    int table = has_certificate_table(fd);
    int saved = errno;
    if (!file->hFile)
        close(fd);
    if (table < 0)
        return HRESULT_FROM_WIN32(win32_error(saved));
    return table ? TRUST_E_PROVIDER_UNKNOWN : TRUST_E_NOSIGNATURE;
}

EXPORT void *WTHelperProvDataFromStateData(HANDLE stateData)
{
    (void)stateData;
    return NULL;
}

EXPORT void *WTHelperGetProvSignerFromChain(void *providerData, DWORD signerIndex, BOOL counterSigner,
                                            DWORD counterSignerIndex)
{
    (void)providerData;
    (void)signerIndex;
    (void)counterSigner;
    (void)counterSignerIndex;
    return NULL;
}

EXPORT void *WTHelperGetProvCertFromChain(void *signer, DWORD certificateIndex)
{
    (void)signer;
    (void)certificateIndex;
    return NULL;
}

EXPORT BOOL CryptCATAdminAcquireContext2(HANDLE *catAdmin, const GUID *subsystem, const WCHAR *hashAlgorithm,
                                         const void *strongHashPolicy, DWORD flags)
{
    (void)subsystem;
    (void)strongHashPolicy;
    (void)flags;
    static const WCHAR sha256[] = {'S', 'H', 'A', '2', '5', '6', 0};
    /* Only SHA-256 is computed here. */
    if (!hashAlgorithm || memcmp(hashAlgorithm, sha256, sizeof sha256) != 0)
        return fail(ERROR_NOT_SUPPORTED);
    *catAdmin = &catalog_admin;
    return TRUE;
}

EXPORT BOOL CryptCATAdminCalcHashFromFileHandle2(HANDLE catAdmin, HANDLE file, DWORD *hashLength, BYTE *hash,
                                                 DWORD flags)
{
    (void)flags;
    if (catAdmin != &catalog_admin)
        return fail(ERROR_INVALID_PARAMETER);
    if (!hash || *hashLength < SHA256_LENGTH)
    {
        *hashLength = SHA256_LENGTH;
        return fail(ERROR_INSUFFICIENT_BUFFER);
    }
    /* The handle is the file descriptor .NET opened; pread leaves its position alone. */
    int fd = (int)(intptr_t)file;
    EVP_MD_CTX *context = EVP_MD_CTX_new();
    BYTE buffer[65536];
    ssize_t length = 0;
    off_t offset = 0;
    if (!context || !EVP_DigestInit_ex(context, EVP_sha256(), NULL))
    {
        EVP_MD_CTX_free(context);
        return fail(ERROR_NOT_ENOUGH_MEMORY);
    }
    while ((length = pread(fd, buffer, sizeof buffer, offset)) > 0)
    {
        EVP_DigestUpdate(context, buffer, (size_t)length);
        offset += length;
    }
    int saved = errno;
    unsigned int written = 0;
    if (length == 0)
        EVP_DigestFinal_ex(context, hash, &written);
    EVP_MD_CTX_free(context);
    if (length < 0)
        return fail(win32_error(saved));
    *hashLength = written;
    return TRUE;
}

EXPORT HANDLE CryptCATAdminEnumCatalogFromHash(HANDLE catAdmin, BYTE *hash, DWORD hashLength, DWORD flags,
                                               HANDLE *previousCatalog)
{
    (void)hash;
    (void)hashLength;
    (void)flags;
    (void)previousCatalog;
    fail(catAdmin == &catalog_admin ? ERROR_NOT_FOUND : ERROR_INVALID_PARAMETER);
    return NULL;
}

/* No catalog context is ever handed out, so every one passed in is invalid. */
EXPORT BOOL CryptCATCatalogInfoFromContext(HANDLE catalog, void *info, DWORD flags)
{
    (void)catalog;
    (void)info;
    (void)flags;
    return fail(ERROR_INVALID_PARAMETER);
}

EXPORT BOOL CryptCATAdminReleaseCatalogContext(HANDLE catAdmin, HANDLE catalog, DWORD flags)
{
    (void)catAdmin;
    (void)catalog;
    (void)flags;
    return fail(ERROR_INVALID_PARAMETER);
}

EXPORT BOOL CryptCATAdminReleaseContext(HANDLE catAdmin, DWORD flags)
{
    (void)flags;
    return catAdmin == &catalog_admin ? TRUE : fail(ERROR_INVALID_PARAMETER);
}

/* crypt32: no certificate exists here, so every name is empty, the one character being its null. */
EXPORT DWORD CertGetNameStringW(const void *certificate, DWORD type, DWORD flags, void *typePara, WCHAR *name,
                                DWORD nameLength)
{
    (void)certificate;
    (void)type;
    (void)flags;
    (void)typePara;
    if (name && nameLength)
        name[0] = 0;
    return 1;
}
