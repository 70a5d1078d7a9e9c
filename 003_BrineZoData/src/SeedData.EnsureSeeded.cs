/*
 * Bootstraps a fresh database's master data in one pass: base groups, the tagged system ledgers, a
 * Cash party, eighteen charge types with their ledgers, three units, the active fiscal year,
 * document sequences, per-form charge columns, form due days and app settings. It returns at once
 * if any account already exists; upgrades of older databases are left to EnsureSystemAccounts. It
 * saves in three stages. The first save gives the fiscal year and the charge types their Ids,
 * which the sequences and form defaults need. DefaultPrefix supplies sequence prefixes, and L
 * builds the tagged ledgers.
 */
using BrineZo.Domain;
using BrineZo.Domain.Entities;

namespace BrineZo.Data;

public static partial class SeedData
{
        /// <summary>
        /// Four series codes get fixed prefixes; any other code gets itself plus a hyphen, so "XY"
        /// becomes "XY-".
        /// </summary>
        private static string DefaultPrefix(string seriesCode) => seriesCode switch
        {
                "JB" => "J-",
                "IJ" => "IS-",
                "INV" => "SB-",
                "PINV" => "PB-",
                _ => seriesCode + "-"
        };

        /// <summary>Seeds the starter master data on a fresh database.</summary>
public static void EnsureSeeded(BrineZoDbContext db, int? fyStartYear = null)
        {
                // Only accounts are tested, so a database that has groups but no accounts is still
                // seeded, and EnsureAccountGroups reuses its groups.
                if (db.Accounts.Any())
                        return;   // never clobber DBs that predate this bootstrap

                // The returned map holds every Chart name, case-insensitively, whether each group
                // was reused or newly added. The indexers below therefore succeed as long as these
                // names stay in Chart.
                var groups = EnsureAccountGroups(db);
                var gCapital = groups["Capital"];
                var gCash = groups["Cash & Bank"];
                var gDuties = groups["Duties & Taxes"];
                var gSales = groups["Sales Accounts"];
                var gPurch = groups["Purchase Accounts"];
                var gDirectExp = groups["Direct Expenses"];
                var gIndirectExp = groups["Indirect Expenses"];
                var gDirectInc = groups["Direct Incomes"];
                var gSuspense = groups["Suspense"];
                var gStock = groups["Stock-in-Hand"];

                // ledgers referenced by system tags and lines
                var acCash = L("Cash A/c", "CASH", gCash, kind: "CASH");
                // Ledgers without a kind argument get L's default kind "SYSTEM". Other code finds
                // a ledger by its SystemTag, not by its display name.
                var acSales = L("Sales A/c", "SALES", gSales);
                var acSalesRet = L("Sales Returns A/c", "SALES_RETURNS", gSales);
                var acPurchase = L("Purchases A/c", "PURCHASES", gPurch);
                var acPurchRet = L("Purchase Returns A/c", "PURCHASE_RETURNS", gPurch);
                // The six GST ledgers split input and output for CGST, SGST and IGST, all under
                // Duties & Taxes with kind "TAX".
                var acCgstIn = L("CGST Input A/c", "GST_IN_CGST", gDuties, kind: "TAX");
                var acSgstIn = L("SGST Input A/c", "GST_IN_SGST", gDuties, kind: "TAX");
                var acIgstIn = L("IGST Input A/c", "GST_IN_IGST", gDuties, kind: "TAX");
                var acCgstOut = L("CGST Output A/c", "GST_OUT_CGST", gDuties, kind: "TAX");
                var acSgstOut = L("SGST Output A/c", "GST_OUT_SGST", gDuties, kind: "TAX");
                var acIgstOut = L("IGST Output A/c", "GST_OUT_IGST", gDuties, kind: "TAX");
                var acTcs = L("TCS Payable A/c", "TCS_PAYABLE", gDuties, kind: "TAX");
                var acTds = L("TDS Payable A/c", "TDS_PAYABLE", gDuties, kind: "TAX");
                var acTdsSale = L("TDS on Sale A/c", "TDS_ON_SALE", gDuties, kind: "TAX");
                var acRound = L("Round Off A/c", "ROUND_OFF", gIndirectExp, kind: "SYSTEM");
                // The opening-balance ledger is named "Suspense A/c" but carries the
                // OPENING_BALANCES tag. EnsureSystemAccounts renames the older "Opening Balances
                // A/c" to this name.
                var acOpening = L("Suspense A/c", "OPENING_BALANCES", gSuspense, kind: "SYSTEM");
                var acOpeningStock = L("Opening Stock A/c", "OPENING_STOCK", gStock, kind: "SYSTEM");
                var acShortage = L("Stock Shortage A/c", "STOCK_SHORTAGE", gDirectExp, kind: "SYSTEM");
                var acStockGain = L("Stock Gain A/c", "STOCK_GAIN", gDirectInc, kind: "SYSTEM");
                var acCommIncome = L("Commission Income A/c", "COMMISSION_INCOME", gDirectInc, kind: "SYSTEM");
                var acCommExpense = L("Commission Expense A/c", "COMMISSION_EXPENSE", gDirectExp, kind: "SYSTEM");
                // Profit & Loss sits under Capital. EnsureSystemAccounts adds it to older
                // databases under the same group.
                var acPandL = L("Profit & Loss A/c", "PROFIT_LOSS", gCapital, kind: "SYSTEM");

                // These are the 22 ledgers built above. A new system ledger belongs both here and
                // in EnsureSystemAccounts if existing books need it too.
                db.Accounts.AddRange(acCash, acSales, acSalesRet, acPurchase, acPurchRet,
                        acCgstIn, acSgstIn, acIgstIn, acCgstOut, acSgstOut, acIgstOut,
                        acTcs, acTds, acTdsSale, acRound, acOpening, acOpeningStock, acShortage, acStockGain,
                        acCommIncome, acCommExpense, acPandL);
                // The party is linked by navigation, so it gets acCash's Id on save. Its state
                // code matches the seeded company.state_code.
                db.Parties.Add(new Party { Name = "Cash", Account = acCash, StateCode = "06" });   // the daily-use cash party

                // charge ledgers + charge types
                int chargeOrder = 0;
                // SortOrder comes from the captured chargeOrder, so it follows call order: Dami 1,
                // Labour 2, through Bonus 18.
                ChargeType AddCharge(string code, string name, ChargeCalcBasis basis, decimal rate,
                        Account? incomeOverride = null)   // null = its own; else share
                {
                        // each charge gets its own expense ledger; the income ledger is its own unless shared
                        var exp = new Account { Name = name + " A/c", Kind = "GENERAL", AccountGroup = gDirectExp };
                        // A shared income ledger has already been added by the caller, so only a
                        // newly made one is added here.
                        var inc = incomeOverride ?? new Account { Name = name + " Income A/c", Kind = "GENERAL", AccountGroup = gDirectInc };
                        if (incomeOverride is null)
                                db.Accounts.Add(inc);
                        db.Accounts.Add(exp);
                        var ct = new ChargeType
                        {
                                Code = code,
                                Name = name,
                                CalcBasis = basis,
                                DefaultRate = rate,
                                SortOrder = ++chargeOrder,
                                ExpenseAccount = exp,
                                IncomeAccount = inc
                        };
                        // The charge type has no Id until the SaveChanges after the fiscal year.
                        // Defaults reads c.Id, so it must run after that save.
                        db.ChargeTypes.Add(ct);
                        return ct;
                }

                // Indian market charge defaults.
                var dami = AddCharge("DAMI", "Dami", ChargeCalcBasis.PerBag, 0.25m, null);
                var labour = AddCharge("LABOUR", "Labour", ChargeCalcBasis.Fixed, 0m, null);
                var auction = AddCharge("AUCTION", "Auction", ChargeCalcBasis.Fixed, 0.10m, null);
                var market = AddCharge("MARKET_FEE", "Market Fees", ChargeCalcBasis.PercentOfGoods, 2m, null);
                var hrdf = AddCharge("HRDF", "HRDF", ChargeCalcBasis.PercentOfGoods, 2m, null);
                AddCharge("ASSOCIATION", "Association", ChargeCalcBasis.PerBag, 0.02m, null);
                AddCharge("DHARMADA", "Dharmada", ChargeCalcBasis.Fixed, 0m, null);
                AddCharge("GAUSHALA", "Gaushala", ChargeCalcBasis.Fixed, 0m, null);
                AddCharge("DALALI", "Dalali", ChargeCalcBasis.Fixed, 0m, null);
                var loading = AddCharge("LOADING", "Loading", ChargeCalcBasis.Fixed, 0m, null);
                AddCharge("GODOWN_RENT", "Godown Rent", ChargeCalcBasis.Fixed, 0m, null);
                AddCharge("INSURANCE", "Insurance", ChargeCalcBasis.PerBag, 0m, null);
                AddCharge("FREIGHT", "Freight", ChargeCalcBasis.PerQty, 0m, null);
                AddCharge("KANTA", "Kanta", ChargeCalcBasis.PerQty, 0m, null);
                AddCharge("OTHERS", "Others", ChargeCalcBasis.Fixed, 0m, null);
                // Commission is the only charge that shares a ledger: its income goes to the
                // tagged COMMISSION_INCOME ledger. EnsureSystemAccounts moves a Dami charge found
                // on that ledger to its own "Dami Income A/c".
                AddCharge("COMMISSION", "Commission", ChargeCalcBasis.PerBag, 2m, acCommIncome);   // PerUnit = Rs per bag
                AddCharge("BARDANA", "Bardana", ChargeCalcBasis.PerQty, 0m, null);
                AddCharge("BONUS", "Bonus", ChargeCalcBasis.PerQty, 0m, null);

                // measurement units: quintal is defined in kg (bags × kg per bag ÷ 100)
                var quintal = new Unit { Name = "Quintal", ConversionOp = ConversionOp.Divide,
                        ConversionFactor = 100m, UqcCode = "QTL" };
                // The quintal divides kg by 100. For example, 20 bags of 50 kg give 1000 kg, which
                // is 10 quintals.
                var kg = new Unit { Name = "Kg", ConversionOp = ConversionOp.Multiply, ConversionFactor = 1m, UqcCode = "KGS" };
                // EnsureSystemAccounts renames an older "Bag" unit to this name, but only while
                // "Pcs/Nos" is still unused.
                var tray = new Unit { Name = "Pcs/Nos", ConversionOp = ConversionOp.Multiply, ConversionFactor = 1m, UqcCode = "PCS" };   // a plain piece/tray count
                db.Units.AddRange(quintal, kg, tray);

                // fiscal year (active) — defaults to the current Indian financial year; setup can change it
                int y = fyStartYear ?? (DateTime.Today.Month < 4 ? DateTime.Today.Year - 1 : DateTime.Today.Year);
                // Without fyStartYear, a run in January to March takes the previous calendar year.
                // The code pads (y + 1) % 100 to two digits, so y = 1999 gives "1999-00".
                var fy = new FiscalYear
                {
                        Code = $"{y}-{((y + 1) % 100):D2}",
                        StartDate = new DateOnly(y, 4, 1),
                        EndDate = new DateOnly(y + 1, 3, 31),
                        IsActive = true
                };
                db.FiscalYears.Add(fy);
                // This save assigns fy.Id for the sequences and the charge type Ids for the form
                // defaults. It also commits the accounts, so later calls stop at the first check.
                db.SaveChanges();

                // doc sequences: one per series code (main series, default on)
                foreach (var dt in DocTypes.All.Values
                        .GroupBy(c => c.SeriesCode).Select(g => g.First()))
                {
                        // Doc types sharing a series code get one sequence, recorded under the
                        // first doc type that DocTypes.All yields for that series. Each sequence
                        // starts at 1 with Digits 0.
                        db.DocSequences.Add(new DocSequence
                        {
                                FiscalYearId = fy.Id,
                                DocTypeCode = dt.Code,
                                SeriesCode = dt.SeriesCode,
                                Name = "Main",
                                IsDefault = true,
                                Prefix = DefaultPrefix(dt.SeriesCode),
                                NextNumber = 1,
                                Digits = 0
                        });
                }
                db.SaveChanges();

                // form default charge columns
                void Defaults(string docType, params ChargeType[] charges)
                {
                        // The numbering restarts at 1 for each form, so the column order follows
                        // the order of the charges passed in.
                        int i = 0;
                        // Rate and basis are copied from the charge type at seed time; later edits
                        // to a charge type do not change these rows.
                        foreach (var c in charges)
                                db.FormChargeDefaults.Add(new FormChargeDefault
                                {
                                        DocTypeCode = docType,
                                        ChargeTypeId = c.Id,
                                        Rate = c.DefaultRate,
                                        CalcBasis = c.CalcBasis,
                                        SortOrder = ++i
                                });
                }

                // Form J takes labour; the I forms add dami and auction; sale and purchase
                // bills get the full set.
                Defaults("FORM_J", labour);
                Defaults("FORM_I_CR", dami, labour, auction);
                Defaults("FORM_I_DR", dami, labour, auction);
                // The three sale forms and the three purchase forms each get six columns: dami,
                // labour, auction, market fees, HRDF and loading.
                foreach (var p in new[] { "SALE_BILL", "SALE_MULTITAX", "SALE_MEMO" })
                        Defaults(p, dami, labour, auction, market, hrdf, loading);
                foreach (var p in new[] { "PURCHASE_BILL", "PURCHASE_MULTITAX", "PURCHASE_MEMO" })
                        Defaults(p, dami, labour, auction, market, hrdf, loading);

                // per-form settings: 15 due days
                foreach (var name in new[] { "FORM_J", "FORM_I_CR", "FORM_I_DR", "SALE_BILL", "SALE_BILL_GST",
                        "PURCHASE_BILL", "PURCHASE_BILL_GST", "TRANSFER_CHALLAN", "RECEIVE_TRANSFER" })
                        db.FormSettings.Add(new FormSetting { DocTypeCode = name, DueDays = 15 });

                // default settings — keys the app reads
                db.Settings.AddRange(
                        new Setting { Key = "company.name", Value = "LorriDex Demo Trading Co." },
                        new Setting { Key = "company.address", Value = "Anaj Mandi, Main Gate" },
                        new Setting { Key = "company.city", Value = "Karnal" },
                        new Setting { Key = "company.state_code", Value = "06" },
                        new Setting { Key = "company.gstin", Value = "06AABCM9999A1Z1" },
                        new Setting { Key = "company.phone", Value = "94160-00000" },
                        new Setting { Key = "billing.due_days", Value = "15" },
                        // mandis settle in whole rupees
                        new Setting { Key = "rounding.mode", Value = "NearestRupee" },
                        new Setting { Key = "tcs.rate", Value = "0" },
                        new Setting { Key = "tds.rate.purchase_194q", Value = "0" },
                        new Setting { Key = "tds.enabled", Value = "0" },
                        new Setting { Key = "tds.commission.enabled", Value = "0" },
                        new Setting { Key = "tds.commission.threshold", Value = "0" },
                        new Setting { Key = "tds.commission.rate", Value = "0" },
                        new Setting { Key = "tds.commission.on.dami", Value = "1" },
                        new Setting { Key = "tds.commission.on.dalali", Value = "1" },
                        new Setting { Key = "tds.commission.on.auction", Value = "1" },
                        new Setting { Key = "tds.commission.on.commission", Value = "1" },
                        new Setting { Key = "tds.interest.enabled", Value = "0" },
                        new Setting { Key = "tds.interest.threshold", Value = "0" },
                        new Setting { Key = "tds.interest.rate", Value = "0" },
                        new Setting { Key = "tds.labour.enabled", Value = "0" },
                        new Setting { Key = "tds.labour.threshold", Value = "0" },
                        new Setting { Key = "tds.labour.rate", Value = "0" },
                        new Setting { Key = "tds.freight.enabled", Value = "0" },
                        new Setting { Key = "tds.freight.threshold", Value = "0" },
                        new Setting { Key = "tds.freight.rate", Value = "0" },
                        new Setting { Key = "tds.other.enabled", Value = "0" },
                        new Setting { Key = "tds.other.threshold", Value = "0" },
                        new Setting { Key = "tds.other.rate", Value = "0" },
                        new Setting { Key = "tcs.enabled", Value = "0" },
                        new Setting { Key = "tcs.threshold", Value = "0" },
                        new Setting { Key = "opt.commodity_group_system", Value = "1" },
                        new Setting { Key = "stock.valuation_method", Value = "AVERAGE" });

                // This save commits the form defaults, form settings and settings. Everything
                // before the previous save is already stored whether or not this save succeeds.
                db.SaveChanges();
        }

        /// <summary>
        /// L only builds the ledger and does not add it to the context; its callers add it. The
        /// kind defaults to "SYSTEM".
        /// </summary>
        internal static Account L(string name, string tag, AccountGroup group, string kind = "SYSTEM") =>
                new() { Name = name, Kind = kind, SystemTag = tag, AccountGroup = group };
}
