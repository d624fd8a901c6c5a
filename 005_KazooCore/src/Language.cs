/*
 * Parses a language tag, split on '-', into primary, extended, script and region subtags. Each
 * subtag is checked only by length, plus an all-digit rule for three-character regions. The
 * constructor rejects an empty or whitespace tag and any tag the parser refuses, so a constructed
 * instance has PrimaryCode set; absent subtags stay null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kazoo.Core
{
    public class Language
    {
        public string ExtendedCode { get; private set; }
        public string LanguageCode { get; private set; }
        public string PrimaryCode { get; private set; }
        public string RegionCode { get; private set; }
        public string ScriptCode { get; private set; }

        const int kLengthExtendedTag = 3;
        const int kLengthScriptTag = 4;

        const int kMaxTagCountDefault = 1;

        const int kMaxLengthPrimaryTag = 3;
        const int kMaxLengthRegionTag = 3;

        const int kMinLengthPrimaryTag = 2;
        const int kMinLengthRegionTag = 2;

        private static bool ValidExtendedTag(string tag)
        {
            return (tag ?? string.Empty).Length == kLengthExtendedTag;
        }

        private static bool ValidPrimaryTag(string tag)
        {
            var length = (tag ?? string.Empty).Length;
            return (length <= kMaxLengthPrimaryTag && length >= kMinLengthPrimaryTag);
        }

        private static bool ValidRegionTag(string tag)
        {
            var length = (tag ?? string.Empty).Length;
            var valid = (length <= kMaxLengthRegionTag && length >= kMinLengthRegionTag);
            // A three-character region must be all digits, so "419" passes but "ABC" does not; any
            // two characters pass.
            if (valid && length == kMaxLengthRegionTag)
            {
                valid = tag.ToCharArray().All(c => char.IsDigit(c));
            }

            return valid;
        }

        private static bool ValidScriptTag(string tag)
        {
            return (tag ?? string.Empty).Length == kLengthScriptTag;
        }

        private bool Parse(string bcp47Code)
        {
            IEnumerable<string> extensions = bcp47Code.Split('-');

            var t = extensions.FirstOrDefault();

            if (!ValidPrimaryTag(t))
                return false;

            PrimaryCode = t;

            extensions = extensions.Skip(1);

            // All-digit three-character subtags are left for the region check, so "en-123" yields
            // region 123 rather than extended 123. More than one consecutive subtag of the same
            // kind, e.g. "en-Latn-Cyrl", fails the whole parse.
            var extendedTags = extensions.TakeWhile(tag => ValidExtendedTag(tag) && !tag.All(char.IsDigit));
            if (extendedTags.Count() > kMaxTagCountDefault)
                return false;

            ExtendedCode = extendedTags.FirstOrDefault();

            extensions = extensions.Skip(extendedTags.Count());

            var scriptTags = extensions.TakeWhile(ValidScriptTag);
            if (scriptTags.Count() > kMaxTagCountDefault)
                return false;

            ScriptCode = scriptTags.FirstOrDefault();

            extensions = extensions.Skip(scriptTags.Count());

            var regionTags = extensions.TakeWhile(ValidRegionTag);
            if (regionTags.Count() > kMaxTagCountDefault)
                return false;

            RegionCode = regionTags.FirstOrDefault();

            extensions = extensions.Skip(regionTags.Count());

            // Subtags after the region, or any that match no kind, are ignored. For example,
            // "zh-Hant-TW-x" gives primary zh, script Hant and region TW, and still succeeds.
            return true;
        }

        public Language(string languageCode)
        {
            if (string.IsNullOrEmpty((languageCode ?? string.Empty).Trim()))
            {
                throw new ArgumentException("undefined language code");
            }

            LanguageCode = languageCode;

            if (!Parse(languageCode))
            {
                throw new ArgumentException("invalid language code");
            }
        }
    }
}
