using BrineZo.Import;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace BrineZo.Import
{
    /// <summary>
    /// Parses the text of a purchase invoice into structured fields, item lines
    /// and extra charges. Every figure stays editable.
    /// </summary>
    public static partial class PurchaseInvoiceParser
    {
        /// <summary>
        /// Parses an extracted document into structured fields, lines and charges.
        /// </summary>
        public static ParsedInvoice Parse(ExtractedDocument doc)
        {
            // A long number that a scanner/OCR printed as wrapped fragments —
            // IRN/Ack over a narrow column ("59288402…d\n698", seen twice in one
            // scan batch) — is the same number; join the fragments before any
            // field extraction so downstream matching sees it whole.
            var text = PreJoinWrappedNumbers(doc.FullText);
            var inv = new ParsedInvoice { UsedOcr = doc.UsedOcr, RawText = text };

            inv.Gstin = ParseHelpers.FindGstin(text);
            inv.InvoiceNo = InvoiceNoFrom(text);
            inv.InvoiceDate = FindInvoiceDate(text);
            inv.SupplierName = GuessSupplier(text);

            inv.CgstAmount = ParseHelpers.AmountForLabel(text, "CGST");
            inv.SgstAmount = ParseHelpers.AmountForLabel(text, "SGST");
            inv.IgstAmount = ParseHelpers.AmountForLabel(text, "IGST");
            inv.TaxableValue = ParseHelpers.AmountForLabel(text, "Taxable Value", "Taxable Amount", "Sub Total", "Subtotal");
            // The largest amount among these labels is taken, so a smaller "Total" on an
            // item-table line does not hide the grand total.
            inv.GrandTotal = ParseHelpers.MaxAmountForLabel(text,
                "Grand Total", "Total Invoice Value", "Amount Chargeable", "Amount Payable",
                "Invoice Total", "Bill Amount", "Net Amount", "Total Amount", "Total Rs", "Total");

            // Lines and charges read the joined text, so a wrapped amount is parsed whole.
            ExtractLines(text, inv);
            ExtractCharges(text, inv);
            return inv;
        }

        /// <summary>
        /// Rejoins numbers (IRN, Ack No.) that a scanner/OCR printed as wrapped
        /// fragments on separate lines: a line of only 1–3 digits that follows a
        /// line ending in a digit, dot or comma is appended to that line
        /// ("… 98 3a7 73a\n698" → "… 98 3a7 73a698").
        /// </summary>
        private static string PreJoinWrappedNumbers(string text)
        {
            // Stripping CR first means CRLF and LF text split into the same lines.
            var lines = text.Replace("\r", "").Split('\n');
            var joined = new System.Text.StringBuilder();
            for (int i = 0; i < lines.Length; i++)
            {
                var sofar = lines[i];
                // The loop keeps appending while the next line is a short digit group, so a number
                // wrapped over several lines ends up joined back together. The previous line must
                // end in a digit, dot or comma, so a lone serial number under a text line stays
                // separate.
                while (i + 1 < lines.Length
                    && Regex.IsMatch(lines[i + 1].Trim(), @"^\d{1,3}$")
                    && Regex.IsMatch(sofar.TrimEnd(), @"[\d.,]$"))
                {
                    sofar = sofar.TrimEnd() + lines[i + 1].Trim();
                    // Skips the lines that were consumed, so they are not emitted a second time.
                    i++;
                }

                // AppendLine uses the platform newline. Later code splits only on '\n' and is
                // unaffected, because a CR left at the end of a line is removed by Trim.
                joined.AppendLine(sofar);
            }

            return joined.ToString();
        }

        private static string InvoiceNoFrom(string text)
        {
            var no = ParseHelpers.ValueAfterLabel(text,
                "Invoice No", "Invoice Number", "Bill No", "Inv No", "Invoice #", "Bill Number", "Voucher No");
            if (!string.IsNullOrWhiteSpace(no))
            {
                return no;
            }

            // A line that starts with "No:" / "No." followed by a digit-bearing token.
            foreach (var l in text.Split('\n'))
            {
                var m = System.Text.RegularExpressions.Regex.Match(l.Trim(),
                    @"^No\s*[:.\-]+\s*(\S+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // The captured token must contain a digit, so lines like "No. of Packages" do not
                // give a text value.
                if (m.Success && m.Groups[1].Value.Any(char.IsDigit))
                {
                    return m.Groups[1].Value.Trim();
                }
            }

            // "Invoice No." in a block-label column above the values ("Invoice
            // No. | Dated | Delivery Note / 67 | 01.11.2014 |" — sample 38273):
            // the first digit-bearing token after the label line.
            var lines = text.Split('\n');
            for (var i = 0; i < lines.Length - 1; i++)
            {
                if (System.Text.RegularExpressions.Regex.IsMatch(lines[i], @"invoice\s*no|(?<!way\s*)bill\s*no|inv\s*no", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    // Only the first token of the next line is taken. Tokens of 30 or more
                    // characters are rejected because they are likely IRN fragments, not invoice
                    // numbers.
                    var t = lines[i + 1].Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                    if (t != null && t.Length is > 0 and < 30 && t.Any(char.IsDigit))
                        return t;
                }
            }
            return null;
        }

        private static DateOnly? FindInvoiceDate(string text)
        {
            // Prefer a date on a line that carries the "date" label ("Dated").
            foreach (var line in text.Split('\n'))
            {
                // The match is a case-insensitive substring, so "Dated", "Date:" and "Ack Date"
                // all qualify. The first of these lines that has a parsable date wins.
                if (!line.Contains("date", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var d = ParseHelpers.FindDate(line);
                if (d is { } dated)
                {
                    return dated;
                }
            }

            // If no labelled line has a date, the search falls back to the first date anywhere in
            // the text.
            return ParseHelpers.FindDate(text);
        }

        // Heuristic: the supplier is the first substantial text line that is not
        // an invoice heading, an address fragment, or a header stamp.
        private static readonly string[] SupplierSkip =
        {
            "tax invoice", "invoice", "gstin", "original", "duplicate", "triplicate",
            "irn", "ack no", "ack date", "e-invoice", "e invoice", "delivery note",
            "dispatch", "buyer", "consignee", "bill of supply", "invoice no",
            "state name", "place of supply",
        };

        private static string GuessSupplier(string text)
        {
            foreach (var l in text.Split('\n'))
            {
                var t = l.Trim();
                if (t.Length < 4 || !t.Any(char.IsLetter))
                {
                    continue;
                }

                var low = t.ToLowerInvariant();
                // The check uses Contains on its own, because StartsWith is a subset of it. So
                // "invoice" anywhere in a line rejects it, and so do short entries like "irn"
                // inside a longer word.
                if (SupplierSkip.Any(s => low.StartsWith(s) || low.Contains(s)))
                {
                    continue;
                }

                // A firm name is words, not a long run without spaces.
                if (!t.Contains(' ') && !(t.Length <= 18))
                {
                    continue;
                }

                // Lines that are mostly digits, such as phone numbers or GSTINs, are rejected.
                if (t.Count(char.IsDigit) > t.Count(char.IsLetter))
                {
                    continue;
                }

                return t;
            }

            return null;
        }

        // ---------------- line items ----------------

        [GeneratedRegex(@"\b(?!(?:18|19|20)\d{2}\b)\d{4,8}\b")]
        private static partial Regex HsnRx();

        private static readonly string[] HeaderDescWords = { "description", "discription", "particular", "goods", "item", "product" };
        private static readonly string[] HeaderColWords = { "hsn", "sac", "qty", "quantity", "rate", "amount" };
        private static readonly string[] TableEndWords =
        {
            "total", "goods amount", "goods total", "goods value", "sub total", "subtotal", "taxable",
            "amount chargeable", "cgst", "sgst", "igst", "gst ", "round",
            "less", "add ", "expenses", "dami", "commission", "labour", "mandi",
            "market fee", "hrdf", "bardana", "freight", "declaration", "authorised", "authorized",
            "e. & o", "e.& o", "e & o", "terms", "bank", "for ", "receiver", "signature", "average",
        };

        private static readonly string[] NonItemDesc =
        {
            "goods amount", "goods total", "total", "expenses", "commission", "net amount",
            "invoice total", "sub total", "subtotal", "taxable", "average", "rupees", "grand", "nug", "round",
        };

        private static readonly string[] ChargeVocab =
        {
            "dami", "dalali", "commission", "labour", "palledari", "freight", "cartage", "market fee", "hrdf",
            "bardana", "postage", "bonus", "auction", "weighing", "hamali", "brokerage", "katai", "tulai",
            "unloading", "loading", "packing", "coolie", "insurance", "other",
        };

        private static readonly string[] ChargeSkip =
        {
            "total", "goods", "net", "invoice", "taxable", "gst", "cgst", "sgst", "igst", "round",
            "rupees", "average", "grand", "nug", "hsn", "description", "discription", "gstin",
            "state", "vehicle", "date", "due", "buyer", "order", "terms", "bank", "authorised",
            "authorized", "signatory", "sub total", "recipient", "ph no", "place", "delivery", "with exp",
            "without exp",
        };

        private static void ExtractLines(string text, ParsedInvoice inv)
        {
            var rowLines = text.Split('\n');
            var headerIdx = -1;
            for (var i = 0; i < rowLines.Length; i++)
            {
                var low = rowLines[i].ToLowerInvariant();
                // The header line must name both a description column and a figure column. Only
                // the first such line starts the item table.
                if (HeaderDescWords.Any(low.Contains) && HeaderColWords.Any(low.Contains))
                {
                    headerIdx = i;
                    break;
                }
            }

            if (headerIdx < 0)
            {
                return; // no tabular item area found
            }

            var endIdx = rowLines.Length;
            for (var i = headerIdx + 1; i < rowLines.Length; i++)
            {
                var low = rowLines[i].TrimStart().ToLowerInvariant();
                // The table ends at the first line that starts with a totals, tax or charges word.
                // The trailing spaces in "gst ", "add " and "for " stop matches on words like
                // "gstin", "address" or "format". If no end word appears, every line to the end of
                // the text is parsed as a possible row.
                if (TableEndWords.Any(low.StartsWith))
                {
                    endIdx = i;
                    break;
                }
            }

            // A header naming HSN after the description puts each row's code after it too.
            var hsnAfter = Regex.IsMatch(rowLines[headerIdx], @"(?i)(description|discription|particular|goods|item|product).*\b(hsn|sac)\b");
            for (var i = headerIdx + 1; i < endIdx; i++)
            {
                var item = ParseItemRow(rowLines[i].Trim(), hsnAfter);
                if (item != null)
                {
                    inv.Lines.Add(item);
                }
            }
        }

        private static ParsedInvoiceLine ParseItemRow(string line, bool hsnAfter)
        {
            if (line.Length < 4 || line.Count(char.IsLetter) < 3)
            {
                return null;
            }

            // Columns are split on any whitespace, so a multi-word description is rebuilt from the
            // longest run of tokens that contain a letter. Digit-only tokens such as quantities
            // and HSN codes break the run.
            var tokens = Regex.Split(line, @"\s+").Where(t => t.Length > 0).ToArray();
            if (tokens.Length < 2)
            {
                return null;
            }

            // longest run of word tokens = the item description
            int bestStart = -1, bestLen = 0, runStart = 0, run = 0;
            for (var i = 0; i < tokens.Length; i++)
            {
                if (tokens[i].Any(char.IsLetter))
                {
                    if (run == 0) runStart = i;
                    run++;
                    if (run > bestLen) { bestLen = run; bestStart = runStart; }
                }
                else
                {
                    run = 0;
                }
            }

            if (bestLen == 0)
            {
                return null;
            }

            var desc = string.Join(" ", tokens[bestStart..(bestStart + bestLen)]).Trim(' ', '|', '-', '.', ')', ':');
            if (desc.Count(char.IsLetter) < 3)
            {
                return null;
            }

            var dl = desc.ToLowerInvariant();
            // Any row whose description has a word starting with a totals word is dropped; a word
            // start, so "Ground Nut" is not taken for "Round off".
            if (NonItemDesc.Any(w => Regex.IsMatch(dl, @"\b" + Regex.Escape(w))))
            {
                return null;
            }

            string hsn = null;
            // The HSN regex excludes 4-digit numbers from 1800 to 2099, so a year is not taken as
            // an HSN code. The first match before the description wins.
            for (var i = 0; i < bestStart; i++)
            {
                if (HsnRx().IsMatch(tokens[i]))
                {
                    hsn = HsnRx().Match(tokens[i]).Value;
                    break;
                }
            }
            // Under such a header the code right after the description is the HSN, not a figure.
            if (hsn == null && hsnAfter && bestStart + bestLen < tokens.Length && HsnRx().IsMatch(tokens[bestStart + bestLen]))
                hsn = HsnRx().Match(tokens[bestStart + bestLen++]).Value;

            // Only tokens after the description count as figures. Anything before it is searched
            // for an HSN code instead, so a serial number or HSN code is never read as a quantity.
            var nums = tokens[(bestStart + bestLen)..].Select(ParseHelpers.ParseAmount).Where(x => x.HasValue).Select(x => x.Value).ToList();
            // A row needs either an HSN code or at least three trailing figures. Without this,
            // stray text lines inside the table would become items.
            if (hsn == null && nums.Count < 3)
            {
                return null;
            }

            var item = new ParsedInvoiceLine { Description = desc, Hsn = hsn };
            // Quantity, rate and amount are taken from the right-hand end. For "Wheat 12 50
            // 2450.00 122500.00", nums is [12, 50, 2450, 122500], so Qty=50, Rate=2450,
            // Amount=122500 and the 12 becomes Bags.
            if (nums.Count >= 3)
            {
                item.Qty = nums[^3];
                item.Rate = nums[^2];
                item.Amount = nums[^1];
            }
            else if (nums.Count == 2)
            {
                // With two figures the first is treated as the rate, so no quantity is set.
                item.Rate = nums[0];
                item.Amount = nums[^1];
            }
            else if (nums.Count == 1)
            {
                item.Amount = nums[0];
            }

            // extra numeric columns before the quantity are commonly
            // Bags / Pack / Extra-packing — surface them as hints
            if (nums.Count >= 6)
            {
                item.Bags = nums[^6];
                item.Pack = nums[^5];
                item.Extra = nums[^4];
            }
            else if (nums.Count == 5)
            {
                item.Bags = nums[^5];
                item.Pack = nums[^4];
            }
            else if (nums.Count == 4)
            {
                item.Bags = nums[^4];
            }

            return item;
        }

        // ---------------- extra charges / commission ----------------

        private static void ExtractCharges(string text, ParsedInvoice inv)
        {
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                var low = line.ToLowerInvariant();
                // Skip words are checked before the charge words, so a line starting with "total"
                // or "gst" is never booked as a charge.
                if (ChargeSkip.Any(low.StartsWith))
                {
                    continue;
                }

                if (!ChargeVocab.Any(low.StartsWith))
                {
                    continue;
                }

                var nums = ParseHelpers.AmountsOnLine(line);
                if (nums.Count == 0)
                {
                    continue;
                }

                // The label is the leading run of letters, spaces and the characters "/&.". Digits
                // and anything after them are dropped.
                var label = Regex.Match(line, @"^[A-Za-z][A-Za-z /&.]*").Value.Trim(' ', '/', '&', '.');
                if (label.Length < 3)
                {
                    continue;
                }

                // The last amount on the line is taken, because a rate or percentage usually comes
                // before the charged amount. Zero and negative amounts are skipped.
                var amt = nums[^1];
                if (amt <= 0)
                {
                    continue;
                }

                // Only the first commission line fills Commission. Any later one is added as an
                // ordinary charge.
                if (low.StartsWith("commission") && inv.Commission == null)
                {
                    inv.Commission = amt;
                }
                else
                {
                    inv.Charges.Add(new ParsedCharge { Label = label, Amount = amt });
                }
            }
        }
    }
}
