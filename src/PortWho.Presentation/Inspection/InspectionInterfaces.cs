using PortWho.Core.Models;

namespace PortWho.Presentation.Inspection;

/// <summary>The interface view model depends on for the live socket table.</summary>
public interface IEndpointSource
{
    /// <summary>Reads the live socket table.</summary>
    Task<InspectionSnapshot> CaptureAsync(CancellationToken cancellationToken);
}

/// <summary>Reads the stamp of a file.</summary>
public interface IFileStampReader
{
    /// <summary>The stamp of a file, or null when it cannot be read.</summary>
    FileStamp? TryRead(string path);
}

/// <summary>Exposes the warnings gathered during an inspection.</summary>
public interface IInspectionWarnings
{
    /// <summary>The warnings, in the order they arose.</summary>
    IReadOnlyList<string> Warnings { get; }
}

/// <summary>The interface view model depends on for signature trust decisions.</summary>
public interface ISignatureService
{
    /// <summary>The cached verdict for a path, or false when the file has not been verified.</summary>
    bool TryGetCached(string executablePath, out SignatureInfo signature);

    /// <summary>Verifies a file now.</summary>
    SignatureInfo Verify(string executablePath, CancellationToken cancellationToken);

    /// <summary>Drops every cached verdict.</summary>
    void Clear();
}
