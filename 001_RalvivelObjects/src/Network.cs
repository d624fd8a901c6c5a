/*
 * Reads a network's name and description; Radio parses one for each item of its "networks" array.
 */
using Newtonsoft.Json.Linq;

namespace Ralvivel.Objects {

    /// <summary>
    /// The broadcaster a radio belongs to.
    /// </summary>
    internal class Network : RalvivelObject, INetwork {

        private static class Fields {
            public const string Name = "name";
            public const string Description = "description";
        }

        internal Network(Id id, string name, string description) : base(id) {
            this.Name = name;
            this.Description = description;
        }

        public string Name { get; }

        public string Description { get; }

        /// <summary>
        /// Returns null for a null token; missing name or description members read as null, so a
        /// bare {} still yields a Network.
        /// </summary>
        public static INetwork FromJson(Id id, JToken json) {
            if (json is null) return null;

            return new Network(
                id: id,
                name: json.Value<string>(Fields.Name),
                description: json.Value<string>(Fields.Description));
        }
    }
}
