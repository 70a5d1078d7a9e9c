/*
 * Spells a decimal amount in Indian rupee words: ToRupees rounds the amount and splits it into
 * rupees and paise, and Convert breaks each part into crore, lakh, thousand, hundred and unit
 * groups, each spelled by TwoDigits from the Ones and Tens tables.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace BrineZo.Domain.Engines;

/// <summary>Indian-numbering amount to words for printing and clipboarding.</summary>
public static class AmountInWords
{
    public static string ToRupees(decimal amount)
    {
        var neg = amount < 0;
        // Rounding before the split turns 10.995 into 11.00, so it reads Eleven rupees with no
        // paise; the sign was already saved in neg.
        amount = Math.Abs(Math.Round(amount, 2, MidpointRounding.AwayFromZero));
        var rupees = (long)decimal.Truncate(amount);
        var paise = (int)((amount - rupees) * 100);

        var sb = new StringBuilder();
        if (neg) sb.Append("Minus ");
        sb.Append("Rupees ").Append(rupees == 0 ? "Zero" : Convert(rupees));
        if (paise > 0) sb.Append(" and Paise ").Append(Convert(paise));
        sb.Append(" Only");
        return sb.ToString();
    }

    static readonly string[] Ones = { "", "One", "Two", "Three", "Four", "Five", "Six", "Seven",
        "Eight", "Nine", "Ten", "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen",
        "Seventeen", "Eighteen", "Nineteen" };
    static readonly string[] Tens = { "", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety" };

    static string Convert(long n)
    {
        var parts = new List<string>();
        void Chunk(long value, string label)
        {
            if (value > 0) parts.Add(label.Length > 0 ? TwoDigits(value) + " " + label : TwoDigits(value));
        }
        // Each division takes one group and the modulo strips it, so 1234567 gives Twelve Lakh
        // Thirty Four Thousand Five Hundred Sixty Seven.
        Chunk(n / 10000000, "Crore");
        n %= 10000000;
        Chunk(n / 100000, "Lakh");
        n %= 100000;
        Chunk(n / 1000, "Thousand");
        n %= 1000;
        Chunk(n / 100, "Hundred");
        n %= 100;
        Chunk(n, "");
        return string.Join(" ", parts);
    }

    static string TwoDigits(long n)
        => n < 20 ? Ones[n] : Tens[n / 10] + (n % 10 > 0 ? " " + Ones[n % 10] : "");
}
