using System.Text;

namespace Scribe.Core.Summaries;

/// <summary>
/// Splits a token stream into the visible answer and the reasoning that some models inline as
/// <c>&lt;think&gt;…&lt;/think&gt;</c>. A tag can arrive cut across tokens, so a tail that could
/// still become one is held back until the next token settles it.
/// </summary>
public sealed class ThinkTagFilter
{
    private const string Open = "<think>";
    private const string Close = "</think>";

    private readonly StringBuilder _pending = new();
    private bool _inside;

    /// <summary>Feeds one token; returns the text now known to be visible and the reasoning removed.</summary>
    public (string Visible, string Removed) Push(string token)
    {
        _pending.Append(token);
        var text = _pending.ToString();
        _pending.Clear();
        var visible = new StringBuilder();
        var removed = new StringBuilder();

        var pos = 0;
        while (pos < text.Length)
        {
            var tag = _inside ? Close : Open;
            var at = text.IndexOf(tag, pos, StringComparison.Ordinal);
            if (at >= 0)
            {
                (_inside ? removed : visible).Append(text, pos, at - pos);
                _inside = !_inside;
                pos = at + tag.Length;
                continue;
            }

            // No whole tag left: keep back the longest tail that is the start of one.
            var hold = HeldTail(text, pos, tag);
            (_inside ? removed : visible).Append(text, pos, text.Length - hold - pos);
            _pending.Append(text, text.Length - hold, hold);
            break;
        }

        return (visible.ToString(), removed.ToString());
    }

    private static int HeldTail(string text, int from, string tag)
    {
        for (var n = Math.Min(tag.Length - 1, text.Length - from); n > 0; n--)
        {
            if (string.CompareOrdinal(text, text.Length - n, tag, 0, n) == 0)
            {
                return n;
            }
        }

        return 0;
    }
}
