/*
 * Answers plain arithmetic questions locally. TryCalculate first tries a fixed "N% of M" sentence.
 * Otherwise it rewrites the question into symbol form and hands it to the recursive-descent
 * Parser, which must consume every character. Parser methods call one another from lowest to
 * highest precedence (sum, product, power, sign, postfix percent, then number, bracket, constant
 * or function), and all of them advance one shared position in the text. The router calls
 * TryCalculate early to pick the "math" intent and discards its outputs.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace SelleLia;

/// <summary>
/// Deterministic, strictly local arithmetic for the assistant. It supports a small arithmetic grammar
/// (+, -, *, /, %, ^, parentheses, constants, and basic functions) without invoking a generic provider
/// model or any general-purpose expression evaluator.
/// </summary>
internal static class PridanorCalculator
{
    /// <summary>
    /// Matches only whole-question forms like "what is 15% of 80?", with an optional sign and
    /// decimal point on both numbers. Any extra text around it makes the match fail, and the
    /// general path runs instead.
    /// </summary>
    private static readonly Regex PercentOf = new(
        @"^\s*(?:what\s+is\s+|calculate\s+)?(?<percent>[+-]?(?:\d+(?:\.\d+)?|\.\d+))\s*(?:%|percent)\s+of\s+(?<value>[+-]?(?:\d+(?:\.\d+)?|\.\d+))\s*\??\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static bool TryCalculate(string question, out string expression, out string result)
    {
        expression = "";
        result = "";
        // Null, blank, or longer than 240 characters is refused before any regex or parsing runs.
        if (string.IsNullOrWhiteSpace(question) || question.Length > 240) return false;
        string input = question.Trim();

        Match percentOf = PercentOf.Match(input);
        if (percentOf.Success)
        {
            if (!double.TryParse(percentOf.Groups["percent"].Value, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double percent) ||
                !double.TryParse(percentOf.Groups["value"].Value, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double baseValue)) return false;
            // For "15% of 80" the echoed expression is "(15 / 100) * 80" and the result is 12. G12
            // keeps up to twelve significant digits in invariant form.
            expression = $"({percent.ToString("G12", CultureInfo.InvariantCulture)} / 100) * {baseValue.ToString("G12", CultureInfo.InvariantCulture)}";
            return FormatResult(percent / 100.0 * baseValue, out result);
        }

        input = Regex.Replace(input, @"^\s*(?:what\s+is|calculate|compute|evaluate)\s*[:=]?\s*", "",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        input = Regex.Replace(input, @"\s*(?:\?|=)\s*$", "");
        input = input.Replace("×", "*").Replace("÷", "/").Replace("−", "-");
        // Word operators become symbols, so "3 times 4 plus 1" turns into "3 * 4 + 1". The word
        // boundaries stop them from matching inside longer words.
        input = Regex.Replace(input, @"\bmultiplied\s+by\b|\btimes\b", "*",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        input = Regex.Replace(input, @"\bdivided\s+by\b", "/",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        input = Regex.Replace(input, @"\bplus\b", "+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        input = Regex.Replace(input, @"\bminus\b", "-", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // Presentation separators are safe in arithmetic ("1,000" == "1000") and must not stop a
        // calculable request from reaching the local parser. Do not treat decimal-comma locales here;
        // the strict parser keeps its invariant-decimal contract and returns no answer if that causes
        // ambiguous grammar rather than inventing one.
        input = Regex.Replace(input, @"(?<=\d),(?=\d{3}(?:\D|$))", "", RegexOptions.CultureInvariant);
        // Any letters left over must spell only sqrt, abs or pi, or be an exponent marker after a
        // digit ("1e5"), so plain prose fails here instead of in the parser.
        if (string.IsNullOrWhiteSpace(input) ||
            (Regex.IsMatch(input, @"[A-Za-z]", RegexOptions.CultureInvariant) &&
             !Regex.IsMatch(input, @"^(?:[\d\s.+\-*/^%(),]|sqrt|abs|pi|(?<=\d)e)+$",
                 RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))) return false;

        // By this point "1,000 + 5" has become "1000 + 5". A comma not followed by exactly three
        // digits, as in "1,5", stays in the text and later leaves the parser short of the end.
        try
        {
            var parser = new Parser(input);
            double value = parser.Parse();
            // A prefix that parses is not enough. "2 3" parses as 2 but leaves "3" unread, so the
            // call returns false.
            if (!parser.AtEnd) return false;
            expression = input.Trim();
            return FormatResult(value, out result);
        }
        catch
        {
            // Catches the FormatException, DivideByZeroException and ArithmeticException the
            // parser throws for bad syntax, division by zero and square roots of negative numbers.
            return false;
        }
    }

    private static bool FormatResult(double value, out string result)
    {
        result = "";
        if (double.IsNaN(value) || double.IsInfinity(value)) return false;
        // 0 ^ -1 gives infinity and was refused above. Rounding noise near zero is snapped here:
        // 0.1 + 0.2 - 0.3 leaves about 5.6e-17, which prints as "0", and negative zero also
        // becomes 0.
        if (Math.Abs(value) < 0.0000000000005) value = 0;
        result = value.ToString("G12", CultureInfo.InvariantCulture);
        return true;
    }

    private sealed class Parser
    {
        private readonly string text;
        private int position;
        public Parser(string value) { text = value; }
        public bool AtEnd { get { Skip(); return position == text.Length; } }
        public double Parse() { double v = Expression(); Skip(); return v; }

        private double Expression()
        {
            double v = Term();
            for (;;)
            {
                if (Match('+')) v += Term();
                else if (Match('-')) v -= Term();
                else break;
            }
            return v;
        }

        private double Term()
        {
            double v = Power();
            for (;;)
            {
                if (Match('*')) v *= Power();
                else if (Match('/'))
                {
                    double divisor = Power();
                    // Only an exact zero divisor throws. A tiny nonzero divisor can overflow the
                    // quotient to infinity, which FormatResult then refuses.
                    if (divisor == 0) throw new DivideByZeroException();
                    v /= divisor;
                }
                else break;
            }
            return v;
        }

        // Right-associative exponentiation with normal unary sign precedence.
        private double Power()
        {
            double baseValue = Unary();
            // Recursing into Power makes 2^3^2 = 2^9 = 512, and because the exponent starts at
            // Unary, 2^-1 = 0.5. The base also comes from Unary, so "-2^2" reads as (-2)^2 = 4.
            if (Match('^')) return Math.Pow(baseValue, Power());
            return baseValue;
        }

        private double Unary()
        {
            if (Match('+')) return Unary();
            if (Match('-')) return -Unary();
            return Postfix();
        }

        private double Postfix()
        {
            // Each trailing % divides by 100 and is not a remainder: "50%" is 0.5, and "200 * 10%"
            // is 20.
            double v = Primary();
            while (Match('%')) v /= 100.0;
            return v;
        }

        private double Primary()
        {
            Skip();
            if (Match('('))
            {
                double v = Expression();
                if (!Match(')')) throw new FormatException();
                return v;
            }
            // Words match case-insensitively without a boundary check. sqrt and abs then require
            // parentheses, so "sqrt 16" fails while "sqrt(16)" gives 4.
            if (MatchWord("pi")) return Math.PI;
            if (MatchWord("sqrt"))
            {
                Require('(');
                double value = Expression();
                Require(')');
                if (value < 0) throw new ArithmeticException();
                return Math.Sqrt(value);
            }
            if (MatchWord("abs"))
            {
                Require('(');
                double value = Expression();
                Require(')');
                return Math.Abs(value);
            }

            // The scan takes digits and dots plus at most one e with an optional sign, leaving
            // validation to TryParse. "1e5" gives 100000, while "1.2.3" is scanned whole and then
            // rejected.
            int start = position;
            bool exponent = false;
            while (position < text.Length)
            {
                char c = text[position];
                if (char.IsDigit(c) || c == '.') { position++; continue; }
                if (!exponent && (c == 'e' || c == 'E'))
                {
                    exponent = true;
                    position++;
                    if (position < text.Length && (text[position] == '+' || text[position] == '-')) position++;
                    continue;
                }
                break;
            }
            if (start == position) throw new FormatException();
            if (!double.TryParse(text.Substring(start, position - start), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double number)) throw new FormatException();
            return number;
        }

        private bool Match(char expected)
        {
            Skip();
            if (position < text.Length && text[position] == expected)
            {
                position++;
                return true;
            }
            return false;
        }

        private bool MatchWord(string expected)
        {
            Skip();
            if (position + expected.Length > text.Length ||
                !string.Equals(text.Substring(position, expected.Length), expected, StringComparison.OrdinalIgnoreCase)) return false;
            position += expected.Length;
            return true;
        }

        private void Require(char expected) { if (!Match(expected)) throw new FormatException(); }
        private void Skip() { while (position < text.Length && char.IsWhiteSpace(text[position])) position++; }
    }
}
