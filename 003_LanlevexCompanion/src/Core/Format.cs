using System;
using System.Linq;
using System.Text;

namespace Lanlevex.Companion.Core
{
    // Display formatting shared by the tray, side panel and summary.
    public static class Format
    {
        // Always English: durations render identically in every language.
        private static readonly System.Globalization.CultureInfo English =
            System.Globalization.CultureInfo.GetCultureInfo("en-US");

        // Session labels: "Less than a minute" under a minute,
        // whole minutes up to an hour ("4 min"), then "2 h 05 min".
        public static string Duration(int seconds)
        {
            // Negative input also lands here.
            if (seconds < 60) return "Less than a minute";
            var minutes = seconds / 60;
            // 125 minutes gives "2 h 05 min": the minutes are zero-padded, the hours are not.
            return minutes < 60 ? $"{minutes} min" : $"{minutes / 60} h {minutes % 60:00} min";
        }

        // Window titles, sizes, summaries: control, format and private-use
        // characters become spaces, runs of spaces collapse, and the result
        // is clipped to max without splitting a surrogate pair, then trimmed.
        // No ellipsis: callers own that decision.
        public static string Clean(string value, int max)
        {
            // Tabs and newlines are control characters, so they turn into spaces and merge with
            // their neighbours.
            var word = string.Concat(value.Select(c => char.IsControl(c)
                || char.GetUnicodeCategory(c) is System.Globalization.UnicodeCategory.Format or System.Globalization.UnicodeCategory.PrivateUse ? ' ' : c));
            // Leading and trailing spaces go as well, so no further Trim is needed when the text
            // fits.
            var clean = string.Join(' ', word.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            if (clean.Length <= max) return clean;
            // If cutting at max would leave a high surrogate alone at the end, the cut moves back
            // one. max must be at least 1 once clipping happens, or the index is out of range.
            return clean.Substring(0, char.IsHighSurrogate(clean[max - 1]) ? max - 1 : max).Trim();
        }

        // Compact duration: "0 min" under a minute, whole minutes
        // up to an hour, then "2 h 05".
        public static string Short(int seconds)
        {
            if (seconds < 60) return "0 min";
            // 7500 seconds gives "2 h 05"; unlike Duration, there is no "min" after the hours.
            return seconds < 3600 ? $"{seconds / 60} min" : $"{seconds / 3600} h {seconds / 60 % 60:00}";
        }

        // Session and idle clocks. Both clamp at zero.
        public static string Clock(int seconds)
        {
            // 3725 seconds gives "01:02:05"; hours are not capped at 24.
            seconds = Math.Max(0, seconds);
            return $"{seconds / 3600:00}:{seconds / 60 % 60:00}:{seconds % 60:00}";
        }

        /// <summary>
        /// Minutes are not wrapped into hours: 3725 seconds gives "62:05".
        /// </summary>
        public static string Countdown(int seconds)
        {
            // Negative input shows "0:00".
            seconds = Math.Max(0, seconds);
            return $"{seconds / 60}:{seconds % 60:00}";
        }

        // Day label in the machine's zone: "Today", "Yesterday", the weekday
        // within the past week, otherwise day and month.
        public static string Day(long utcMs) => Day(utcMs, DateTimeOffset.Now);
        public static string Day(long utcMs, DateTimeOffset now)
        {
            // The instant is moved into now's offset, so the day boundaries follow the passed
            // clock rather than UTC.
            var local = DateTimeOffset.FromUnixTimeMilliseconds(utcMs).ToOffset(now.Offset);
            // Calendar days, not 24-hour spans: 23:59 yesterday counts as 1. A future time gives a
            // negative count and falls through to "d MMM".
            var days = (now.Date - local.Date).Days;
            return days switch
            {
                0 => "Today",
                1 => "Yesterday",
                > 1 and < 7 => local.ToString("ddd", English),
                _ => local.ToString("d MMM", English)
            };
        }

        // Relative time: "just now" under a minute, then minutes,
        // hours and days ago.
        public static string Ago(long utcMs, long nowMs)
        {
            // A future time is clamped and reads "just now".
            var diff = Math.Max(0, (nowMs - utcMs) / 1000);
            if (diff < 60) return "just now";
            if (diff < 3600) return $"{diff / 60} min ago";
            // Whole units, rounded down: 7199 seconds reads "1 h ago".
            if (diff < 86400) return $"{diff / 3600} h ago";
            return $"{diff / 86400} d ago";
        }

        // Up to three initials for the art placeholder, one per word;
        // "?" when the title has none.
        public static string Initials(string title)
        {
            var result = new StringBuilder();
            // Punctuation splits words, so "Half-Life: Alyx" gives "HLA".
            foreach (var word in title.Split([' ', '-', ':', '.', '_'], StringSplitOptions.RemoveEmptyEntries))
            {
                if (result.Length >= 3) break;
                var character = word[0];
                // A word starting with a symbol adds nothing. The first initial is upper-cased;
                // later lower-case initials keep their case, so "Lord of the Rings" gives "Lot".
                if (char.IsLetterOrDigit(character)) result.Append(char.IsLower(character) && result.Length > 0 ? character : char.ToUpperInvariant(character));
            }
            return result.Length is 0 ? "?" : result.ToString();
        }
    }
}
