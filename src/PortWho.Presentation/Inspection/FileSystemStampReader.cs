/*
 * Reads a FileStamp from the file system. The path goes through FilePaths.ExactSpelling first, so
 * a name ending in a dot or a space is stamped as the process uses it, not as the file Windows
 * would normalise it to. A missing or unreadable file yields null instead of an exception.
 */
using System.IO;
using System.Security;

namespace PortWho.Presentation.Inspection;

/// <summary>The default <see cref="IFileStampReader"/>: the file's length and last-write time on disk.</summary>
public sealed class FileSystemStampReader : IFileStampReader
{
    private FileSystemStampReader()
    {
    }

    /// <summary>The reader has no state, so one instance serves every verifier.</summary>
    public static FileSystemStampReader Instance { get; } = new();

    public FileStamp? TryRead(string path)
    {
        try
        {
            var file = new FileInfo(FilePaths.ExactSpelling(path));
            // Exists is false for a missing file and for a directory; both have nothing to stamp.
            return file.Exists ? new FileStamp(file.Length, file.LastWriteTimeUtc) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                              or ArgumentException or NotSupportedException or SecurityException)
        {
            // An unreadable stamp is never a cache hit, so the caller simply verifies again.
            return null;
        }
    }
}
