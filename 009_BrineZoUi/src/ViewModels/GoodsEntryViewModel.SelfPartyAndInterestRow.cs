using System.Windows.Threading;
using BrineZo.Data;
using BrineZo.Domain;
using BrineZo.Domain.Engines;
using BrineZo.Domain.Entities;
using BrineZo.Import;
using BrineZo.Ui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;

namespace BrineZo.Ui.ViewModels
{
    public partial class GoodsEntryViewModel : ObservableObject
    {
        public static readonly Party SelfParty = new() { Id = 0, Name = "Self" };

        /// <summary>
        /// A null party, or one with only blank fields, gives "".
        /// </summary>
        internal static string FullAddressOf(BrineZo.Domain.Entities.Party p) => p == null ? "" : string.Join(", ", new[] { p.Address, p.City, p.District, p.State }.Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    // ------------------------------------------------------------------ interest grid
    /// <summary>One row of the per-Group interest setup grid, keyed by
    /// AccountId; <see cref="Name"/> is the ledger name.</summary>
    public partial class GroupInterestRowVm : ObservableObject
    {
        public long AccountId { get; init; }
        public string Name { get; init; } = "";
        public decimal CreditRaw { get; init; }
        public decimal DebitRaw { get; init; }
        public decimal SignedBalance { get; init; }
        public string Credit => Money(CreditRaw);
        public string Debit => Money(DebitRaw);
        public string Balance => Money(Math.Abs(SignedBalance));
        /// <summary>
        /// A positive balance is Cr., a negative one is Dr., and zero has no side.
        /// </summary>
        public string BalanceSide => SignedBalance == 0 ? "" : (SignedBalance > 0 ? "Cr." : "Dr.");
        public bool HasOpening { get; init; }

        // raw interest figures
        public decimal InterestCrRaw { get; init; }
        public decimal InterestDrRaw { get; init; }
        public string InterestCr => Money(InterestCrRaw);
        public string InterestDr => Money(InterestDrRaw);

        /// <summary>Adjustment that reduces the net interest. It changes
        /// interest + balance only — it never mutates the credit/debit
        /// columns.</summary>
        [ObservableProperty]
        private decimal adjust;

        [ObservableProperty]
        private decimal tds;

        private bool tdsManual;
        private bool autoAssigning;

        /// <summary>Per-row round-off toggle for the net interest and the
        /// automatic TDS.</summary>
        [ObservableProperty]
        private bool roundOff = true;

        private decimal NetSigned
        {
            get
            {
                var net = Round(InterestCrRaw - InterestDrRaw);
                // Adjust always pulls the net toward zero. With Cr 500.00, Dr 120.00 and Adjust
                // 30, the net is 350.00; with Cr 100 and Dr 300 it is -170.00. An Adjust larger
                // than the net carries it past zero onto the other side.
                net = net >= 0 ? Round(net - Adjust) : Round(net + Adjust);
                return RoundOff ? Math.Round(net, 0, MidpointRounding.AwayFromZero) : net;
            }
        }

        // Net goes to Cr when the signed sum is positive, to Dr when negative.
        // Overrides: an edited net cell becomes the truth.
        public decimal? NetCrOverride { get; init; }
        public decimal? NetDrOverride { get; init; }
        public decimal? NetBalanceOverride { get; init; }
        /// <summary>
        /// An override wins outright and ignores Adjust, round-off and the sign of the computed
        /// net.
        /// </summary>
        public decimal NetInterestCrRaw => NetCrOverride ?? (NetSigned > 0 ? NetSigned : 0);
        public decimal NetInterestDrRaw => NetDrOverride ?? (NetSigned < 0 ? -NetSigned : 0);
        public string NetInterestCr => Money(NetInterestCrRaw);
        public string NetInterestDr => Money(NetInterestDrRaw);
        /// <summary>
        /// TDS is always subtracted, moving the balance toward Dr. With a balance of 1,000 Cr, net
        /// interest 350 Cr and TDS 35, the result is 1,315 Cr.
        /// </summary>
        public decimal NetBalanceRaw => NetBalanceOverride ?? Round(SignedBalance + NetInterestCrRaw - NetInterestDrRaw - Tds);
        public string NetBalance => Money(Math.Abs(NetBalanceRaw));
        public string NetBalanceSide => NetBalanceRaw == 0 ? "" : (NetBalanceRaw > 0 ? "Cr." : "Dr.");

        /// <summary>Section 194A slab (null = no TDS).</summary>
        public BrineZo.Domain.Engines.TdsConfig? Tds194A { get; init; }
        /// <summary>The slab rate, or zero without a slab.</summary>
        public decimal TdsRate => Tds194A?.InterestRate ?? 0;

        /// <summary>Recompute the 194A deduction from the current
        /// net-interest-Cr unless the operator typed a manual value; the
        /// result is rounded when round-off is on.</summary>
        public void ApplyAutoTds()
        {
            if (tdsManual) return;
            // Tax is worked only on the Cr side of the net interest. A row without a slab gets
            // zero.
            var v = Tds194A?.InterestTdsOn(NetInterestCrRaw) ?? 0m;
            if (RoundOff) v = Math.Round(v, 0, MidpointRounding.AwayFromZero);
            // Assigning only on a real change avoids a second refresh through OnTdsChanged.
            if (v != Tds)
            {
                // The flag lets OnTdsChanged tell this assignment apart from an operator edit; it
                // must be set before Tds is assigned, since the change handler runs inside the
                // setter.
                autoAssigning = true;
                Tds = v;
                autoAssigning = false;
            }
        }

        // setting TDS changes Bal. Cr/Dr — same full refresh as the other cells
        partial void OnAdjustChanged(decimal value) { ApplyAutoTds(); Recompute(); }
        /// <summary>
        /// A value assigned here by anything other than ApplyAutoTds marks TDS as manual, and no
        /// shown code clears that flag, so later Adjust or RoundOff edits stop recomputing it.
        /// </summary>
        partial void OnTdsChanged(decimal value)
        {
            if (!autoAssigning) tdsManual = true;
            Recompute();
        }
        partial void OnRoundOffChanged(bool value) { ApplyAutoTds(); Recompute(); }

        public System.Action? Changed;
        private void Recompute()
        {
            OnPropertyChanged(nameof(NetInterestCr));
            OnPropertyChanged(nameof(NetInterestDr));
            OnPropertyChanged(nameof(NetBalance));
            OnPropertyChanged(nameof(NetBalanceSide));
            Changed?.Invoke();
        }

        private static decimal Round(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
        /// <summary>
        /// Zero shows as an empty cell, not "0.00".
        /// </summary>
        private static string Money(decimal v) => v == 0 ? "" : v.ToString("N2");
    }
}
