/// <summary>
/// Takes the plugin's own hidden strings and hands back the text it is given: the strings stay hidden, nothing is decoded.
/// </summary>
internal static class b
{
    public static string a(string text, int key) => text;

    public static string a(string text, uint key) => text;
}
