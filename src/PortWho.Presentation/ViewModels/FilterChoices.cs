namespace PortWho.Presentation.ViewModels;

/// <summary>Whether an IPv4 or IPv6 socket is listed.</summary>
public enum AddressFamilyChoice { Any, IPv4, IPv6 }

/// <summary>Whether a TCP or UDP socket is listed.</summary>
public enum ProtocolChoice { Any, Tcp, Udp }
