using MelveVo.Plugin.Misc.FattureInCloud;
using MelveVo.Plugin.Misc.FattureInCloud.Api;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Tax;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

/// <summary>
/// Costruzione delle note di credito FIC per i rimborsi nopCommerce.
/// </summary>
public partial class FicInvoiceBuilder
{
    /// <summary>
    /// Costruisce la nota di credito che annulla una fattura FIC esistente. Restituisce il
    /// documento e l'importo reso.
    /// </summary>
    public virtual (FicIssuedDocument CreditNote, decimal RefundedAmount) BuildCreditNote(
        Order order, FattureInCloudSettings settings, FicIssuedDocument invoice,
        FicRefundSync refund, int sequence, decimal? remainingAmount, IList<FicVatType> vatTypes)
    {
        var language = string.IsNullOrWhiteSpace(invoice.Language?.Code)
            ? FicDefaults.LanguageCode
            : invoice.Language.Code;

        var useGross = invoice.UseGrossPrices.GetValueOrDefault();

        // Aliquote Iva correnti, sostituite da quelle presenti nei righi della fattura.
        var vatRates = (vatTypes ?? [])
            .Where(vatType => vatType.Id.HasValue)
            .GroupBy(vatType => vatType.Id!.Value)
            .ToDictionary(group => group.Key, group => group.First().Value ?? decimal.Zero);

        foreach (var item in invoice.ItemsList ?? [])
            if (item.Vat?.Id is { } oldVatId && item.Vat.Value is { } oldRate)
                vatRates[oldVatId] = oldRate;

        // Storno pieno senza insoluto: i righi convertiti dalla fattura.
        var voidAll = refund.RefundType != FicRefundType.Partial && !remainingAmount.HasValue;

        var items = new List<FicDocumentItem>();
        decimal total;

        if (voidAll && invoice.ItemsList?.Any() == true)
        {
            foreach (var source in invoice.ItemsList)
            {
                items.Add(new FicDocumentItem
                {
                    ProductId = source.ProductId,
                    Code = source.Code,
                    Name = source.Name,
                    Description = source.Description,
                    Qty = source.Qty,
                    Measure = source.Measure,
                    NetPrice = useGross ? null : source.NetPrice,
                    GrossPrice = useGross ? source.GrossPrice : null,
                    Discount = source.Discount,
                    Vat = new FicVatType { Id = source.Vat?.Id }
                });
            }

            total = invoice.AmountGross ?? Round2(refund.Amount);
        }
        else
        {
            // Importo ripartito per aliquota Iva in proporzione ai righi della fattura.
            var groups = (invoice.ItemsList ?? [])
                .Where(item => item.Vat?.Id.HasValue == true)
                .GroupBy(item => item.Vat!.Id!.Value)
                .Select(group => (
                    VatTypeId: group.Key,
                    Rate: vatRates.TryGetValue(group.Key, out var rate) ? rate : decimal.Zero,
                    Gross: group.Sum(item => GetItemGross(item, useGross, vatRates))))
                .Where(group => group.Gross > decimal.Zero)
                .OrderByDescending(group => group.Gross)
                .ToList();

            var target = Round2(remainingAmount ?? refund.Amount);
            var zeroRateVat = vatTypes is null ? null : ResolveVatType(vatTypes, settings.ZeroRateVatTypeId,
                FicDefaults.ZeroRateVatKey);
            if (!groups.Any())
                groups.Add((zeroRateVat?.Id ?? 0, decimal.Zero, target));

            var totalGross = groups.Sum(group => group.Gross);
            var remaining = target;
            var itemText = FicDocumentTexts.Get(language, FicConstants.TextRefundItem);

            for (var index = 0; index < groups.Count; index++)
            {
                var amount = index == groups.Count - 1
                    ? remaining
                    : Round2(target * groups[index].Gross / totalGross);
                remaining -= amount;
                if (amount == decimal.Zero)
                    continue;

                var net = useGross ? amount : Round2(amount * 100.0m / (100.0m + groups[index].Rate));
                items.Add(ToAmountItem(
                    groups.Count > 1 ? itemText + FicDefaults.RatePrefix + FicDocumentTexts.FormatRate(language, groups[index].Rate) + FicDefaults.RateSuffix
                                       : itemText,
                    net, groups[index].VatTypeId, useGross));
            }

            var drift = target - SimulateTotal(items, useGross, vatRates);
            if (drift != decimal.Zero && !useGross)
            {
                // Scarto di arrotondamento da ripartire su una riga imponibile.
                foreach (var item in items.Where(item => item.NetPrice.HasValue && GetItemRate(item, vatRates) > decimal.Zero))
                {
                    var original = item.NetPrice!.Value;
                    foreach (var adjust in new[] { 0.01m, -0.01m })
                    {
                        item.NetPrice = original + adjust;
                        if (target - SimulateTotal(items, useGross, vatRates) == decimal.Zero)
                            break;
                        item.NetPrice = original;
                    }

                    drift = target - SimulateTotal(items, useGross, vatRates);
                    if (drift == decimal.Zero)
                        break;
                }
            }

            if (drift != decimal.Zero)
            {
                // Residuo non assorbito dai righi: riga di rettifica.
                var adjustVatId = groups.FirstOrDefault(group => group.Rate == decimal.Zero).VatTypeId;
                if (groups.All(group => group.Rate != decimal.Zero))
                    adjustVatId = zeroRateVat?.Id ?? groups.First().VatTypeId;

                items.Add(ToAmountItem(
                    FicDocumentTexts.Get(language, FicConstants.TextRoundingAdjustment),
                    drift, adjustVatId, useGross));
            }

            total = target;
        }

        var number = FormatNumber(invoice.Number, invoice.Numeration) ?? invoice.Id?.ToString();
        var reason = refund.RefundType == FicRefundType.Void
            ? FicConstants.TextVoidCreditNote
            : FicConstants.TextPartialCreditNote;

        var text = FicDocumentTexts.Format(language, reason, number, order.CustomOrderNumber);
        if (sequence > 1)
            text = text + $"{FicDefaults.SequenceSeparator}{sequence}";

        var paymentMapping = FicPaymentMapping.Find(settings.PaymentMethodMappings, order.PaymentMethodSystemName);
        var paymentAccountId = paymentMapping?.PaymentAccountId > 0
            ? paymentMapping.PaymentAccountId : settings.DefaultPaymentAccountId;
        var today = FicHttpClient.GetItalianToday();

        // Annullamento di un ordine non pagato: la nota di credito
        // resta senza incasso registrato.
        var paid = refund.RefundType != FicRefundType.Void
            || IsPaid(order) || order.PaymentStatus == PaymentStatus.Refunded;

        var payment = new FicDocumentPayment
        {
            Amount = total,
            DueDate = FicHttpClient.FormatDate(today),
            Status = FicConstants.StatusNotPaid
        };
        if (paid && paymentAccountId > 0)
        {
            payment.Status = FicConstants.StatusPaid;
            payment.PaidDate = FicHttpClient.FormatDate(today);
            payment.PaymentAccount = new FicPaymentAccount { Id = paymentAccountId };
        }

        var creditNote = new FicIssuedDocument
        {
            Type = FicConstants.TypeCreditNote,
            Entity = invoice.Entity is null ? null : new FicEntity
            {
                Id = invoice.Entity.Id,
                Type = invoice.Entity.Type,
                Name = invoice.Entity.Name,
                FirstName = invoice.Entity.FirstName,
                LastName = invoice.Entity.LastName,
                ContactPerson = invoice.Entity.ContactPerson,
                VatNumber = invoice.Entity.VatNumber,
                TaxCode = invoice.Entity.TaxCode,
                AddressStreet = invoice.Entity.AddressStreet,
                AddressExtra = invoice.Entity.AddressExtra,
                AddressPostalCode = invoice.Entity.AddressPostalCode,
                AddressCity = invoice.Entity.AddressCity,
                AddressProvince = invoice.Entity.AddressProvince,
                Country = invoice.Entity.Country,
                CountryIso = invoice.Entity.CountryIso,
                Email = invoice.Entity.Email,
                CertifiedEmail = invoice.Entity.CertifiedEmail,
                Phone = invoice.Entity.Phone,
                EInvoice = invoice.Entity.EInvoice,
                EiCode = invoice.Entity.EiCode
            },
            Date = FicHttpClient.FormatDate(today),
            Currency = new FicCurrency { Id = FicDefaults.CurrencyId },
            Language = GetFicLanguage(language),
            Subject = GetRefundSubject(order, refund, null),
            VisibleSubject = Cut(text, 500),
            UseGrossPrices = useGross,
            EInvoice = invoice.EInvoice == true,
            EiData = invoice.EInvoice != true ? null : new FicEiData
            {
                VatKind = invoice.EiData?.VatKind ?? FicDefaults.VatKind,
                PaymentMethod = invoice.EiData?.PaymentMethod ?? (string.IsNullOrWhiteSpace(settings.EInvoicePaymentCode)
                    ? FicDefaults.EInvoicePaymentMethod
                    : settings.EInvoicePaymentCode.Trim()),
                InvoiceNumber = number,
                InvoiceDate = invoice.Date
            },
            PaymentMethod = invoice.PaymentMethod?.Id is { } paymentMethodId
                ? new FicPaymentMethod { Id = paymentMethodId } : null,
            ItemsList = items,
            PaymentsList = [payment]
        };

        return (creditNote, total);
    }
}
