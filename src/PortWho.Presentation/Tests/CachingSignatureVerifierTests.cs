/*
 * The cache rules of CachingSignatureVerifier, over real temporary files read by the default
 * FileSystemStampReader: only signed and unsigned verdicts are reused, and only while the file's
 * length and write time are unchanged; a file that changes during a check, or cannot be stamped,
 * is never cached; an uncacheable result drops the older entry; a full cache starts over.
 */
using PortWho.Core.Models;
using PortWho.Presentation.Inspection;

namespace PortWho.Presentation.Tests;

public sealed class CachingSignatureVerifierTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("portwho-cache-").FullName;
    private readonly string _file;

    public CachingSignatureVerifierTests()
    {
        _file = Path.Combine(_directory, "app.exe");
        File.WriteAllText(_file, "MZ");
    }

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Theory]
    [InlineData(SignatureStatus.EmbeddedSigned, 1)]
    [InlineData(SignatureStatus.CatalogSigned, 1)]
    [InlineData(SignatureStatus.NotSigned, 1)]
    [InlineData(SignatureStatus.Invalid, 2)]
    [InlineData(SignatureStatus.Unavailable, 2)]
    public void Only_signed_and_unsigned_verdicts_are_reused(SignatureStatus status, int checks)
    {
        var inner = new CountingVerifier(_ => new SignatureInfo(status, "Signer", null, null, null));
        var cache = new CachingSignatureVerifier(inner);

        cache.Verify(_file, default);
        var second = cache.Verify(_file, default);

        Assert.Equal(status, second.Status);
        Assert.Equal(checks, inner.Calls);
    }

    [Fact]
    public void A_changed_file_misses_and_an_uncacheable_recheck_drops_the_old_verdict()
    {
        var verdict = SignatureInfo.NotSigned;
        var inner = new CountingVerifier(_ => verdict);
        var cache = new CachingSignatureVerifier(inner);
        cache.Verify(_file, default);
        DateTime written = File.GetLastWriteTimeUtc(_file);

        // Same length, new write time: a miss that reports NotChecked, never the old verdict.
        File.SetLastWriteTimeUtc(_file, written.AddMinutes(1));
        Assert.False(cache.TryGetCached(_file, out var missed));
        Assert.Same(SignatureInfo.NotChecked, missed);

        verdict = SignatureInfo.Unavailable("The file is locked.");
        cache.Verify(_file, default);
        File.SetLastWriteTimeUtc(_file, written);

        // The file looks as it did when NotSigned was cached, but that entry is gone.
        Assert.False(cache.TryGetCached(_file, out _));
        Assert.Equal(0, cache.Count);
    }

    [Fact]
    public void A_file_that_changes_during_the_check_or_cannot_be_stamped_is_not_cached()
    {
        var inner = new CountingVerifier(path =>
        {
            if (File.Exists(path))
            {
                File.AppendAllText(path, "replaced");
            }

            return SignatureInfo.NotSigned;
        });
        var cache = new CachingSignatureVerifier(inner);

        Assert.Equal(SignatureStatus.NotSigned, cache.Verify(_file, default).Status);
        cache.Verify(Path.Combine(_directory, "missing.exe"), default);

        Assert.Equal(0, cache.Count);
    }

    [Fact]
    public void A_new_path_at_capacity_clears_the_cache_but_an_existing_one_does_not()
    {
        string[] paths = ["a.exe", "b.exe", "c.exe"];
        paths = paths.Select(name => Path.Combine(_directory, name)).ToArray();
        foreach (string path in paths)
        {
            File.WriteAllText(path, path);
        }

        var cache = new CachingSignatureVerifier(new CountingVerifier(_ => SignatureInfo.NotSigned), capacity: 2);
        cache.Verify(paths[0], default);
        cache.Verify(paths[1], default);
        File.AppendAllText(paths[1], "!");
        cache.Verify(paths[1], default);
        Assert.True(cache.TryGetCached(paths[0], out _));

        cache.Verify(paths[2], default);
        Assert.Equal(1, cache.Count);
        Assert.False(cache.TryGetCached(paths[0], out _));
    }
}
