/*
 * Turns one JSON button description into a FormButton with a title, a url and a button type drawn
 * from a small lookup. FromJson picks the type string, falling back to the id array when "type" is
 * missing. GetButtonType then maps that string to the enum, using Unknown for anything it does not
 * recognise.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;


#pragma warning disable IDE0022 // Suggest block body instead of expression

namespace Ralvivel.Objects {
    internal class FormButton : IFormButton {
        private static class Fields {
            public const string Title = "title";
            public const string Type = "type";
            public const string Url = "url";
        }

        /// <summary>
        /// Keys are lowercase because GetButtonType lowercases its input before the lookup.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, EFormButtonType> kButtonTypeLookup =
            new Dictionary<string, EFormButtonType>() {
                {"submit", EFormButtonType.Submit},
                {"cancel", EFormButtonType.Cancel},
                {"forward", EFormButtonType.Forward},
            };

        #region Constructor

        private FormButton(string title, EFormButtonType type, string url) {
            this.Title = title;
            this.Type = type;
            this.Url = url;
        }

        #endregion

        #region Properites
        public string Title { get; }
        public EFormButtonType Type { get; }
        public string Url { get; }
        #endregion

        #region Json Parser

        public static IFormButton FromJson(JToken json) {
            if (json is null) return null;

            var type = json.Value<string>(Fields.Type);
            if (string.IsNullOrEmpty(type)) {
                // Fallback takes the last element of the "id" array, so an id ending in "Cancel"
                // gives Cancel after lowercasing; when neither key is present the string is empty.
                type = json.ParseArrayOf<string>("id", j => j.Value<string>())?.LastOrDefault()
                            ?? string.Empty;
            }

            var buttonType = GetButtonType(type);

            return new FormButton(
                        title: json.Value<string>(Fields.Title),
                        buttonType,
                        url: json.Value<string>(Fields.Url));
        }

        private static EFormButtonType GetButtonType(string value) {
            // A null or empty string maps to Unknown without touching the dictionary.
            if (string.IsNullOrEmpty(value)) {
                return EFormButtonType.Unknown;
            }
            var ciValue = value.ToLower();
            return kButtonTypeLookup.TryGetValue(ciValue, out EFormButtonType typeEnum)
                ? typeEnum
                : EFormButtonType.Unknown;
        }
        #endregion
    }
}
