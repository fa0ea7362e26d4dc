// Stand-in for RTLTMPro, not RTLTMPro itself: a small working replacement written from Unicode's
// Arabic joining rules and its presentation forms (U+FE80 to U+FEFC). FixRTL gives each letter
// its isolated, initial, medial or final form, joins lam and alef into one ligature, and writes
// the line in display order for left-to-right drawing, Latin words (and digits, when
// preserveNumbers is set) kept in reading order. The farsi and fixTextTags switches are not
// modelled.
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace RTLTMPro
{
    public class FastStringBuilder
    {
        private readonly StringBuilder builder;
        public FastStringBuilder(int capacity) { builder = new StringBuilder(capacity); }
        public void Append(string text) { builder.Append(text); }
        public override string ToString() { return builder.ToString(); }
    }

    public static class TextUtils
    {
        // As RTLTMPro's releases answer: true for the letters its shaping converts (with the Persian
        // letters, tatweel and ZWNJ) and for their presentation forms as well.
        public static bool IsGlyphFixedArabicCharacter(char ch)
        {
            return RTLSupport.Isolated.ContainsKey(ch) || "\u067E\u0686\u0698\u06A9\u06AF\u06CC\u0640\u200C".IndexOf(ch) >= 0 ||
                (ch >= '\uFE80' && ch <= '\uFEFC') || (ch >= '\uFB56' && ch <= '\uFB59') || (ch >= '\uFB7A' && ch <= '\uFB7D') ||
                (ch >= '\uFB8A' && ch <= '\uFB95') || (ch >= '\uFBFC' && ch <= '\uFBFF');
        }
    }

    public static class RTLSupport
    {
        // Each letter's isolated form and its number of forms: 1 joins neither side, 2 joins
        // only the letter before it (final form), 4 joins both sides.
        internal static readonly Dictionary<char, char> Isolated = new Dictionary<char, char>();
        private static readonly Dictionary<char, int> FormCount = new Dictionary<char, int>();
        private const char Tatweel = '\u0640', Lam = '\u0644';

        static RTLSupport()
        {
            char form = '\uFE80';
            Add('\u0621', "12222424244444222244444444", ref form);
            Add('\u0641', "4444444224", ref form);
        }

        private static void Add(char first, string counts, ref char form)
        {
            for (int i = 0; i < counts.Length; i++)
            {
                Isolated[(char)(first + i)] = form;
                FormCount[(char)(first + i)] = counts[i] - '0';
                form += (char)(counts[i] - '0');
            }
        }

        private static bool IsTransparent(char c) { return (c >= '\u064B' && c <= '\u065F') || c == '\u0670'; }
        private static bool JoinsForward(char c) { return c == Tatweel || (FormCount.TryGetValue(c, out int n) && n == 4); }
        private static bool JoinsBackward(char c) { return c == Tatweel || (FormCount.TryGetValue(c, out int n) && n >= 2); }

        private static char Neighbour(string text, int index, int step)
        {
            for (int i = index + step; i >= 0 && i < text.Length; i += step)
                if (!IsTransparent(text[i])) return text[i];
            return '\0';
        }

        private static char LamAlef(char alef)
        {
            switch (alef)
            {
                case '\u0622': return '\uFEF5';
                case '\u0623': return '\uFEF7';
                case '\u0625': return '\uFEF9';
                case '\u0627': return '\uFEFB';
                default: return '\0';
            }
        }

        public static void FixRTL(string input, FastStringBuilder output, bool farsi = false, bool fixTextTags = true, bool preserveNumbers = false)
        {
            StringBuilder logical = new StringBuilder(input.Length);
            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];
                if (!Isolated.ContainsKey(c)) { logical.Append(c); continue; }
                bool joinsPrevious = JoinsBackward(c) && JoinsForward(Neighbour(input, i, -1));
                char ligature = c == Lam && i + 1 < input.Length ? LamAlef(input[i + 1]) : '\0';
                if (ligature != '\0')
                {
                    logical.Append((char)(ligature + (joinsPrevious ? 1 : 0)));
                    i++;
                    continue;
                }
                bool joinsNext = JoinsForward(c) && JoinsBackward(Neighbour(input, i, 1));
                int offset = joinsPrevious && joinsNext ? 3 : joinsNext ? 2 : joinsPrevious ? 1 : 0;
                logical.Append((char)(Isolated[c] + offset));
            }
            // The line is reversed for drawing, each left-to-right run staying in reading order.
            string run = preserveNumbers ? @"[A-Za-z0-9]+(?:[.,:][A-Za-z0-9]+)*" : "[A-Za-z]+";
            MatchCollection tokens = Regex.Matches(logical.ToString(), run + "|.", RegexOptions.Singleline);
            for (int i = tokens.Count - 1; i >= 0; i--) output.Append(tokens[i].Value);
        }
    }
}
