/*
 * Turns text keys into Italian or English labels for generated documents, and formats strings,
 * dates and rates in the matching culture. Get resolves an alias to a canonical key, looks it up
 * in Texts, and picks a language with IsItalian. Format, FormatDate and FormatRate use GetCulture,
 * so text and number or date styling follow the same language choice. A null or blank language
 * counts as Italian throughout.
 */
using System.Globalization;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.FattureInCloud;

public static class FicDocumentTexts
{
    public const string Shipping = nameof(Shipping);
    public const string PaymentFee = nameof(PaymentFee);
    public const string CheckoutAttributes = nameof(CheckoutAttributes);
    public const string Discount = nameof(Discount);
    public const string OrderDiscount = nameof(OrderDiscount);
    public const string GiftCard = nameof(GiftCard);
    public const string RewardPoints = nameof(RewardPoints);
    public const string Rounding = nameof(Rounding);
    public const string Adjustment = nameof(Adjustment);
    public const string Sku = nameof(Sku);
    public const string Order = nameof(Order);
    public const string OrderOf = nameof(OrderOf);
    public const string CreditNote = nameof(CreditNote);
    public const string CreditNoteSubject = nameof(CreditNoteSubject);
    public const string CancellationSubject = nameof(CancellationSubject);
    public const string Refund = nameof(Refund);
    public const string InvoiceNote = nameof(InvoiceNote);
    public const string DefaultUnit = nameof(DefaultUnit);

    /// <summary>
    /// Case-insensitive lookup. Some keys are the English phrase itself, and some values hold
    /// {0}/{1} placeholders meant for Format rather than plain Get.
    /// </summary>
    private static readonly Dictionary<string, (string Italian, string English)> Texts = new(StringComparer.InvariantCultureIgnoreCase)
    {
        [Shipping] = ("Spedizione", "Shipping"),
        [PaymentFee] = ("Contributo pagamento", "Payment fee"),
        [CheckoutAttributes] = ("Attributi checkout", "Checkout attributes"),
        [Discount] = ("Sconto", "Discount"),
        [OrderDiscount] = ("Sconto ordine", "Order discount"),
        [GiftCard] = ("Buono regalo", "Gift card"),
        [RewardPoints] = ("Punti premio", "Reward points"),
        [Rounding] = ("Arrotondamento", "Rounding"),
        [Adjustment] = ("Rettifica", "Adjustment"),
        [Sku] = ("Codice", "SKU"),
        [Order] = ("Ordine", "Order"),
        [OrderOf] = ("Ordine del", "Order of"),
        [CreditNote] = ("Nota di credito", "Credit note"),
        [CreditNoteSubject] = ("Nota di credito per il documento n. {0} dell'ordine {1}", "Credit note for document no. {0} of order {1}"),
        [CancellationSubject] = ("Storno del documento n. {0} dell'ordine {1}", "Cancellation of document no. {0} of order {1}"),
        [Refund] = ("Rimborso", "Refund"),
        [InvoiceNote] = ("Fattura elettronica interna.", "Internal electronic invoice."),
        ["Difference due to currency conversion"] = ("Differenza dovuta alla conversione di valuta", "Difference due to currency conversion"),
        ["Order {0} - {1}"] = ("Ordine {0} - {1}", "Order {0} - {1}"),
        [DefaultUnit] = ("n.", "unit")
    };

    /// <summary>
    /// Other names the invoice builder uses for the keys above.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.InvariantCultureIgnoreCase)
    {
        ["PieceUnit"] = DefaultUnit,
        ["ProductPlaceholderName"] = CheckoutAttributes,
        ["CatalogDiscount"] = Discount,
        ["ShippingPlaceholderName"] = Shipping,
        ["PaymentPlaceholderName"] = PaymentFee,
        ["CouponPlaceholderName"] = OrderDiscount,
        ["GiftCardPlaceholderName"] = GiftCard,
        ["RewardPointsPlaceholderName"] = RewardPoints
    };

    public static string Get(string language, string key)
    {
        // The alias is applied first, then the lookup. For example, "PieceUnit" maps to
        // DefaultUnit, giving "n." for "it-IT" and "unit" for "en". An unknown key such as "Foo"
        // is returned unchanged, so literal text still comes out readable.
        return Texts.TryGetValue(Aliases.GetValueOrDefault(key, key), out var text) ? IsItalian(language) ? text.Italian : text.English : key;
    }

    public static string Format(string language, string key, params object[] args)
    {
        // The template and the culture come from the same language. For example, ("en",
        // CreditNoteSubject, 12, 1001) gives "Credit note for document no. 12 of order 1001".
        // Passing fewer args than the template has placeholders makes string.Format throw
        // FormatException.
        return string.Format(GetCulture(language), Get(language, key), args);
    }

    public static string FormatDate(string language, DateTime date)
    {
        // Month names are spelled out in the chosen culture's language, so Italian and English
        // output differ in the month word.
        return date.ToString("d MMMM yyyy", GetCulture(language));
    }

    public static string FormatRate(string language, decimal rate)
    {
        // Keeps at most two decimals and drops trailing zeros. For example, 22 becomes "22%",
        // while 4.5 becomes "4,5%" in Italian and "4.5%" in English.
        return rate.ToString("0.##", GetCulture(language)) + "%";
    }

    public static bool IsItalian(string language)
    {
        // Any value starting with "it" in any case matches, such as "it", "IT" or "it-IT"; every
        // other value falls to English.
        return string.IsNullOrWhiteSpace(language)
            || language.StartsWith("it", StringComparison.InvariantCultureIgnoreCase);
    }

    public static CultureInfo GetCulture(string language)
    {
        // Falls back to the invariant culture when the runtime cannot supply the named culture and
        // GetCultureInfo throws, so formatting still produces output.
        try
        {
            return CultureInfo.GetCultureInfo(IsItalian(language) ? "it-IT" : "en-US");
        }
        catch
        {
            return CultureInfo.InvariantCulture;
        }
    }
}
