using System.Text.RegularExpressions;

// Navrh opravy preklepu: nejblizsi kandidat podle editacni vzdalenosti.

namespace NetReporter.Template.Parsing;

/// <summary>Hleda nejbližší kandidát k překlepnutému názvu (pro diagnostické nápovědy kompilátoru).</summary>
internal static partial class NameSuggester
{
    /// <summary>Vraci <c> Myslíte 'x'?</c> pro nejblizsi kandidata, nebo prazdny retezec.</summary>
    public static string Hint(string name, IEnumerable<string> candidates)
    {
        var suggestion = Suggest(name, candidates);
        // The leading space lets the hint be appended straight to a message; TryParseHint expects
        // this exact wording at the end.
        return suggestion is null ? string.Empty : $" Myslíte '{suggestion}'?";
    }

    /// <summary>Navrzeny nazev z diagnostickeho textu vytvoreneho pres <see cref="Hint"/>, nebo null.</summary>
    public static string? TryParseHint(string? message)
    {
        if (string.IsNullOrEmpty(message))
        {
            return null;
        }

        // The pattern is anchored at the end, so only a hint that closes the message is read.
        var match = HintRegex().Match(message);
        return match.Success ? match.Groups[1].Value : null;
    }

    [GeneratedRegex("Myslíte '([^']+)'\\?\\s*$")]
    private static partial Regex HintRegex();

    /// <summary>Nejblizsi kandidat v editacni vzdalenosti ≤ prah; pri remize prvni. Porovnava bez ohledu na velikost pismen.</summary>
    public static string? Suggest(string name, IEnumerable<string> candidates)
    {
        // Kratky nazev ma maly prah, aby neprijimal nesouvisejici kandidaty.
        var threshold = name.Length <= 4 ? 1 : 2;
        // Case is ignored only for the comparison; the candidate keeps its own casing, and an
        // exact case-insensitive match scores 0.
        var lowered = name.ToLowerInvariant();

        string? best = null;
        var bestDistance = int.MaxValue;
        foreach (var candidate in candidates)
        {
            var distance = Levenshtein(lowered, candidate.ToLowerInvariant());
            if (distance <= threshold && distance < bestDistance)
            {
                best = candidate;
                bestDistance = distance;
            }
        }

        return best;
    }

    /// <summary>
    /// Two-row edit distance, so memory grows only with b; "kitten" to "sitting" gives 3.
    /// </summary>
    private static int Levenshtein(string a, string b)
    {
        var previous = new int[b.Length + 1];
        var current = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++)
        {
            previous[j] = j;
        }

        for (var i = 1; i <= a.Length; i++)
        {
            current[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
            }

            (previous, current) = (current, previous);
        }

        // After the last swap the final row is in previous; an empty a gives b.Length.
        return previous[b.Length];
    }
}
