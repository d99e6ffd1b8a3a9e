// Stand-in for nopCommerce (not the real framework): model display-name and no-trim attributes.
using System.ComponentModel;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Web.Framework.Mvc.ModelBinding;

/// <summary>The display name is the localized resource of the key (looked up when read), or the key itself.</summary>
public class NopResourceDisplayNameAttribute(string resourceKey) : DisplayNameAttribute(resourceKey)
{
    public string ResourceKey { get; } = resourceKey;

    public override string DisplayName
    {
        get
        {
            try
            {
                var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
                return localizationService?.GetResourceAsync(ResourceKey).GetAwaiter().GetResult() ?? ResourceKey;
            }
            catch (InvalidOperationException)
            {
                return ResourceKey;
            }
        }
    }
}

/// <summary>Marks a model property whose posted text is kept as typed (the stand-in trims nothing anyway).</summary>
[AttributeUsage(AttributeTargets.Property)]
public class NoTrimAttribute : Attribute
{
}
