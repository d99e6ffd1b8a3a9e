using MelveVo.Plugin.Misc.FattureInCloud.Api;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

/// <summary>
/// Invoice / receipt document model construction and reconciliation of the
/// document totals returned by FattureInCloud.
/// </summary>
public partial class FicInvoiceBuilder
{
    /// <summary>
    /// Error message for a final difference exceeding 1.00.
    /// </summary>
    public static string GetDifferenceError(decimal orderTotal, decimal difference)
        => global::b.a("", 59746)
        + orderTotal.ToString(global::b.a("", 61292))
        + global::b.a("", 59913)
        + difference.ToString(global::b.a("", 61292))
        + global::b.a("", 57862)
        + new decimal(100, 0, 0, false, (byte)2).ToString(global::b.a("", 61292))
        + global::b.a("", 58723)
        + global::b.a("", 58588);

    /// <summary>
    /// Applies <see cref="FicTotals"/>: <c>difference = ExpectedTotal - AmountGross</c>;
    /// when removing the stamp duty brings the totals closer, the stamp duty is left out;
    /// a difference of 0 needs no correction; <c>|difference| &gt; 1.00</c> is an error;
    /// a missing rounding VAT type is an error; <c>|difference| &gt; 0.05</c> appends a
    /// warning; otherwise a correction item for the difference is added.
    /// </summary>
    /// <returns>
    /// <c>(Error: error text or null; AppliedDifference)</c>.
    /// </returns>
    public virtual (string? Error, decimal AppliedDifference) ApplyTotals(FicInvoiceDraft draft, FicTotals? totals)
    {
        if (totals?.AmountGross is null)
            return (null, decimal.Zero);

        var totalWithoutStamp = totals.AmountGross.Value;
        var stampDuty = totals.StampDuty ?? draft.Document.StampDuty ?? decimal.Zero;
        var difference = draft.ExpectedTotal - totalWithoutStamp;

        if (stampDuty != decimal.Zero
            && Math.Abs(draft.ExpectedTotal - (totalWithoutStamp - stampDuty)) < Math.Abs(difference))
            difference = draft.ExpectedTotal - (totalWithoutStamp - stampDuty);

        difference = Round2(difference);

        if (difference == decimal.Zero)
            return (null, decimal.Zero);

        if (Math.Abs(difference) > new decimal(100, 0, 0, false, (byte)2))
            return (GetDifferenceError(draft.ExpectedTotal, difference), decimal.Zero);

        if (draft.RoundingVatType == null)
            return (global::b.a("", 57353), decimal.Zero);

        if (Math.Abs(difference) > new decimal(5, 0, 0, false, (byte)2))
            draft.Warnings.Add(global::b.a("", 58724)
                + draft.ExpectedTotal.ToString(global::b.a("", 57904))
                + global::b.a("", 60953)
                + difference.ToString(global::b.a("", 57904))
                + global::b.a("", 62055)
                + global::b.a("", 58530));

        draft.Document.ItemsList.Add(ToAmountItem(
            FicDocumentTexts.Get(draft.Language, global::b.a("", 57782)),
            difference, draft.RoundingVatType.Id, draft.UseGross));

        return (null, difference);
    }
}
