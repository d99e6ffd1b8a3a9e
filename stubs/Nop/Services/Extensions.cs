// Stand-in for nopCommerce (not the real framework): enum-to-select-list helper.
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Services;

public static class Extensions
{
    /// <summary>A select list of every member of the enum: localized text, int value.</summary>
    public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true) where TEnum : struct
    {
        if (!typeof(TEnum).IsEnum)
            throw new ArgumentException("An enumeration type is required.", nameof(enumObj));

        // Always localizes and excludes no values, unlike nopCommerce's version, which takes
        // arguments for both.
        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        var items = new List<SelectListItem>();
        foreach (var value in Enum.GetValues(typeof(TEnum)).Cast<TEnum>())
        {
            items.Add(new SelectListItem(await localizationService.GetLocalizedEnumAsync(value),
                Convert.ToInt32(value).ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }

        object selectedValue = markCurrentAsSelected ? Convert.ToInt32(enumObj).ToString(System.Globalization.CultureInfo.InvariantCulture) : null;
        return new SelectList(items, nameof(SelectListItem.Value), nameof(SelectListItem.Text), selectedValue);
    }
}
