/*
 * These two static helpers work on model text and model identity. The ancestry checks use ordinal,
 * case-sensitive equality on publisher, model, revision and license, so a foundation passes only
 * when all four match one pinned entry and its origin is one of the listed derivative origin
 * strings. The output guard strips reasoning blocks, header lines and speaker prefixes from
 * answers. It also flags answers that repeat themselves or restart a prior assistant reply,
 * comparing text after lower-casing and whitespace collapsing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SelleLia
{
    /// <summary>
    /// Pinned pretrained foundations and licensed derivative origins permitted behind the Pridanor-owned runtime.
    /// </summary>
    internal static class PridanorModelAncestry
    {
        public const string PhiRepository = "Microsoft Phi-4-mini-instruct";
        public const string PhiRevision = "cfbefacb99257ffa30c83adab238a50856ac3083";
        public const string MinistralRevision = "5b26027e7b19eeb4b7352e1fed3926375dd2cb4d";

        /// <summary>
        /// All four fields must match exactly, and the revision must equal PhiRevision, so another
        /// commit of the same model is rejected.
        /// </summary>
        public static bool IsPinnedPhiFoundation(string publisher, string model, string revision, string license)
        {
            return string.Equals(publisher, "Microsoft", StringComparison.Ordinal)
                && string.Equals(model, "Phi-4-mini-instruct", StringComparison.Ordinal)
                && string.Equals(revision, PhiRevision, StringComparison.Ordinal)
                && string.Equals(license, "MIT", StringComparison.Ordinal);
        }

        /// <summary>
        /// Only these two origin strings qualify; null or differently cased values return false.
        /// </summary>
        public static bool IsLicensedPhiOrigin(string origin)
        {
            return string.Equals(origin, "licensed-pretrained-base", StringComparison.Ordinal)
                || string.Equals(origin, "pridanor-lora-on-licensed-pretrained-base", StringComparison.Ordinal);
        }

        public static bool IsPinnedMinistralFoundation(string publisher, string model, string revision, string license)
        {
            return string.Equals(publisher, "Mistral AI", StringComparison.Ordinal)
                && string.Equals(model, "Ministral-3-8B-Instruct-2512", StringComparison.Ordinal)
                && string.Equals(revision, MinistralRevision, StringComparison.Ordinal)
                && string.Equals(license, "Apache-2.0", StringComparison.Ordinal);
        }

        /// <summary>
        /// Extends the Phi origins with two further derivative origins;
        /// IsSupportedLicensedFoundation applies this set to both pinned foundations, not only Phi.
        /// </summary>
        public static bool IsLicensedDerivativeOrigin(string origin)
        {
            return IsLicensedPhiOrigin(origin)
                || string.Equals(origin, "pridanor-lora-continued-on-licensed-pretrained-base", StringComparison.Ordinal)
                || string.Equals(origin, "pridanor-preference-adapter-on-licensed-pretrained-base", StringComparison.Ordinal);
        }

        /// <summary>
        /// The origin and the foundation are checked independently: any listed origin is accepted
        /// with either pinned foundation.
        /// </summary>
        public static bool IsSupportedLicensedFoundation(
            string origin,
            string publisher,
            string model,
            string revision,
            string license)
        {
            return IsLicensedDerivativeOrigin(origin)
                && (IsPinnedPhiFoundation(publisher, model, revision, license)
                    || IsPinnedMinistralFoundation(publisher, model, revision, license));
        }
    }

    /// <summary>
    /// Output guard for model answers. It removes disclosed model reasoning, final-answer
    /// headers and speaker prefixes, and detects repetition and re-emitted prior assistant replies.
    /// </summary>
    internal static class PridanorModelOutputGuard
    {
        /// <summary>
        /// These steps run in sequence. Complete think or analysis blocks are removed first. Then
        /// everything up to the last leftover closing tag is dropped, which handles reasoning whose
        /// opening tag is absent, e.g. "plan&lt;/think&gt;Answer" keeps "Answer". Finally
        /// everything from a leftover opening tag onward is dropped, for reasoning that was never
        /// closed.
        /// </summary>
        public static string CleanFinalAnswer(string value)
        {
            string text = Regex.Replace(value ?? "",
                "(?is)<(think|analysis)>.*?</\\1>", "").Trim();
            MatchCollection closingTags = Regex.Matches(text,
                "(?i)</(?:think|analysis)>");
            if (closingTags.Count > 0) {
                Match tag = closingTags[closingTags.Count - 1];
                text = text.Substring(tag.Index + tag.Length).Trim();
            }
            Match openingTag = Regex.Match(text, "(?i)<(?:think|analysis)>");
            if (openingTag.Success) text = text.Substring(0, openingTag.Index).Trim();
            // Deletes lines consisting only of a section header such as "## Verdict" or "**Next
            // checks:**"; the lookahead ties the match to the line end, so text on following lines
            // survives.
            text = Regex.Replace(text,
                "(?im)^\\s*(?:#+\\s*)?(?:\\*\\*)?(?:Verdict|Results|Analysis|Reasoning|Measured by Pridanor|What it means|Next checks)(?:\\*\\*)?\\s*:?\\s*(?:\\*\\*)?\\s*(?=\\r?$)",
                "");
            // Without the multiline flag, ^ anchors at the start of the whole text, so only a
            // leading "Verdict:" or "Final answer:" label is stripped and the rest of that line is
            // kept.
            text = Regex.Replace(text,
                "(?i)^\\s*(?:\\*\\*)?(?:Verdict|Final answer)(?:\\*\\*)?\\s*:\\s*(?:\\*\\*)?\\s*",
                "");
            // Speaker prefixes are removed at the start of every line, not only the first.
            text = Regex.Replace(text,
                "(?im)^\\s*(?:pridanorAi\\s*[:\\-]|Assistant\\s*[:\\-])\\s*",
                "");
            // Runs of three or more newlines collapse to one blank line, closing gaps left by
            // removed headers.
            return Regex.Replace(text, "\\n{3,}", "\n\n").Trim();
        }

        /// <summary>
        /// Lower-cases and collapses whitespace runs to single spaces so comparisons ignore case
        /// and formatting.
        /// </summary>
        private static string Normalize(string value)
        {
            return Regex.Replace((value ?? "").ToLowerInvariant(), "\\s+", " ").Trim();
        }

        /// <summary>
        /// Either of two tests on the normalised text flags repetition: a sentence of at least 20
        /// characters occurring three times, or any run of eight consecutive words occurring three
        /// times. Texts shorter than 48 characters are never judged repetitive.
        /// </summary>
        public static bool IsRepetitive(string value)
        {
            string normalized = Normalize(value);
            if (normalized.Length < 48) return false;
            var sentences = Regex.Split(normalized, "(?<=[.!?])\\s+")
                .Select(sentence => sentence.Trim())
                .Where(sentence => sentence.Length >= 20)
                .ToArray();
            if (sentences.GroupBy(sentence => sentence).Any(group => group.Count() >= 3)) return true;
            string[] words = Regex.Matches(normalized, "[a-z0-9']+").Cast<Match>()
                .Select(match => match.Value).ToArray();
            var grams = new Dictionary<string, int>();
            // The loop condition keeps every window at a full eight words; a 10-word text yields
            // windows starting at 0, 1 and 2. It returns as soon as any window's count reaches 3.
            for (int index = 0; index + 7 < words.Length; index++) {
                string gram = string.Join(" ", words.Skip(index).Take(8));
                grams[gram] = grams.TryGetValue(gram, out int count) ? count + 1 : 1;
                if (grams[gram] >= 3) return true;
            }
            return false;
        }

        public static bool CopiesPriorAnswer(string value, IEnumerable<string> priorAnswers)
        {
            string normalized = Normalize(value);
            if (normalized.Length < 60) return false;
            foreach (string prior in priorAnswers ?? Enumerable.Empty<string>()) {
                string candidate = Normalize(prior);
                if (candidate.Length < 60) continue;
                // Only leading prefixes are compared, up to 160 characters and no longer than the
                // shorter text. For a 70-character answer and a 200-character prior, the first 70
                // characters of each are compared. An identical opening counts as a copy even when
                // the texts later diverge.
                int length = Math.Min(160, Math.Min(normalized.Length, candidate.Length));
                if (length >= 60 && string.Equals(
                        normalized.Substring(0, length),
                        candidate.Substring(0, length),
                        StringComparison.Ordinal)) return true;
            }
            return false;
        }
    }
}
