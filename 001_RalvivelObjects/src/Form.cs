/*
 * Represents a form parsed from JSON: a title, the url it posts to, and its fields and buttons,
 * each parsed by FormField.FromJson and FormButton.FromJson. FromJson is the only entry point and
 * is reached through the type-keyed parser table with the Id already parsed. The extensions
 * recognise the login form by its item id.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

#pragma warning disable IDE0022 // Suggest block body instead of expression

namespace Ralvivel.Objects {

    internal class Form : RalvivelObject, IForm {

        public const string kTypeString = "form";

        #region Fields

        private static class Fields {
            public const string Title = "title";
            /// <summary>
            /// The post target is read from the plain "url" key.
            /// </summary>
            public const string PostUrl = "url";
            public const string FormFields = "fields";
            public const string FormButtons = "buttons";
        }

        #endregion

        #region Constructor

        internal Form(
            Id id,
            string title,
            string postUrl,
            IEnumerable<IFormField> fields,
            IEnumerable<IFormButton> buttons) : base(id) {
            this.Title = title;
            this.PostUrl = postUrl;
            this.FormFields = fields;
            this.FormButtons = buttons;
        }
        #endregion

        #region Properties

        public string Title { get; }

        public string PostUrl { get; }

        public IEnumerable<IFormField> FormFields { get; }

        public IEnumerable<IFormButton> FormButtons { get; }

        #endregion

        #region Json Parser


        public static IForm FromJson(Id id, JToken json) {
            if (json is null) return null;

            var fields = json.ParseArrayOf<IFormField>(Fields.FormFields, FormField.FromJson);
            var buttons = json.ParseArrayOf<IFormButton>(Fields.FormButtons, FormButton.FromJson);
            // A form is all or nothing: if either list comes back null, no Form is built and the
            // caller gets null.
            if (fields is null || buttons is null) return null;

            return new Form(
                id: id,
                title: json.Value<string>(Fields.Title),
                postUrl: json.Value<string>(Fields.PostUrl),
                fields,
                buttons);
        }

        #endregion
    }
}
