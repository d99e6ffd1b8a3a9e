using MelveVo.Plugin.Misc.FattureInCloud.Api;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

public partial class FicInvoiceBuilder
{
    #region Methods

    /// <summary>
    /// Builds the document lines from an order: line items, leftover subtotal, discounts, shipping,
    /// payment fees, gift cards and reward points.
    /// </summary>
    /// <param name="settings">Integration settings.</param>
    /// <param name="draft">Draft to fill.</param>
    /// <param name="order">Source order.</param>
    /// <param name="decision">Resolved order-level VAT type.</param>
    /// <param name="vatTypes">All available VAT types, used to infer per-line rates.</param>
    /// <returns>The built lines; when a tax/configuration error stopped the build, the error is set on the draft.</returns>
    public async Task<List<LineDraft>> BuildLinesAsync(FattureInCloudSettings settings, FicInvoiceDraft draft, Order order,
        TaxDecision decision, IList<FicVatType> vatTypes)
    {
        var language = draft.Language;
        var unitName = string.IsNullOrWhiteSpace(settings.UnitName) ? FicDocumentTexts.Get(language, "PieceUnit") : settings.UnitName.Trim();
        var orderRates = _orderService.ParseTaxRates(order, order.TaxRates)?.Keys.ToList() ?? new List<decimal>();

        var lines = new List<LineDraft>();

        if (decision.IsUntaxed && Round2(order.OrderTax) != 0)
        {
            draft.Error = $"Order total is negative ({order.OrderTax:0.##}) but no non-taxable VAT type was found " +
                          $"configured as {DescribeVatType(decision.ForcedVatType)}.";
            draft.FailedStep = FicLogType.Tax;
            draft.Retryable = false;
            return lines;
        }

        var itemsNetSum = 0m;
        var itemsGrossSum = 0m;

        foreach (var item in await _orderService.GetOrderItemsAsync(order.Id))
        {
            var product = await _productService.GetProductByIdAsync(item.ProductId);
            if (product == null)
            {
                draft.Error = $"Order item #{item.Id} references product #{item.ProductId}, which no longer exists.";
                draft.FailedStep = FicLogType.Item;
                draft.Retryable = false;
                return lines;
            }

            itemsNetSum += item.PriceExclTax;
            itemsGrossSum += item.PriceInclTax;

            var (vat, rate, taxError) = ResolveVat(item.PriceExclTax, item.PriceInclTax);
            if (!string.IsNullOrEmpty(taxError))
            {
                draft.Error = $"{product.Name}: {taxError}";
                draft.FailedStep = FicLogType.Tax;
                draft.Sku = product.Sku;
                return lines;
            }

            // The product name is localized when the order language is known.
            var name = await _localizationService.GetLocalizedAsync(product, prod => prod.Name, order.CustomerLanguageId);
            var productCode = await _productService.FormatSkuAsync(product, item.AttributesXml);

            var line = new LineDraft
            {
                Name = string.IsNullOrWhiteSpace(name) ? product.Name : name,
                Description = ToPlainText(item.AttributeDescription),
                Code = string.IsNullOrWhiteSpace(productCode) ? null : productCode.Trim(),
                Quantity = item.Quantity > 0 ? item.Quantity : 1,
                Measure = unitName,
                AmountExclTax = item.PriceExclTax,
                AmountInclTax = item.PriceInclTax,
                Rate = rate,
                Vat = vat,
                IsGoods = true
            };

            lines.Add(line);

            if (settings.ItemSyncMode != ItemSyncMode.None)
            {
                var code = await GetProductCodeAsync(settings, product, item.AttributesXml);
                if (string.IsNullOrWhiteSpace(code))
                {
                    draft.Warnings.Add($"Item '{product.Name}' has no matching Fatture in Cloud " +
                                       $"'{settings.ProductKey}': sent as a free-text line.");
                }
                else
                {
                    line.Code = code;
                    line.Candidate = new FicProductCandidate
                    {
                        Code = code,
                        Name = CommonHelper.EnsureMaximumLength(line.Name, 255),
                        Description = Cut(ToPlainText(product.ShortDescription), 2000),
                        NetPrice = Round2(item.UnitPriceExclTax),
                        GrossPrice = Round2(item.UnitPriceInclTax),
                        VatTypeId = vat?.Id,
                        Measure = unitName
                    };
                }
            }
        }

        var remainingForProducts = order.OrderSubtotalExclTax - itemsNetSum;

        var remainingForProductsIncludingTax = order.OrderSubtotalInclTax - itemsGrossSum;

        if (Round2(remainingForProducts) != 0 || Round2(remainingForProductsIncludingTax) != 0)
        {
            var (vat, rate, taxError) = ResolveVat(remainingForProducts, remainingForProductsIncludingTax);

            if (!string.IsNullOrEmpty(taxError))
            {
                draft.Error = $"{FicDocumentTexts.Get(language, "ProductPlaceholderName")}: {taxError}";
                draft.FailedStep = FicLogType.Tax;

                return lines;
            }

            lines.Add(new LineDraft
            {
                Name = FicDocumentTexts.Get(language, "ProductPlaceholderName"),
                Description = ToPlainText(order.CheckoutAttributeDescription),
                AmountExclTax = remainingForProducts,
                AmountInclTax = remainingForProductsIncludingTax,
                Rate = rate,
                Vat = vat,
                IsGoods = true
            });
        }

        if (Round2(order.OrderSubTotalDiscountExclTax) != 0 || Round2(order.OrderSubTotalDiscountInclTax) != 0)
        {
            AddSplitDiscount(lines, FicDocumentTexts.Get(language, "CatalogDiscount"), language,
                order.OrderSubTotalDiscountExclTax, order.OrderSubTotalDiscountInclTax, decision);
        }

        if (order.OrderShippingExclTax != 0 || order.OrderShippingInclTax != 0)
        {
            var (vat, rate, taxError) = ResolveVat(order.OrderShippingExclTax, order.OrderShippingInclTax);
            if (!string.IsNullOrEmpty(taxError))
            {
                draft.Error = $"{FicDocumentTexts.Get(language, "ShippingPlaceholderName")}: {taxError}";
                draft.FailedStep = FicLogType.Tax;
                return lines;
            }

            var name = FicDocumentTexts.Get(language, "ShippingPlaceholderName");
            lines.Add(new LineDraft
            {
                Name = string.IsNullOrWhiteSpace(order.ShippingMethod) ? name : $"{name}: {order.ShippingMethod}",
                AmountExclTax = order.OrderShippingExclTax,
                AmountInclTax = order.OrderShippingInclTax,
                Rate = rate,
                Vat = vat
            });
        }

        if (order.PaymentMethodAdditionalFeeExclTax != 0 || order.PaymentMethodAdditionalFeeInclTax != 0)
        {
            var (vat, rate, taxError) = ResolveVat(order.PaymentMethodAdditionalFeeExclTax, order.PaymentMethodAdditionalFeeInclTax);
            if (!string.IsNullOrEmpty(taxError))
            {
                draft.Error = $"{FicDocumentTexts.Get(language, "PaymentPlaceholderName")}: {taxError}";
                draft.FailedStep = FicLogType.Tax;
                return lines;
            }

            var paymentMethodName = await GetPaymentMethodNameAsync(order);
            var name = FicDocumentTexts.Get(language, "PaymentPlaceholderName");
            lines.Add(new LineDraft
            {
                Name = string.IsNullOrWhiteSpace(paymentMethodName) ? name : $"{name}: {paymentMethodName}",
                AmountExclTax = order.PaymentMethodAdditionalFeeExclTax,
                AmountInclTax = order.PaymentMethodAdditionalFeeInclTax,
                Rate = rate,
                Vat = vat
            });
        }

        if (Round2(order.OrderDiscount) != 0)
        {
            var goodsRates = lines.Where(line => line.IsGoods).GroupBy(line => line.Rate).ToList();
            var displayDiscount = order.OrderDiscount;

            // One only rate: the coupon arrives VAT-inclusive.
            if (goodsRates.Count == 1)
            {
                displayDiscount = Round2(order.OrderDiscount * 100 / (100 + goodsRates[0].Key));
            }
            else if (goodsRates.Count > 1)
            {
                var totalBase = goodsRates.Sum(group => group.Sum(line => line.AmountInclTax));
                displayDiscount = totalBase > 0
                    ? Round2(goodsRates.Sum(group => order.OrderDiscount * group.Sum(line => line.AmountInclTax) / totalBase))
                    : order.OrderDiscount;
            }

            // A foreign-exempt document keeps the coupon untaxed: exempt carries 0%, so an
            // inclusive coupon amount would be recorded as if it were tax-free.
            AddSplitDiscount(lines, FicDocumentTexts.Get(language, "CouponPlaceholderName"), language,
                decision.IsUntaxed ? order.OrderDiscount : displayDiscount, order.OrderDiscount, decision);
        }

        var giftCardVat = decision.ForcedVatType ?? decision.ZeroVatType;
        foreach (var giftCardHistory in await _giftCardService.GetGiftCardUsageHistoryAsync(order))
        {
            if (giftCardHistory.UsedValue == 0)
            {
                continue;
            }

            if (giftCardVat == null)
            {
                draft.Error = $"{FicDocumentTexts.Get(language, "GiftCardPlaceholderName")}: no gift card VAT type was found configured.";
                draft.FailedStep = FicLogType.Tax;
                return lines;
            }

            var giftCard = await _giftCardService.GetGiftCardByIdAsync(giftCardHistory.GiftCardId);

            var name = FicDocumentTexts.Get(language, "GiftCardPlaceholderName");

            lines.Add(new LineDraft
            {
                Name = string.IsNullOrWhiteSpace(giftCard?.GiftCardCouponCode) ? name : $"{name}: {giftCard.GiftCardCouponCode}",
                AmountExclTax = -giftCardHistory.UsedValue,
                AmountInclTax = -giftCardHistory.UsedValue,
                Rate = 0,
                Vat = giftCardVat
            });
        }

        if (order.RedeemedRewardPointsEntryId != null)
        {
            var rewardPoints = await _rewardPointService.GetRewardPointsHistoryEntryByIdAsync(order.RedeemedRewardPointsEntryId.Value);
            if (rewardPoints != null && rewardPoints.UsedAmount != 0)
            {
                if (giftCardVat == null)
                {
                    draft.Error = $"{FicDocumentTexts.Get(language, "RewardPointsPlaceholderName")}: no gift card VAT type was found configured.";
                    draft.FailedStep = FicLogType.Tax;
                    return lines;
                }

                lines.Add(new LineDraft
                {
                    Name = $"{FicDocumentTexts.Get(language, "RewardPointsPlaceholderName")} ({Math.Abs(rewardPoints.Points)})",
                    AmountExclTax = -rewardPoints.UsedAmount,
                    AmountInclTax = -rewardPoints.UsedAmount,
                    Rate = 0,
                    Vat = giftCardVat
                });
            }
        }

        foreach (var line in lines.Where(line => line.Vat == null))
        {
            line.Vat = giftCardVat;
        }

        if (lines.Any(line => line.Vat == null))
        {
            draft.Error = "It was not possible to determine a VAT type for one or more lines.";

            draft.FailedStep = FicLogType.Tax;
        }
        return lines;

        // Resolves a price to a VAT type. Exempt amounts are allowed; standard amounts must match a known rate.
        (FicVatType vat, decimal rate, string error) ResolveVat(decimal netPrice, decimal grossPrice)
        {
            var rate = InferRate(netPrice, grossPrice);
            var exempt = Round2(netPrice) == Round2(grossPrice) || (rate == 0 && Round2(netPrice) != 0);

            var vat = exempt
                ? _matcher.ResolveExemptVatType(vatTypes) ?? _matcher.ResolveVatType(vatTypes, 0)
                : _matcher.ResolveVatType(vatTypes, rate);

            return vat != null ? (vat, rate, null) : (null, rate, $"no VAT type matches rate {rate}%.");
        }
    }

    #endregion
}
