/*
 * Checks the plug-in's self-contained rules: total correction by FicInvoiceBuilder, reading of API
 * error bodies and timestamps, the payment-mapping text format, and precedence among tax mappings.
 * Most cases call static members or a resolved builder directly. Only the tax-mapping test writes
 * to the shared database, inserting its rows and deleting them in a finally block.
 */
using MelveVo.Plugin.Misc.FattureInCloud.Api;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using MelveVo.Plugin.Misc.FattureInCloud.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Tests;

/// <summary>The rules the exports rest on, each with its branches.</summary>
[Collection(nameof(Shop))]
public class RulesTests(Shop shop)
{
    [Fact]
    public void ApplyTotals_CorrectsSmallDifferencesLeavesTheStampDutyOutAndRefusesLargeOnes()
    {
        (bool Error, decimal Applied, int Corrections, int Warnings) apply(decimal expected, decimal gross, decimal? stampDuty = null, bool roundingVatType = true)
        {
            // apply builds an empty draft with the expected total and runs ApplyTotals against the
            // given API totals. It reports whether an error came back, the amount applied, how
            // many lines were added and how many warnings were raised. A scope is created because
            // the builder is resolved from the host's container.
            using var scope = shop.Host.Services.CreateScope();
            var draft = new FicInvoiceDraft
            {
                ExpectedTotal = expected,
                Language = "it",
                Document = new FicIssuedDocument { ItemsList = [] },
                RoundingVatType = roundingVatType ? new FicVatType { Id = 11 } : null
            };
            var (error, applied) = shop.Get<FicInvoiceBuilder>(scope).ApplyTotals(draft, new FicTotals { AmountGross = gross, StampDuty = stampDuty });
            return (error != null, applied, draft.Document.ItemsList.Count, draft.Warnings.Count);
        }

        // Equal totals change nothing, and 30.47 against 30.50 adds one 0.03 line. 30.50 against
        // 30.00 adds a -0.50 line with a warning, while 29.00 against 30.50 is refused. 102.00
        // with 2.00 stamp duty matches 100.00 once the duty is left out, and without a rounding
        // VAT type even a 0.03 gap is refused.
        Assert.Equal((false, 0m, 0, 0), apply(30.50m, 30.50m));
        Assert.Equal((false, 0.03m, 1, 0), apply(30.50m, 30.47m));
        Assert.Equal((false, -0.50m, 1, 1), apply(30.00m, 30.50m));
        Assert.Equal((true, 0m, 0, 0), apply(30.50m, 29.00m));
        Assert.Equal((false, 0m, 0, 0), apply(100.00m, 102.00m, 2.00m));
        Assert.Equal((true, 0m, 0, 0), apply(30.50m, 30.47m, roundingVatType: false));
    }

    [Fact]
    public void ErrorBodies_AreReadInEachShapeTheApiAnswers()
    {
        // ParseError returns the message, error code and validation fields. It reads the OAuth
        // error pair and the nested error object with per-field lists. It joins a bare field array
        // with " | ", uses a top-level message, passes a non-JSON body through, and gives just the
        // prefix for status 0 with an empty body.
        Assert.Equal(("FIC HTTP 400: invalid_grant - The refresh token has expired", "invalid_grant", null),
            FicHttpClient.ParseError(400, """{"error":"invalid_grant","error_description":"The refresh token has expired"}"""));
        Assert.Equal(("FIC HTTP 422: Invalid data. Campi: entity.vat_number: required; too short.", "validation", "entity.vat_number: required; too short"),
            FicHttpClient.ParseError(422, """{"error":{"message":"Invalid data.","error_code":"validation","fields_errors":{"entity.vat_number":["required","too short"]}}}"""));
        Assert.Equal("date | items_list", FicHttpClient.ParseError(422, """{"error":{"fields_errors":["date","items_list"]}}""").ValidationFields);
        Assert.Equal(("FIC HTTP 503: Maintenance", null, null), FicHttpClient.ParseError(503, """{"message":"Maintenance"}"""));
        Assert.Equal(("FIC HTTP 502: <html>Bad gateway</html>", null, null), FicHttpClient.ParseError(502, "<html>Bad gateway</html>"));
        Assert.Equal(("FIC", null, null), FicHttpClient.ParseError(0, ""));
    }

    [Fact]
    public void Timestamps_AreReadInTheirOwnOffsetOrElseInItalianTime()
    {
        // A timestamp without an offset is read as Italian time, here +02:00 in July, so both
        // forms give 08:00.
        Assert.Equal(new DateTime(2026, 7, 1, 8, 0, 0), FicHttpClient.ParseDateTime("2026-07-01T10:00:00+02:00"));
        Assert.Equal(new DateTime(2026, 7, 1, 8, 0, 0), FicHttpClient.ParseDateTime("2026-07-01 10:00:00"));
    }

    [Fact]
    public void PaymentMappings_KeepTheWellFormedLinesAndReportTheOthers()
    {
        // The input mixes a full line with a lowercase code, a comment, a blank CRLF line, a
        // spaced line with only the method id, a missing name, a non-numeric id and a malformed
        // code. Valid lines are kept with the code upper-cased and absent fields as 0 or empty.
        // Comments and blank lines are dropped silently, and the other three are reported.
        var (mappings, invalidLines) = FicPaymentMapping.Parse(
            "Payments.CheckMoneyOrder=2;1;mp05\n# comment\n\r\nPayments.Manual = 3\n=1;2;MP05\nPayments.BankTransfer=x;1\nPayments.Other=1;1;MP5X");

        Assert.Equal([("Payments.CheckMoneyOrder", 2, 1, "MP05"), ("Payments.Manual", 3, 0, "")],
            mappings.Values.Select(mapping => (mapping.SystemName, mapping.PaymentMethodId, mapping.PaymentAccountId, mapping.EInvoiceCode)));
        Assert.Equal(["=1;2;MP05", "Payments.BankTransfer=x;1", "Payments.Other=1;1;MP5X"], invalidLines);
        // Find matches the system name case-insensitively after trimming it, straight on the raw
        // mapping text.
        Assert.Equal(2, FicPaymentMapping.Find("payments.checkmoneyorder=2;1", " Payments.CheckMoneyOrder ").PaymentMethodId);
    }

    [Fact]
    public async Task TaxMappings_TheMostSpecificOneApplies()
    {
        // Country and customer type together beat country alone and store with customer type, and
        // store with type beats the catch-all. Between two equal mappings the lower DisplayOrder
        // wins, and a mapping drops out when its store, country or type differs.
        var mappings = new[]
        {
            new FicTaxMapping { DocumentNote = "everyone" },
            new FicTaxMapping { CountryId = 2, DocumentNote = "germany" },
            new FicTaxMapping { StoreId = 1, CustomerTypeId = (int)CustomerType.Business, DocumentNote = "store 1 business" },
            new FicTaxMapping { CountryId = 2, CustomerTypeId = (int)CustomerType.Business, DisplayOrder = 5, DocumentNote = "germany business, later" },
            new FicTaxMapping { CountryId = 2, CustomerTypeId = (int)CustomerType.Business, DisplayOrder = 1, DocumentNote = "germany business" }
        };
        foreach (var mapping in mappings)
            await shop.With<IFicTaxMappingService>(service => service.InsertAsync(mapping));
        try
        {
            Task<string> resolve(int storeId, int countryId, bool isBusiness) =>
                shop.With<IFicTaxMappingService, string>(async service => (await service.ResolveAsync(storeId, countryId, isBusiness))?.DocumentNote);

            Assert.Equal("germany business", await resolve(1, 2, true));
            Assert.Equal("germany", await resolve(1, 2, false));
            Assert.Equal("store 1 business", await resolve(1, 3, true));
            Assert.Equal("everyone", await resolve(2, 3, true));
        }
        finally
        {
            // Removing them keeps the shared database free of mappings, which the export tests'
            // Single() and Empty checks count on.
            foreach (var mapping in mappings)
                await shop.With<IFicTaxMappingService>(service => service.DeleteAsync(mapping));
        }
    }
}
