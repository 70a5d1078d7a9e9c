using System;
using System.Collections.Generic;
using System.Globalization;

namespace BrineZo.Domain.Engines;

/// <summary>The per-bill base, split by the STAT CONDITIONS tick matrix
/// (On Dami / On Dalali / On Auction / On Commission):
///   Commission = COMMISSION/DAMI/DALALI/AUCTION charges ticked → s.194H;
///                unticked ones feed no base;
///   Exempt     = MARKET_FEE/HRDF/BARDANA/ASSOCIATION/DHARMADA/GAUSHALA/BONUS;
///   Other      = any charge not otherwise classified → s.OTHER.</summary>
public sealed record TdsConfig(
	bool Enabled,
	bool CommissionEnabled,
	decimal CommissionThreshold,
	decimal CommissionRate,
	bool OnDami,
	bool OnDalali,
	bool OnAuction,
	bool OnCommission,
	bool InterestEnabled,
	decimal InterestThreshold,
	decimal InterestRate,
	bool LabourEnabled,
	decimal LabourThreshold,
	decimal LabourRate,
	bool FreightEnabled,
	decimal FreightThreshold,
	decimal FreightRate,
	bool OtherEnabled,
	decimal OtherThreshold,
	decimal OtherRate,
	bool SaleEnabled,
	decimal SaleThreshold,
	decimal SaleRate)
{
	public static TdsConfig FromSettings(IReadOnlyDictionary<string, string?> s)
	{
		// A missing key or any value other than "1" or a case-insensitive "true" reads as off, so
		// "yes" or "on" disables a switch.
		bool F(string k) => s.TryGetValue(k, out var v) && (v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase));
		// A missing or unparsable number reads as 0. A zero rate disables that section, and a zero
		// threshold taxes from the first rupee.
		decimal N(string k) => s.TryGetValue(k, out var v) && decimal.TryParse(
			v, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0m;
		return new TdsConfig(
			F("tds.enabled"),
			F("tds.commission.enabled"), N("tds.commission.threshold"), N("tds.commission.rate"),
			F("tds.commission.on.dami"), F("tds.commission.on.dalali"), F("tds.commission.on.auction"),
			F("tds.commission.on.commission"),
			F("tds.interest.enabled"), N("tds.interest.threshold"), N("tds.interest.rate"),
			F("tds.labour.enabled"), N("tds.labour.threshold"), N("tds.labour.rate"),
			F("tds.freight.enabled"), N("tds.freight.threshold"), N("tds.freight.rate"),
			F("tds.other.enabled"), N("tds.other.threshold"), N("tds.other.rate"),
			F("tds.sale.enabled"), N("tds.sale.threshold"), N("tds.sale.rate"));
	}

	/// <summary>Interest TDS at the configured rate, once the interest
	/// reaches the threshold; zero when interest TDS does not apply.</summary>
	public decimal InterestTdsOn(decimal interest)
	{
		// Written as !(>=) so any interest below the threshold yields zero; an interest equal to
		// the threshold is taxed.
		if (!InterestTdsApplies || !(interest >= InterestThreshold))
			return 0m;
		return MoneyMath.Round2(interest * InterestRate / 100m);
	}

	public bool InterestTdsApplies => Enabled && InterestEnabled && InterestRate > 0;

	/// <summary>194Q applies once the buyer's CUMULATIVE turnover
	/// (including this bill) exceeds the threshold.</summary>
	public bool SaleTdsQualifies(decimal cumulativeAfterBill) =>
		Enabled && SaleEnabled && SaleRate > 0 && cumulativeAfterBill > SaleThreshold;

	/// <summary>
	/// No threshold or switch check here; callers gate this with SaleTdsQualifies first.
	/// </summary>
	public decimal SaleTdsOn(decimal billAmount)
		=> MoneyMath.Round2(billAmount * SaleRate / 100m);

	/// <summary>Expense TDS for a bill with no prior month-to-date base.</summary>
	public IReadOnlyList<TdsLine> ComputeExpenseTds(IEnumerable<(string CodeUpper, decimal Amount)> charges)
		=> ComputeExpenseTds(charges, TdsBase.Zero);

	/// <summary>Expense TDS against the running cumulative including
	/// <paramref name="prior"/>: before the threshold is met, no TDS; once the
	/// prior base already meets it, this bill is on its own base; the bill that
	/// crosses it is on the whole cumulative. One line per section.</summary>
	public IReadOnlyList<TdsLine> ComputeExpenseTds(
		IEnumerable<(string CodeUpper, decimal Amount)> charges,
		TdsBase prior)
	{
		if (!Enabled)
			return Array.Empty<TdsLine>();
		var b = SplitBase(charges);
		var lines = new List<TdsLine>();
		void One(bool enabled, decimal baseAmount, decimal priorAmount,
		         decimal threshold, decimal rate, string section)
		{
			// Rounding before the comparison keeps sub-paisa residues from crossing the threshold.
			baseAmount = MoneyMath.Round2(baseAmount);
			// Negative or zero bases, for example from credits netting out a section, produce no
			// line. Their prior amount is then ignored for this bill.
			if (!enabled || rate <= 0 || baseAmount <= 0) return;
			decimal cum = MoneyMath.Round2(priorAmount + baseAmount);
			// Equality counts as reaching the threshold, so a cumulative of exactly the threshold
			// is taxed.
			if (cum < threshold) return; // under threshold: no TDS
			// Once the prior month-to-date base already meets the threshold, tax only this bill's
			// base. The bill that crosses it is taxed on the whole cumulative. Example: threshold
			// 15000, prior 12000, base 5000 gives cum 17000, so 17000 is taxed; the next bill of
			// 5000 (prior 17000) is taxed on 5000 alone.
			decimal bill = priorAmount >= threshold ? baseAmount : cum;
			lines.Add(new TdsLine(section, bill, rate,
				MoneyMath.Round2(bill * rate / 100m)));
		}
		One(CommissionEnabled, b.Commission, prior.Commission, CommissionThreshold, CommissionRate, "194H");
		One(InterestEnabled, b.Interest, prior.Interest, InterestThreshold, InterestRate, "194A");
		One(LabourEnabled, b.Labour, prior.Labour, LabourThreshold, LabourRate, "194C");
		// Labour and freight both report as 194C but keep separate bases and thresholds, so a bill
		// can carry two 194C lines.
		One(FreightEnabled, b.Freight, prior.Freight, FreightThreshold, FreightRate, "194C");
		One(OtherEnabled, b.Other, prior.Other, OtherThreshold, OtherRate, "OTHER");
		return lines;
	}

	/// <summary>Partitions a bill's charges into TDS bases. Market-fee family
	/// (MARKET_FEE/HRDF/BARDANA/ASSOCIATION/DHARMADA/GAUSHALA) and BONUS are
	/// exempt. COMMISSION/DAMI/DALALI/AUCTION → commission base, gated by the
	/// On Commission/Dami/Dalali/Auction tick matrix. INTEREST → 194A.
	/// LABOUR/LOADING/PALLEDARI and FREIGHT/CARTAGE feed their own bases
	/// (194C). Everything else → OTHER with its own threshold/rate.</summary>
	public TdsBase SplitBase(IEnumerable<(string CodeUpper, decimal Amount)> charges)
	{
		decimal commission = 0, interest = 0, labour = 0, freight = 0, other = 0;
		foreach (var (codeU, amt) in charges)
		{
			// Zero amounts are skipped; negative amounts still reduce their base.
			if (amt == 0) continue;
			// Codes are normalised here, so callers need not pre-uppercase; a null code falls to
			// OTHER.
			switch ((codeU ?? "").Trim().ToUpperInvariant())
			{
				case "MARKET_FEE": case "HRDF": case "BARDANA":
				case "ASSOCIATION": case "DHARMADA": case "GAUSHALA":
				case "BONUS":
					break; // exempt (194Q) / non-TDS
				case "COMMISSION":
					// An unticked commission-family charge is dropped, not moved to OTHER.
					if (OnCommission) commission += amt; break;
				case "DAMI":
					if (OnDami) commission += amt; break;
				case "DALALI":
					if (OnDalali) commission += amt; break;
				case "AUCTION": case "AUCTION_FEE":
					if (OnAuction) commission += amt; break;
				case "INTEREST":
					interest += amt; break;
				case "LABOUR": case "LOADING": case "PALLEDARI":
					labour += amt; break;
				case "FREIGHT": case "CARTAGE":
					freight += amt; break;
				// Any unknown code, including typos, is taxed under OTHER.
				default:
					other += amt; break;
			}
		}
		return new TdsBase(commission, interest, labour, freight, other);
	}
}

/// <summary>Month-to-date TDS base per section (194H/A/C/OTHER).</summary>
public sealed record TdsBase(
	decimal Commission, decimal Interest, decimal Labour, decimal Freight, decimal Other)
{
	public static readonly TdsBase Zero = new(0, 0, 0, 0, 0);

	/// <summary>
	/// Sums bases per section; use it to roll a bill into the month-to-date prior.
	/// </summary>
	public TdsBase Add(TdsBase o) => new(
		Commission + o.Commission, Interest + o.Interest,
		Labour + o.Labour, Freight + o.Freight, Other + o.Other);
}
