/*
 * Represents an error object from JSON, carrying only its message text next to the Id held by the
 * base class; the extensions treat errors whose item id is "authentication" or "authorization" as
 * authentication errors.
 */
using Newtonsoft.Json.Linq;

#pragma warning disable IDE0022 // Suggest block body instead of expression

namespace Ralvivel.Objects {

    internal class Error : RalvivelObject, IError {

        public const string kTypeString = "error";

        #region Fields

        private static class Fields { public const string Message = "message"; }

        #endregion

        #region Constructor

        internal Error(Id id,
            string message) : base(id) {
            this.Message = message;
        }

        #endregion

        #region Properties

        public string Message { get; }

        #endregion

        #region Json Parser

        public static IError FromJson(Id id, JToken json) {
            if (json is null) return null;

            // A missing "message" key leaves Message null.
            return new Error(
                id: id,
                message: json.Value<string>(Fields.Message));
        }

        #endregion

    }
}
