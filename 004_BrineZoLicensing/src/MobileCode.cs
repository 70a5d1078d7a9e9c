using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace BrineZo.Licensing;

/// <summary>
/// The Mobile Code: the digits a user types on the phone to reach this computer. It is worked out
/// from the licence serial alone, so the relay can check the agent's proof from the serial
/// without being told the code.
/// </summary>
public static class MobileCode
{
    public const int Digits = 8;

    /// <summary>The code for a serial (only its digits count); empty when the serial has no digits.</summary>
    public static string For(string? serial)
    {
        var digits = SerialKey.Normalize(serial ?? "");
        if (digits.Length == 0) return "";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("ralbevel-mobile-code|v1|" + digits));
        return (BinaryPrimitives.ReadUInt64BigEndian(hash) % 100_000_000UL).ToString("D" + Digits);
    }
}
