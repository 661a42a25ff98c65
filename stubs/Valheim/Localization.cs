// Stand-in for Valheim's Localization: replaces $tokens in text with the words of the current language (not the game's code).
using System.Collections.Generic;
using System.Text;

public class Localization
{
    private static Localization m_instance;

    // Every known word by token, without the '$' ("item_wood" -> "Wood"); filled by the vanilla content, Jotunn and AddWord.
    public static Dictionary<string, string> Words = new Dictionary<string, string>();

    public static Localization instance => m_instance ??= new Localization();

    private void AddWord(string key, string value) => Words[key] = value;

    // "$item_wood x2" -> "Wood x2"; an unknown token becomes "[token]", as in the game.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text ?? "";
        var sb = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            int end = i + 1;
            if (c == '$') while (end < text.Length && IsWordChar(text[end])) end++;
            if (c != '$' || end == i + 1) { sb.Append(c); i++; continue; }
            string word = text.Substring(i + 1, end - i - 1);
            sb.Append(Translate(word));
            i = end;
        }
        return sb.ToString();
    }

    public string Translate(string word) => Words.TryGetValue(word, out string value) ? value : "[" + word + "]";

    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';
}
