using System.Globalization;
using MelveVo.Plugin.Misc.FattureInCloud.Api;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services
{
    /// <summary>
    /// Costruisce i documenti FiC a partire da un oggetto Order di nopCommerce.
    /// </summary>
    public partial class FicInvoiceBuilder
    {
        #region Intestazione

        /// <summary>
        /// Risolve il template dell'oggetto della fattura. Placeholder: [order.number]
        /// (CustomOrderNumber, altrimenti ID interno), [order.id] (ID interno), [order.date],
        /// [order.paiddate] (vuoto se non pagato), [order.store], [order.shipping_method],
        /// [order.email], [order.customer], [order.transactionid], [order.newline],
        /// [order.payment_method]. Template vuoto → null.
        /// </summary>
        public virtual async Task<string> FormatTemplateAsync(string template, Order order, Store store, string language)
        {
            if (string.IsNullOrWhiteSpace(template))
                return null;

            var billingAddress = await f.GetAddressByIdAsync(order.BillingAddressId);
            var paidDate = order.PaidDateUtc.HasValue
                ? FicDocumentTexts.FormatDate(language, FicHttpClient.ToItalianDate(order.PaidDateUtc.Value))
                : IsPaid(order)
                    ? FicDocumentTexts.FormatDate(language, FicHttpClient.ToItalianDate(DateTime.UtcNow))
                    : string.Empty;

            var result = template
                .Replace("[order.number]", order.CustomOrderNumber ?? order.Id.ToString(), StringComparison.InvariantCultureIgnoreCase)
                .Replace("[order.id]", order.Id.ToString(), StringComparison.InvariantCultureIgnoreCase)
                .Replace("[order.date]", FicDocumentTexts.FormatDate(language, FicHttpClient.ToItalianDate(order.CreatedOnUtc)), StringComparison.InvariantCultureIgnoreCase)
                .Replace("[order.paiddate]", paidDate, StringComparison.InvariantCultureIgnoreCase)
                .Replace("[order.store]", store?.Name ?? string.Empty, StringComparison.InvariantCultureIgnoreCase)
                .Replace("[order.shipping_method]", order.ShippingMethod ?? string.Empty, StringComparison.InvariantCultureIgnoreCase)
                .Replace("[order.email]", billingAddress?.Email ?? string.Empty, StringComparison.InvariantCultureIgnoreCase)
                .Replace("[order.customer]", $"{billingAddress?.FirstName} {billingAddress?.LastName}".Trim(), StringComparison.InvariantCultureIgnoreCase)
                .Replace("[order.transactionid]", order.CaptureTransactionId ?? order.AuthorizationTransactionId ?? string.Empty, StringComparison.InvariantCultureIgnoreCase)
                .Replace("[order.newline]", "\r\n");

            if (result.Contains("[order.payment_method]", StringComparison.InvariantCultureIgnoreCase))
            {
                var paymentMethodName = await GetPaymentMethodNameAsync(order);
                result = result.Replace("[order.payment_method]", paymentMethodName, StringComparison.InvariantCultureIgnoreCase);
            }

            return string.IsNullOrWhiteSpace(result) ? null : result.Trim();
        }

        #endregion

        #region Righe documento

        /// <summary>
        /// Aliquota effettiva di una riga ricavata dagli importi, normalizzata sulle
        /// aliquote effettivamente presenti nell'ordine.
        /// </summary>
        protected static decimal GetLineRate(decimal amountExclTax, decimal amountInclTax, IList<decimal> orderRates)
        {
            var lineTax = amountInclTax - amountExclTax;
            if (Round2(lineTax) == 0 || amountExclTax == 0)
                return 0;

            var computed = lineTax / amountExclTax * 100;
            var candidates = orderRates.Where(rate => rate > 0).ToList();

            return Math.Round(candidates.Any()
                    ? candidates.OrderBy(candidate => Math.Abs(candidate - computed)).First()
                    : Math.Round(computed, 1, MidpointRounding.AwayFromZero),
                2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Determina il tipo di IVA di una riga: quello forzato se la decisione è esente,
        /// altrimenti quello dell'aliquota ricavata; in mancanza restituisce il motivo.
        /// </summary>
        protected static (FicVatType VatType, decimal Rate, string Reason) GetLineVat(
            decimal amountExclTax, decimal amountInclTax,
            IList<decimal> orderRates, TaxDecision decision, IList<FicVatType> vatTypes)
        {
            if (decision.IsUntaxed)
                return (decision.ForcedVatType, decision.ForcedVatType.Value ?? 0, null);

            var rate = GetLineRate(amountExclTax, amountInclTax, orderRates);
            if (rate == 0)
            {
                return decision.ZeroVatType != null
                    ? (decision.ZeroVatType, 0, null)
                    : (null, 0, "imposta 0 senza codice natura connesso");
            }

            var vatType = FindRateVatType(vatTypes, rate);
            return vatType != null
                ? (vatType, rate, null)
                : (null, rate, $"nessuna aliquota ATECO al {rate.ToString(CultureInfo.InvariantCulture)}%");
        }

        /// <summary>
        /// Aggiunge lo sconto dell'ordine come righe negative, ripartito sulle aliquote
        /// delle righe di merce in proporzione al loro lordo.
        /// </summary>
        protected static void AddSplitDiscount(List<LineDraft> lines, string name, string language,
            decimal discountExclTax, decimal discountInclTax, TaxDecision decision)
        {
            var scorporoEntries = lines
                .Where(line => line.IsGoods)
                .GroupBy(line => line.Vat?.Id ?? -1)
                .Select(group => (Vat: group.First().Vat, Rate: group.First().Rate,
                    Scorporo: group.Sum(line => line.AmountInclTax)))
                .Where(group => group.Scorporo > 0)
                .OrderByDescending(group => group.Scorporo)
                .ToList();

            var scorporoTotal = scorporoEntries.Sum(group => group.Scorporo);
            if (!scorporoEntries.Any() || scorporoTotal <= 0 || scorporoEntries.Count == 1)
            {
                var entry = scorporoEntries.FirstOrDefault();
                lines.Add(new LineDraft
                {
                    Name = name,
                    AmountExclTax = -discountExclTax,
                    AmountInclTax = -discountInclTax,
                    Rate = entry.Vat == null ? 0 : entry.Rate,
                    Vat = entry.Vat ?? decision.ForcedVatType ?? decision.ZeroVatType
                });
                return;
            }

            // Le quote sono arrotondate per prima allargando l'ultima alla differenza
            // (così scaricano sempre lo sconto per intero), poi gli imponibili si ricavano
            // per scorporo dal lordo.
            var remainingGross = discountInclTax;
            for (var i = 0; i < scorporoEntries.Count; i++)
            {
                var last = i == scorporoEntries.Count - 1;
                var ratio = scorporoEntries[i].Scorporo / scorporoTotal;
                var gross = last ? remainingGross : Round2(discountInclTax * ratio);
                var net = Round2(gross * 100 / (100 + scorporoEntries[i].Rate));
                remainingGross -= gross;

                lines.Add(new LineDraft
                {
                    Name = $"{name} {FicDocumentTexts.FormatRate(language, scorporoEntries[i].Rate)}%",
                    AmountExclTax = -net,
                    AmountInclTax = -gross,
                    Rate = scorporoEntries[i].Rate,
                    Vat = scorporoEntries[i].Vat
                });
            }
        }

        /// <summary>
        /// Converte una riga in un articolo FiC con prezzo unitario netto o lordo e
        /// restituisce lo scarto di arrotondamento rispetto all'importo della riga.
        /// </summary>
        protected static (FicDocumentItem Item, decimal Remainder) ToItem(LineDraft line, bool useGross)
        {
            var quantity = line.Quantity <= 0 ? 1 : line.Quantity;
            var amount = useGross ? line.AmountInclTax : line.AmountExclTax;
            var unitPrice = Round2(amount / quantity);
            var remainder = Round2(amount) - Round2(unitPrice * quantity);

            var item = new FicDocumentItem
            {
                Code = Cut(line.Code, 255),
                Name = CommonHelper.EnsureMaximumLength(string.IsNullOrWhiteSpace(line.Name) ? "Articolo" : line.Name.Trim(), 255),
                Description = Cut(line.Description, 2000),
                Qty = quantity,
                Measure = Cut(line.Measure, 50),
                NetPrice = useGross ? null : unitPrice,
                GrossPrice = useGross ? unitPrice : null,
                Vat = new FicVatType { Id = line.Vat?.Id }
            };

            return (item, remainder);
        }

        /// <summary>
        /// Articolo FiC di quantità 1 per un importo, netto o lordo.
        /// </summary>
        protected static FicDocumentItem ToAmountItem(string name, decimal amount, int? vatTypeId, bool useGross)
        {
            return new FicDocumentItem
            {
                Name = CommonHelper.EnsureMaximumLength(name, 255),
                Qty = 1,
                NetPrice = useGross ? null : Round2(amount),
                GrossPrice = useGross ? Round2(amount) : null,
                Vat = new FicVatType { Id = vatTypeId }
            };
        }

        /// <summary>
        /// Aliquota di un articolo: quella indicata sul tipo IVA, altrimenti quella
        /// associata al suo id, altrimenti 0.
        /// </summary>
        protected static decimal GetItemRate(FicDocumentItem item, IDictionary<int, decimal> vatRates)
        {
            if (item.Vat?.Value is decimal value)
                return value;

            if (item.Vat?.Id is int id && vatRates != null && vatRates.TryGetValue(id, out var rate))
                return rate;

            return 0;
        }

        /// <summary>
        /// Totale del documento calcolato come FiC: per aliquota, sommando i lordi
        /// oppure i netti più l'imposta arrotondata sul totale dell'aliquota.
        /// </summary>
        public static decimal SimulateTotal(IEnumerable<FicDocumentItem> items, bool useGross, IDictionary<int, decimal> vatRates)
        {
            var total = 0m;
            foreach (var group in items.GroupBy(item => GetItemRate(item, vatRates)))
            {
                if (useGross)
                {
                    total += group.Sum(item => Round2(item.GrossPrice.GetValueOrDefault() * item.Qty.GetValueOrDefault(1)));
                }
                else
                {
                    var net = group.Sum(item => Round2(item.NetPrice.GetValueOrDefault() * item.Qty.GetValueOrDefault(1)));
                    total += net + Round2(net * group.Key / 100);
                }
            }

            return total;
        }

        /// <summary>
        /// Lordo di un singolo articolo.
        /// </summary>
        protected static decimal GetItemGross(FicDocumentItem item, bool useGross, IDictionary<int, decimal> vatRates)
        {
            var quantity = item.Qty.GetValueOrDefault(1);
            if (!useGross)
                return Round2(Round2(item.NetPrice.GetValueOrDefault() * quantity) * (100 + GetItemRate(item, vatRates)) / 100);

            return Round2(item.GrossPrice.GetValueOrDefault() * quantity);
        }

        /// <summary>
        /// Riepilogo delle aliquote applicate alle righe positive del documento.
        /// </summary>
        protected static string GetVatSummary(IEnumerable<LineDraft> lines)
        {
            var summary = lines
                .Where(line => line.Vat != null && line.AmountInclTax > 0)
                .Select(line => line.Vat)
                .GroupBy(vat => vat.Id)
                .Select(group => group.First())
                .OrderByDescending(vat => vat.Value.GetValueOrDefault())
                .Select(vat => vat.Value.GetValueOrDefault() > 0
                    ? $"{vat.Value.GetValueOrDefault().ToString(CultureInfo.InvariantCulture)}%"
                    : string.IsNullOrWhiteSpace(vat.EiType) ? "esente" : vat.EiType.Trim())
                .Distinct()
                .ToList();

            return summary.Any() ? CommonHelper.EnsureMaximumLength(string.Join(" + ", summary), 200) : null;
        }

        #endregion
    }
}
