/*
 * Positional records carrying device-pairing request fields; equality compares every field by
 * value.
 */
namespace BrineZo.Sync;

public record PairAskRequest(string MobileCode, string DeviceName, string DeviceId, string PublicKey);
public record PairEmailRequest(string MobileCode);
public record PairConfirmRequest(string RequestId, string DeviceId, string Code);
