namespace BrineZo.RelayProtocol;

/// <summary>
/// Outcome of admitting a relay channel at the relay.
/// </summary>
public sealed record RelayAuthResult(
    bool Ok,
    string Message,
    string? DisplaySerial = null,
    string? Tier = null);
