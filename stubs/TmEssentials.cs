/*
 * Stand-in for the TmEssentials text helpers: $-codes in names ($888 colours, $o bold, $i italic,
 * $z reset, $$ a dollar, and the other one-letter codes) are stripped or turned into ANSI escapes.
 * Not the real package.
 */
using System.Text;

namespace TmEssentials;

public static class TextFormatter
{
    public static string Deformat(string text) => Convert(text, ansi: false);

    /// <exception cref="FormatException">A colour code is cut short.</exception>
    public static string FormatAnsi(string text) => Convert(text, ansi: true) + (text.Contains('$') ? "\u001b[0m" : "");

    private static string Convert(string text, bool ansi)
    {
        var result = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] != '$' || i + 1 >= text.Length)
            {
                result.Append(text[i]);
                continue;
            }

            var code = text[++i];
            if (code == '$')
            {
                result.Append('$');
            }
            else if (Uri.IsHexDigit(code))
            {
                if (i + 2 >= text.Length || !Uri.IsHexDigit(text[i + 1]) || !Uri.IsHexDigit(text[i + 2]))
                {
                    if (ansi)
                    {
                        throw new FormatException($"Colour code ${text[i..]} needs three hex digits.");
                    }

                    continue;
                }

                if (ansi)
                {
                    int Channel(char digit) => System.Convert.ToInt32(digit.ToString(), 16) * 17;
                    result.Append($"\u001b[38;2;{Channel(code)};{Channel(text[i + 1])};{Channel(text[i + 2])}m");
                }

                i += 2;
            }
            else if (ansi)
            {
                result.Append(char.ToLowerInvariant(code) switch
                {
                    'o' or 'b' => "\u001b[1m",
                    'i' => "\u001b[3m",
                    'z' => "\u001b[0m",
                    'g' => "\u001b[39m",
                    _ => "",
                });
            }
        }

        return result.ToString();
    }
}

/// <summary>A time in milliseconds, shown as m:ss.fff.</summary>
public readonly record struct TimeInt32(int TotalMilliseconds)
{
    public override string ToString() => TimeSpan.FromMilliseconds(TotalMilliseconds).ToString(@"m\:ss\.fff");
}
