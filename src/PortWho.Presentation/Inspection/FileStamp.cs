/*
 * What a file looked like at one moment: its length and last-write time, compared by value.
 * CachingSignatureVerifier ties each cached verdict to one, and FileSystemStampReader reads them.
 */
namespace PortWho.Presentation.Inspection;

/// <summary>A file's length and last-write time (UTC). Two stamps are equal when both match.</summary>
public readonly record struct FileStamp(long Length, DateTime LastWriteTimeUtc);
