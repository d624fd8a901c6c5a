/*
 * Represents a directory entry with a title, url and images parsed from JSON. Only the
 * two-argument FromJson exists, so a Directory is built through the type-keyed parser table in
 * RalvivelObject with an Id that is already parsed. The extension methods then tell special
 * directories such as search or logout apart by their item id.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

#pragma warning disable IDE0022 // Suggest block body instead of expression

namespace Ralvivel.Objects {

    internal class Directory : RalvivelObject, IDirectory {

        public const string kTypeString = "directory";

        #region Fields

        private static class Fields {
            public const string Title = "title";
            public const string Url = "url";
            public const string Images = "images";
        }

        #endregion

        #region Constructor

        internal Directory(Id id,
            string title,
            string url,
            IReadOnlyList<IImage> images) : base(id) {
            this.Title = title;
            this.Url = url;
            this.Images = images;
        }

        #endregion

        #region Properties

        public string Title { get; }

        public string Url { get; }

        public IReadOnlyList<IImage> Images { get; }

        #endregion

        #region Json Parser

        public static IDirectory FromJson(Id id, JToken json) {
            // A null token yields null instead of an object with empty fields.
            if (json is null) return null;

            return new Directory(
                id: id,
                title: json.Value<string>(Fields.Title),
                url: json.Value<string>(Fields.Url),
                images: json.ParseArrayOf<IImage>(Fields.Images, Image.FromJson));
        }

        #endregion
    }
}
