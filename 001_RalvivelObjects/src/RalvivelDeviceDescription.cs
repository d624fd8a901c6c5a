using System.Collections.Generic;

namespace Ralvivel {

    /// <summary>
    /// The device the catalogue service talks to: its id (the service keeps a device's sign-in under
    /// it, and players use it to play what it browsed), the app, its version and the languages wanted.
    /// </summary>
    public class RalvivelDeviceDescription {

        public RalvivelDeviceDescription(string id, string app, string version, string[] languages) {
            this.Id = id;
            this.App = app;
            this.Version = version;
            this.Languages = languages ?? new string[0];
        }

        public string Id { get; }

        public string App { get; }

        public string Version { get; }

        public IReadOnlyList<string> Languages { get; }
    }
}
