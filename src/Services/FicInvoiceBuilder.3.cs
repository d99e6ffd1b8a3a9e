using MelveVo.Plugin.Misc.FattureInCloud.Api;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

/// <summary>
/// Traduce un ordine nopCommerce in un documento Fatture in Cloud.
/// </summary>
public partial class FicInvoiceBuilder
{
    public virtual async Task<FicInvoiceDraft> BuildAsync(Order order, FattureInCloudSettings settings,
        Store store, IList<FicVatType> vatTypes)
    {
        var draft = new FicInvoiceDraft
        {
            Language = await GetDocumentLanguageAsync(order, settings),
            VatRates = (vatTypes ?? []).Where(vatType => vatType.Id.HasValue)
                .GroupBy(vatType => vatType.Id!.Value)
                .ToDictionary(group => group.Key, group => group.First().Value ?? 0)
        };

        //la valuta di gestione deve essere EUR
        var primaryCurrencyCode = await GetPrimaryCurrencyCodeAsync();
        if (!string.Equals(primaryCurrencyCode, FicCurrencyCodes.Euro, StringComparison.InvariantCultureIgnoreCase))
        {
            draft.Error = "Valuta di gestione " + primaryCurrencyCode + " non ammessa: FattureInCloud accetta " +
                "solo EUR sull'applicativo in valuta estera (CurrencyExchangeError).";
            draft.Retryable = false;
            return draft;
        }

        var (decision, taxError) = await DecideTaxAsync(order, settings, vatTypes);
        if (!string.IsNullOrEmpty(taxError))
        {
            draft.Error = taxError;
            draft.FailedStep = FicLogType.Tax;
            return draft;
        }

        draft.UseGross = decision.UseGross;
        draft.RoundingVatType = decision.ForcedVatType ?? decision.ZeroVatType;
        var lines = await BuildLinesAsync(order, settings, decision, vatTypes, draft);
        if (!string.IsNullOrEmpty(draft.Error))
            return draft;

        var (client, clientData) = await PrepareClientAsync(order, settings, draft.Warnings);
        if (client == null)
        {
            draft.Error = "Nessun cliente resolvibile: impostare il customer (sync attiva in produzione) o l'anagrafica d'ordine.";
            draft.Retryable = false;
            return draft;
        }

        draft.Client = client;
        draft.ClientData = clientData;
        draft.ExpectedTotal = Round2(order.OrderTotal);
        draft.DocumentDate = GetDocumentDate(order, settings);
        draft.VatSummary = GetVatSummary(lines);

        var language = draft.Language;
        var items = new List<FicDocumentItem>();
        var residuals = new Dictionary<int, (FicVatType VatType, decimal Amount)>();
        foreach (var line in lines)
        {
            var (item, gross) = ToItem(line, decision.UseGross);
            items.Add(item);
            if (line.Candidate != null)
            {
                line.Candidate.Line = item;
                draft.ProductCandidates.Add(line.Candidate);
            }

            //residuo dell'arrotondamento per aliquota, da liquidare in una riga di adeguamento
            if (gross != 0 && line.Vat?.Id is { } vatId)
                residuals[vatId] = residuals.TryGetValue(vatId, out var existing)
                    ? (existing.VatType, existing.Amount + gross)
                    : (line.Vat!, gross);
        }

        foreach (var (vatType, amount) in residuals.Values.Where(residual => residual.Amount != 0))
            items.Add(ToAmountItem(FicDocumentTexts.Get(language, "Adjustment") + " " +
                DescribeVatType(vatType).Split(' ')[0] + ", to truncation",
                amount, vatType.Id, decision.UseGross));

        //riga di adeguamento documento: ciò che il sorgente aggiunge oltre gli importi per aliquota
        var difference = draft.ExpectedTotal - SimulateTotal(items, decision.UseGross, draft.VatRates);
        if (Math.Abs(difference) > 1.00m)
        {
            //oltre 1 euro è incoerenza di sorgente, non arrotondamento
            draft.Error = GetDifferenceError(draft.ExpectedTotal, difference);
            draft.FailedStep = FicLogType.Tax;
            draft.Retryable = false;
            return draft;
        }

        if (difference != 0)
        {
            if (draft.RoundingVatType == null)
            {
                draft.Error = "Differenza di arrotondamento documento non assorbibile: nessuna aliquota zero/esente coerente è quotata su questo account Fatture in Cloud.";
                draft.FailedStep = FicLogType.Tax;
                return draft;
            }

            if (Math.Abs(difference) > 0.05m)
                draft.Warnings.Add($"Totale documento {draft.ExpectedTotal:0.00} EUR: differenza di {difference:0.00} EUR assorbita in riga di adeguamento" +
                    " (oltre la soglia FIC implicita di 5 centesimi del documento).");

            items.Add(ToAmountItem(Math.Abs(difference) > 0.05m
                    ? FicDocumentTexts.Get(language, "Difference due to currency conversion")
                    : FicDocumentTexts.Get(language, "Adjustment"),
                difference, draft.RoundingVatType.Id, decision.UseGross));
        }

        if (items.Count > 300)
        {
            draft.Error = $"Il documento ha {items.Count} righe, oltre il limite di {300}: generare una nota di dettaglio esterna o ridurre l'ordine.";
            draft.Retryable = false;
            return draft;
        }

        //note di credito non supportate
        if (draft.ExpectedTotal < 0)
        {
            draft.Error = "Documento negativo (nota di credito) non ancora supportato in questa versione del plugin.";
            draft.Retryable = false;
            return draft;
        }

        //bollo se il totale delle righe con natura soggetta a bollo supera 77,47 euro
        decimal? stampDuty = null;
        if (settings.ApplyStampDuty && settings.StampDutyAmount > 0)
        {
            var natures = vatTypes.Where(vatType => vatType.Id != null && !string.IsNullOrWhiteSpace(vatType.EiType) &&
                FattureInCloudDefaults.StampDutyNatures.Any(nature => vatType.EiType!.Trim()
                    .StartsWith(nature, StringComparison.InvariantCultureIgnoreCase)))
                .Select(vatType => vatType.Id!.Value).ToHashSet();
            var exemptGross = items.Where(item => item.Vat?.Id is { } vatId && natures.Contains(vatId))
                .Sum(item => GetItemGross(item, decision.UseGross, draft.VatRates));
            if (exemptGross > 77.47m)
                stampDuty = Round2(settings.StampDutyAmount);
        }

        //pagamento: mappa il codice metodo del plugin di pagamento su un metodo FIC dell'account;
        //il conto riceve il saldo solo quando il documento risulta effettivamente incassato
        var mapping = FicPaymentMapping.Find(settings.PaymentMethodMappings, order.PaymentMethodSystemName);
        var paymentMethodId = mapping?.PaymentMethodId > 0 ? mapping.PaymentMethodId : settings.DefaultPaymentMethodId;
        var paymentAccountId = mapping?.PaymentAccountId > 0 ? mapping.PaymentAccountId : settings.DefaultPaymentAccountId;
        //codice pagamento e-fattura: dalla mappatura, poi dalle impostazioni, altrimenti MP18
        var eInvoiceCode = !string.IsNullOrWhiteSpace(mapping?.EInvoiceCode) ? mapping.EInvoiceCode
            : string.IsNullOrWhiteSpace(settings.EInvoicePaymentCode) ? "MP18"
            : settings.EInvoicePaymentCode.Trim().ToUpperInvariant();
        var payment = new FicDocumentPayment
        {
            Amount = draft.ExpectedTotal + (stampDuty ?? 0),
            DueDate = FicHttpClient.FormatDate(draft.DocumentDate),
            Status = "not_paid"
        };
        if (IsPaid(order))
        {
            //il conto riceve il saldo solo quando il documento risulta effettivamente incassato
            if (paymentAccountId > 0)
            {
                var paidDate = FicHttpClient.ToItalianDate(order.PaidDateUtc ?? DateTime.UtcNow);
                if (paidDate > FicHttpClient.GetItalianToday())
                    paidDate = FicHttpClient.GetItalianToday();
                payment.Status = "paid";
                payment.PaidDate = FicHttpClient.FormatDate(paidDate);
                payment.PaymentAccount = new FicPaymentAccount { Id = paymentAccountId };
            }
            else
            {
                draft.Warnings.Add("Conto di pagamento FIC non mappato: esportato come emesso non saldato.");
            }
        }
        else
        {
            //non pagato: scadenza secondo i termini di pagamento dalla data documento
            payment.DueDate = FicHttpClient.FormatDate(
                draft.DocumentDate.AddDays(Math.Max(0, settings.PaymentTermDays)));
        }

        //note: template delle impostazioni e nota della decisione fiscale
        var notes = new[] { await FormatTemplateAsync(settings.DocumentNotes, order, store, language), decision.DocumentNote }
            .Where(text => !string.IsNullOrWhiteSpace(text)).ToList();
        var isInvoice = settings.DocumentType == DocumentType.Invoice;
        draft.IsEInvoice = isInvoice && settings.CreateAsEInvoice;
        draft.Document = new FicIssuedDocument
        {
            Type = isInvoice ? "invoice" : "receipt",
            Entity = client,
            Date = FicHttpClient.FormatDate(draft.DocumentDate),
            Numeration = string.IsNullOrWhiteSpace(settings.Numeration) ? null : settings.Numeration.Trim(),
            Currency = new FicCurrency { Id = FicCurrencyCodes.Euro },
            Language = GetFicLanguage(language),
            Subject = GetOrderSubject(order),
            VisibleSubject = Cut(await FormatTemplateAsync(settings.VisibleSubject, order, store, language)
                ?? FicDocumentTexts.Format(language, "Order {0} - {1}", order.CustomOrderNumber,
                    FicDocumentTexts.FormatDate(language, FicHttpClient.ToItalianDate(order.CreatedOnUtc))), 500),
            Notes = notes.Any() ? Cut(string.Join("\n", notes.Select(text => text.Replace("<br />", "<br/>")
                .Replace("<br/>", "\n"))), 4000) : null,
            UseGrossPrices = decision.UseGross,
            EInvoice = draft.IsEInvoice,
            EiData = draft.IsEInvoice ? new FicEiData { VatKind = FattureInCloudDefaults.EiVatKind, PaymentMethod = eInvoiceCode } : null,
            PaymentMethod = paymentMethodId > 0 ? new FicPaymentMethod { Id = paymentMethodId } : null,
            Template = settings.TemplateId > 0 ? new FicTemplate { Id = settings.TemplateId } : null,
            StampDuty = stampDuty,
            ItemsList = items,
            PaymentsList = [payment]
        };
        return draft;
    }
}
