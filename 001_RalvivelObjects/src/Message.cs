using Newtonsoft.Json.Linq;

namespace Ralvivel.Objects {

    /// <summary>
    /// A notice from the service; Text holds the "message" member.
    /// </summary>
    internal class Message : RalvivelObject {

        private static class Fields { public const string Text = "message"; }

        internal Message(Id id, string text) : base(id) {
            this.Text = text;
        }

        public string Text { get; }

        public static IRalvivelObject FromJson(Id id, JToken json) {
            if (json is null) return null;

            return new Message(id, json.Value<string>(Fields.Text));
        }
    }
}
