namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

/// <summary>
/// Texts of the order notes written when a document is delivered.
/// </summary>
public static class FicOrderSyncTexts
{
    public const string RequestDocumentSuccess = "Document " + FattureInCloudDefaults.Tokens.DocumentNumber + " delivered";

    /// <summary>
    /// Replaces the token in the text with the value.
    /// </summary>
    public static string Format(string text, string token, string value)
    {
        return (text ?? string.Empty).Replace(token, value ?? string.Empty);
    }
}
