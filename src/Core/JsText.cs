/*
 * Builds quoted string literals that can be placed in JSON or inline script; the app and warning
 * views wrap every text through it.
 */
using System.Globalization;
using System.Text;

namespace NeighborBasket.Core;

// A string as a double-quoted JS/JSON literal. Control characters, `<` and the
// two Unicode line separators are written as `\u` escapes.
public static class JsText
{
    public static string Literal(string? text)
    {
        // A null text is written as an empty literal.
        StringBuilder sb = new((text?.Length ?? 0) + 2);
        sb.Append('"');
        string value = text ?? "";
        for (int index = 0; index < value.Length; index++)
        {
            char c = value[index];
            if (c >= 0x20)
                switch (c)
                {
                    case '<' or LineSeparator or ParagraphSeparator:
                        // Escaped so a `<` cannot close a `<script>` and the
                        // separators cannot break a line of script.
                        break;
                    case '"': sb.Append("\\\""); continue;
                    case '\\': sb.Append("\\\\"); continue;
                    default:
                        sb.Append(c);
                        continue;
                }

            sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
        }
        return sb.Append('"').ToString();
    }

    private const char LineSeparator = '\u2028', ParagraphSeparator = '\u2029';
}
