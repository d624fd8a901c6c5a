/*
 * Turns one JSON form-field description into a FormField. FromJson takes the parameter id from the
 * third element of the field's id array, maps the "type" string to a field type, reads the option
 * map and the text properties, and the private constructor stores them. Form.FromJson calls it for
 * each entry of a form's "fields" array.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

#pragma warning disable IDE0022 // Suggest block body instead of expression

namespace Ralvivel.Objects {

    internal class FormField : IFormField {
        private static class Fields {
            public const string Type = "type";
            public const string Title = "title";
            public const string Description = "description";
            public const string PrefillValue = "value";
            public const string Required = "required";
            public const string Options = "options";
        }

        /// <summary>
        /// Lowercase keys, matched after GetFieldType lowercases its input; "select" is the one
        /// whose key differs from its enum name, giving Options.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, EFormFieldType> kFormFieldTypeLookup =
            new Dictionary<string, EFormFieldType>() {
                {"text", EFormFieldType.Text},
                {"password", EFormFieldType.Password},
                {"hidden", EFormFieldType.Hidden},
                {"select", EFormFieldType.Options},
            };


        #region Constructor

        private FormField(
            string parameterId,
            EFormFieldType type,
            string title,
            string description,
            string prefillValue,
            bool isRequired,
            IReadOnlyDictionary<string, string> options) {

            this.ParameterId = parameterId;
            this.Type = type;
            this.Title = title;
            this.Description = description;
            this.PrefillValue = prefillValue;
            this.Required = isRequired;
            this.Options = options;
        }

        #endregion

        #region Properties
        public string ParameterId { get; }

        public EFormFieldType Type { get; }

        public string Title { get; }

        public string Description { get; }

        public string PrefillValue { get; }

        public bool Required { get; }

        public IReadOnlyDictionary<string, string> Options { get; }

        #endregion

        #region Json Parser

        public static IFormField FromJson(JToken json) {
            if (json is null)
                return null;
            // For example, an id array ["svc", "form", "user"] gives ParameterId "user"; with
            // fewer than three elements, ItemId and therefore ParameterId is null.
            var formId = RalvivelObject.Id.FromJson(json);
            if (formId is null)
                return null;

            EFormFieldType fieldType = GetFieldType(json.Value<string>(Fields.Type));
            IReadOnlyDictionary<string, string> options =
                json.ParseDictionaryOf<string>(Fields.Options, j => j.Value<string>());

            // When ParseDictionaryOf returns null, the whole field is dropped rather than built
            // with no options; Required reads as false when its key is missing.
            return options is null
                ? null
                : new FormField(parameterId: formId.ItemId,
                    title: json.Value<string>(Fields.Title),
                    description: json.Value<string>(Fields.Description),
                    prefillValue: json.Value<string>(Fields.PrefillValue),
                    isRequired: json.Value<bool>(Fields.Required),
                    type: fieldType,
                    options: options);
        }

        /// <summary>
        /// Unknown covers null, empty and unrecognised strings; the match ignores case, so
        /// "Password" maps to Password.
        /// </summary>
        private static EFormFieldType GetFieldType(string value) {
            if (string.IsNullOrEmpty(value))
                return EFormFieldType.Unknown;

            var ciValue = value.ToLower();
            return kFormFieldTypeLookup.TryGetValue(ciValue, out EFormFieldType typeEnum)
                ? typeEnum
                : EFormFieldType.Unknown;
        }

        #endregion
    }
}
