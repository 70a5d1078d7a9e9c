namespace BrineZo.Licensing;

/// <summary>
/// The way into a company whose password is lost: the user reads out this computer's machine code
/// and is given a reset code for it, good for that computer and that day only. A reset code is the
/// issuer's signature (base64) over <c>BGRESET1;machine=CODE;date=yyyy-MM-dd</c>, checked with the
/// product's public key. Nothing here issues one.
/// </summary>
public static class MasterReset
{
    /// <summary>A short code for this computer (its fingerprint's short code).</summary>
    public static string MachineCode() => MachineFingerprint.Current().ShortCode;

    /// <summary>True only for a reset code issued for this computer's code and today's date.</summary>
    public static bool Verify(string machineCode, string resetCode)
    {
        var code = SecretKeys.Normalize(machineCode);
        if (code.Length == 0 || code != SecretKeys.Normalize(MachineCode())) return false;
        // Base64url and pasted line breaks are both accepted.
        var sig = new string((resetCode ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray())
                      .Replace('-', '+').Replace('_', '/');
        if (sig.Length % 4 != 0) sig = sig.PadRight(sig.Length + 4 - sig.Length % 4, '=');
        var today = DateOnly.FromDateTime(DateTime.Now).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        return LicenseCrypto.Verify($"BGRESET1;machine={code};date={today}", sig);
    }
}
