using System.Text.RegularExpressions;

namespace Scribe.Core.Bench;

/// <summary>
/// Word error rate between a reference transcript and a hypothesis. Lower is better.
/// </summary>
public static partial class WordErrorRate
{
    /// <summary>
    /// Word-level Levenshtein distance. The result carries the edit distance, the reference word
    /// count and the split into substitutions, deletions and insertions.
    /// </summary>
    public static WerResult Compute(string reference, string hypothesis)
    {
        var r = Normalise(reference);
        var h = Normalise(hypothesis);

        // d[i, j] is the fewest edits that turn the first i reference words into the first j
        // hypothesis words. For example, "a b c" against "a x c" gives d[3, 3] = 1.
        var d = new int[r.Length + 1, h.Length + 1];
        for (var i = 0; i <= r.Length; i++)
        {
            // Turning i reference words into nothing takes i deletions.
            d[i, 0] = i;
        }

        for (var j = 0; j <= h.Length; j++)
        {
            // Building j hypothesis words from nothing takes j insertions.
            d[0, j] = j;
        }

        for (var i = 1; i <= r.Length; i++)
        {
            for (var j = 1; j <= h.Length; j++)
            {
                // Deletion, insertion, or a diagonal step that costs nothing on a match and 1 on a
                // substitution.
                d[i, j] = Math.Min(
                    Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                    d[i - 1, j - 1] + (r[i - 1] == h[j - 1] ? 0 : 1));
            }
        }

        // Backtrack to count substitutions, deletions and insertions separately.
        var substitutions = 0;
        var deletions = 0;
        var insertions = 0;
        var a = r.Length;
        var b = h.Length;
        while (a > 0 || b > 0)
        {
            if (a > 0 && b > 0 && d[a, b] == d[a - 1, b - 1] + (r[a - 1] == h[b - 1] ? 0 : 1))
            {
                if (r[a - 1] != h[b - 1])
                {
                    substitutions++;
                }

                a--;
                b--;
            }
            else if (a > 0 && d[a, b] == d[a - 1, b] + 1)
            {
                deletions++;
                a--;
            }
            else
            {
                insertions++;
                b--;
            }
        }

        return new WerResult(d[r.Length, h.Length], r.Length, substitutions, deletions, insertions);
    }

    /// <summary>
    /// Lowercase, curly apostrophes straightened, "%" spelled as "percent", "£" amounts written
    /// as the figure followed by "pounds", thousands separators dropped, other commas and hyphens
    /// split words, other punctuation dropped, and numbers spelled out.
    /// </summary>
    public static string[] Normalise(string text)
    {
        // These replacements act on substrings, not whole words. Lowercasing runs first so "Okay"
        // is caught too.
        var normalised = text
            .ToLowerInvariant()
            .Replace('’', '\'')
            .Replace('‘', '\'')
            .Replace("%", " percent ")
            // Variant spellings of one concept must not both survive.
            .Replace("okay", "ok")
            .Replace("all right", "alright");
        // "£20" becomes "20 pounds", so the currency is a word of its own.
        normalised = Pounds().Replace(normalised, match => match.Groups[1].Value + " pounds");
        // A comma between a digit and three more is a thousands separator: "1,200" is one number.
        normalised = Thousands().Replace(normalised, "");
        // Other commas and hyphens separate words.
        normalised = normalised.Replace(",", " ").Replace("-", " ");

        var tokens = new List<string>();
        foreach (Match match in Token().Matches(normalised))
        {
            // The token regex lets apostrophes and periods appear inside a word, so "don't" and
            // "2.5" stay whole. Only leading and trailing ones are stripped here, so "end."
            // becomes "end".
            var word = match.Value.Trim('\'', '.');
            if (word.Length > 0)
            {
                // One token can expand into several words, for example "21" becomes "twenty" and
                // "one".
                tokens.AddRange(SpellNumber(word));
            }
        }

        return tokens.ToArray();
    }

    /// <summary>
    /// Numbers become spelled-out words, so "5" and "five" match. Ordinals ("1st") and decimals
    /// ("2.5") are spelled out too; any other token is returned unchanged.
    /// </summary>
    private static IEnumerable<string> SpellNumber(string w)
    {
        // "21st" becomes ToWords(21) = "twenty one", and then the last word is made ordinal:
        // "twenty first".
        var ordinal = Ordinal().Match(w);
        if (ordinal.Success && long.TryParse(ordinal.Groups[1].Value, out var o))
        {
            var words = ToWords(o).Split(' ');
            words[^1] = OrdinalOf(words[^1]);
            return words;
        }
        // Digits after the point are read one at a time: "3.14" becomes "three point one four".
        if (Decimal().IsMatch(w))
        {
            var parts = w.Split('.');
            var spoken = ToWords(long.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture)).Split(' ').ToList();
            spoken.Add("point");
            spoken.AddRange(parts[1].Select(c => ToWords(c - '0')));
            return spoken;
        }
        // TryParse fails for numbers beyond the range of long, and those tokens are returned
        // unchanged.
        if (Integer().IsMatch(w) && long.TryParse(w, out var n))
        {
            return ToWords(n).Split(' ');
        }
        return [w];
    }

    private static readonly string[] Units =
    [
        "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten",
        "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen",
    ];

    private static readonly string[] Tens =
        ["", "", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety"];

    /// <summary>English cardinals for non-negative numbers.</summary>
    public static string ToWords(long n)
    {
        // n must be non-negative, because Units[n] cannot take a negative index.
        if (n < 20)
        {
            return Units[n];
        }

        if (n < 100)
        {
            return Tens[n / 10] + (n % 10 > 0 ? " " + Units[n % 10] : "");
        }

        if (n < 1000)
        {
            // British "and" after hundreds: 105 becomes "one hundred and five".
            return Units[n / 100] + " hundred" + (n % 100 > 0 ? " and " + ToWords(n % 100) : "");
        }

        if (n < 1_000_000)
        {
            var rest = n % 1000;
            // The "and" appears only when the remainder is under 100. 1005 becomes "one thousand
            // and five", and 1200 becomes "one thousand two hundred".
            return ToWords(n / 1000) + " thousand" + (rest == 0 ? "" : rest < 100 ? " and " + ToWords(rest) : " " + ToWords(rest));
        }

        var remainder = n % 1_000_000;
        // There is no "and" after million: 2,000,003 becomes "two million three". A billion
        // recurses to "one thousand million".
        return ToWords(n / 1_000_000) + " million" + (remainder == 0 ? "" : " " + ToWords(remainder));
    }

    /// <summary>"twenty" becomes "twentieth", "two" becomes "second": "1st" must match "first".</summary>
    private static string OrdinalOf(string word) => word switch
    {
        "one" => "first",
        "two" => "second",
        "three" => "third",
        "five" => "fifth",
        "eight" => "eighth",
        "nine" => "ninth",
        "twelve" => "twelfth",
        _ => word.EndsWith('y') ? word[..^1] + "ieth" : word + "th",
    };

    /// <summary>
    /// An optional space may follow the pound sign, and the amount may contain commas and decimals:
    /// "£ 2.50" becomes "2.50 pounds".
    /// </summary>
    [GeneratedRegex(@"£\s?(\d[\d,]*(?:\.\d+)?)")]
    private static partial Regex Pounds();

    [GeneratedRegex(@"(?<=\d),(?=\d{3}(?!\d))")]
    private static partial Regex Thousands();

    /// <summary>
    /// A token must start with a letter or digit, so stray apostrophes and periods never form a
    /// token by themselves.
    /// </summary>
    [GeneratedRegex(@"[\p{L}\p{N}][\p{L}\p{N}'.]*")]
    private static partial Regex Token();

    /// <summary>
    /// The suffix is not checked against the number, so "2th" is spelled "second" as well.
    /// </summary>
    [GeneratedRegex("^(\\d+)(st|nd|rd|th)$")]
    private static partial Regex Ordinal();

    [GeneratedRegex(@"^\d+\.\d+$")]
    private static partial Regex Decimal();

    [GeneratedRegex(@"^\d+$")]
    private static partial Regex Integer();
}
