namespace MelveVo.Plugin.Misc.FattureInCloud.Api;

/// <summary>
/// Values of the document language (code and name) sent to the API.
/// </summary>
public static class FicOptions
{
    public const string LanguageIt = FattureInCloudDefaults.ItalianLanguageCode;

    public const string LanguageNameIt = "Italiano";

    public const string LanguageCodeEn = "en";

    public const string LanguageNameEn = "English";
}
