/*
 * Holds one picture reference of a catalogue item, read from an object with url, height and width
 * members.
 */
using Newtonsoft.Json.Linq;

namespace Ralvivel.Objects {

    internal class Image : IImage {
        private static class Fields {
            public const string Url = "url";
            public const string Height = "height";
            public const string Width = "width";
        }

        private Image(string url, int height, int width) {
            this.Url = url;
            this.Height = height;
            this.Width = width;
        }

        public string Url { get; }

        public int Height { get; }

        public int Width { get; }

        /// <summary>
        /// A missing height or width reads as 0.
        /// </summary>
        public static IImage FromJson(JToken json) {
            if (json is null) return null;

            // Example: {"url": "a.jpg", "width": 300} gives Url a.jpg, Height 0 and Width 300, so
            // a 0 may mean the size was absent or null as well as given as 0.
            return new Image(
                url: json.Value<string>(Fields.Url),
                height: json.Value<int?>(Fields.Height) ?? 0,
                width: json.Value<int?>(Fields.Width) ?? 0);
        }
    }
}
