/*
 * Maps an executable name to a single catalog game by comparing keys: FormD-decomposed, reduced to
 * letters and digits, lowercased, with build suffixes stripped from the executable side only.
 */
using System.Linq;
using System.Text;

namespace Lanlevex.Companion.Core
{
    public static class GameMatcher
    {
        public static CatalogGame FindUnique(string executableName, System.Collections.Generic.IReadOnlyList<CatalogGame> games)
        {
            var executable = Key(executableName, true);
            if (executable.Length < 3) return null;

            // Take(2) is enough to tell one match from several, and two games sharing a key give
            // null.
            var matches = games.Where(game => Key(game.Name, false) == executable).Take(2).ToArray();
            return matches.Length is 1 ? matches[0] : null;
        }

        public static string Key(string value, bool executable)
        {
            var normalized = new string(value.Normalize(NormalizationForm.FormD)
                .Where(char.IsLetterOrDigit)
                .Select(char.ToLowerInvariant)
                .ToArray());
            if (!executable) return normalized;
            // Suffixes are tried in order, so "gamewin64shipping" becomes "game", while "ax64"
            // stays because at least three characters must remain.
            foreach (var suffix in ExecutableSuffixes)
                if (normalized.EndsWith(suffix, System.StringComparison.Ordinal) && normalized.Length > suffix.Length + 2)
                    return normalized[..^suffix.Length];
            return normalized;
        }

        private static readonly string[] ExecutableSuffixes = ["win64shipping", "win32shipping", "shipping", "win64", "win32", "x64", "x86"];
    }
}
