/*
 * Wraps an inner signature verifier with a verdict cache keyed by executable path, where each
 * entry is tied to the file stamp read just before verification. Verify first asks TryGetCached,
 * which compares the stored stamp with a fresh read. On a miss, Verify reads a stamp, runs the
 * inner check and reads the stamp again. It stores the verdict only when both reads match;
 * otherwise it removes any entry for that path. Dictionary access is always under one Lock, while
 * stamp reads and the inner check run outside it, so a slow check never blocks other lookups.
 */
using PortWho.Core.Models;
using PortWho.Core.Services;

namespace PortWho.Presentation.Inspection;

/// <summary>
/// Memoises signature verdicts by executable path. Certificate checks cost noticeably more than process
/// lookups, and popular executables (services, common tools) appear behind many endpoints, so a refresh
/// checks each distinct file once rather than once per endpoint.
/// </summary>
/// <remarks>
/// <para>
/// A cache hit requires the file to look exactly as it did when verified – same length and last-write time
/// – otherwise the file is re-verified. A Windows Update replacing the binary therefore cannot be masked
/// by a stale verdict; a mere timestamp rewrite simply costs one re-check.
/// </para>
/// <para>
/// Only signed and unsigned verdicts are cached. <see cref="SignatureStatus.Invalid"/> and
/// <see cref="SignatureStatus.Unavailable"/> are never cached; the next refresh tries again.
/// </para>
/// </remarks>
public sealed class CachingSignatureVerifier : ISignatureService
{
    private readonly ISignatureVerifier  _inner;
    private readonly IFileStampReader    _stamps;
    private readonly int                 _capacity;
    private readonly Lock                _lock = new();
    /// <summary>
    /// Ordinal keys mean two spellings of the same path that differ only in case are verified and
    /// cached separately.
    /// </summary>
    private readonly Dictionary<string, CacheEntry> _cache = new(StringComparer.Ordinal);

    public CachingSignatureVerifier(ISignatureVerifier inner, IFileStampReader? stamps = null, int capacity = 4096)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);

        _inner    = inner;
        // With no reader injected, the shared FileSystemStampReader instance supplies the stamps.
        _stamps   = stamps ?? FileSystemStampReader.Instance;
        _capacity = capacity;
    }

    /// <summary>Number of cached verdicts.</summary>
    public int Count
    {
        get { using var scope = _lock.EnterScope(); return _cache.Count; }
    }

    public bool TryGetCached(string executablePath, out SignatureInfo signature)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);

        CacheEntry? entry;
        using (_lock.EnterScope())
        {
            _cache.TryGetValue(executablePath, out entry);
        }

        // The stamp is re-read after the lock is released. Entries only hold stamps that were read
        // successfully, so a file whose stamp cannot be read now never counts as a hit.
        if (entry is not null && _stamps.TryRead(executablePath) == entry.Stamp)
        {
            signature = entry.Signature;
            return true;
        }

        // On a miss the out value is NotChecked, never a stale verdict.
        signature = SignatureInfo.NotChecked;
        return false;
    }

    public SignatureInfo Verify(string executablePath, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        cancellationToken.ThrowIfCancellationRequested();

        if (TryGetCached(executablePath, out var cached))
        {
            return cached;
        }

        // Bracketing the check with two stamp reads catches a file replaced mid-verification: its
        // length or write time differs, so the verdict is returned to the caller but not cached.
        var before   = _stamps.TryRead(executablePath);
        var verified = _inner.Verify(executablePath, cancellationToken);

        // Record the verdict only if the file still looks the way it did when we started checking it.
        if (before is { } stamp && IsCacheable(verified.Status) && _stamps.TryRead(executablePath) == stamp)
        {
            using (_lock.EnterScope())
            {
                // An existing key is overwritten without growing the dictionary, so it never
                // triggers a reset. With capacity 4096 and 4096 entries, a new 4097th path clears
                // everything and leaves one entry.
                if (_cache.Count >= _capacity && !_cache.ContainsKey(executablePath))
                {
                    // Crude bound; keeps a pathological number of distinct files from growing without limit.
                    _cache.Clear();
                }

                _cache[executablePath] = new CacheEntry(stamp, verified);
            }
        }
        else
        {
            using (_lock.EnterScope())
            {
                // An uncacheable or unstable result also drops any older entry for the path, so a
                // later lookup cannot return it.
                _cache.Remove(executablePath);
            }
        }

        return verified;
    }

    public void Clear()
    {
        using var scope = _lock.EnterScope();
        _cache.Clear();
    }

    private static bool IsCacheable(SignatureStatus status) =>
        status is SignatureStatus.EmbeddedSigned or SignatureStatus.CatalogSigned or SignatureStatus.NotSigned;

    private sealed record CacheEntry(FileStamp Stamp, SignatureInfo Signature);
}
