using Newtonsoft.Json.Linq;

namespace Ralvivel.Objects {

    /// <summary>
    /// Something the user can do to an item (favourite it, add it to a playlist, ...); the item id
    /// says which, the url does it. See ActionExtensions.
    /// </summary>
    internal class Action : RalvivelObject, IAction {

        private static class Fields { public const string Url = "url"; }

        internal Action(Id id, string url) : base(id) {
            this.Url = url;
        }

        public string Url { get; }

        public static IAction FromJson(JToken json) {
            if (json is null) return null;

            return new Action(Id.FromJson(json), json.Value<string>(Fields.Url));
        }
    }
}
