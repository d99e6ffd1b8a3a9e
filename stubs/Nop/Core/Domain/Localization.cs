// Stand-in for nopCommerce (not the real framework): languages, locale string resources and localized properties.
namespace Nop.Core.Domain.Localization;

public class Language : BaseEntity
{
    public string LanguageCulture { get; set; }
    public bool Published { get; set; }
    public int DisplayOrder { get; set; }
}

public class LocaleStringResource : BaseEntity
{
    public int LanguageId { get; set; }
    public string ResourceName { get; set; }
    public string ResourceValue { get; set; }
}

public class LocalizedProperty : BaseEntity
{
    public int EntityId { get; set; }
    public int LanguageId { get; set; }
    public string LocaleKeyGroup { get; set; }
    public string LocaleKey { get; set; }
    public string LocaleValue { get; set; }
}
