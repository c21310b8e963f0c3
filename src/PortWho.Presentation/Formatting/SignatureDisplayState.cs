namespace PortWho.Presentation.Formatting;

/// <summary>How the signature of a process is shown.</summary>
public enum SignatureDisplayState
{
    /// <summary>The signature has not been verified yet.</summary>
    Pending = 0,

    /// <summary>The file carries its own valid signature.</summary>
    EmbeddedSigned = 1,

    /// <summary>The file is signed through a system catalog.</summary>
    CatalogSigned = 2,

    /// <summary>The file carries no signature.</summary>
    NotSigned = 3,

    /// <summary>The signature failed verification.</summary>
    Invalid = 4,

    /// <summary>The signature could not be read.</summary>
    Unavailable = 5,

    /// <summary>The signature was not checked.</summary>
    NotChecked = 6,

    /// <summary>The process has no file to check.</summary>
    NotApplicable = 7,
}
