namespace PortWho.Presentation.Formatting;

/// <summary>What reaching a bound address stays confined to, and a plain-language account of it.</summary>
public sealed record AddressScope(string Title, string Explanation);
