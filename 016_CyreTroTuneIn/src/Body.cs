using System.Collections.Generic;
using Newtonsoft.Json;
using CyreTro.MediaEndpoint.Support;

namespace CyreTro.TuneIn
{
    /// <summary>
    /// An outline of a browse or search reply. Type "link" leads on to another list at Link, type
    /// "audio" is a station, show or topic (Item says which) played from Link, and an entry with
    /// Children is a section heading. Id is the service's guide id; IsPreset says whether the
    /// signed-in user has it among the presets.
    /// </summary>
    public interface IBody
    {
        string Text { get; }
        string Subtext { get; }
        string Key { get; }
        string Link { get; }
        string Type { get; }
        string Item { get; }
        string Id { get; }
        string Image { get; }
        bool IsPreset { get; }
        List<Child> Children { get; }
        bool IsValid();
        bool IsInvalidSearchResult();
    }

    public class Body : IBody, IDeserializable<TuneInClient>
    {
        public string Text { get; set; }
        public string Subtext { get; set; }
        public string Key { get; set; }

        [JsonProperty(PropertyName = "URL")]
        public string Link { get; set; }

        public string Type { get; set; }
        public string Item { get; set; }

        [JsonProperty(PropertyName = "guide_id")]
        public string Id { get; set; }

        public string Image { get; set; }

        [JsonProperty(PropertyName = "is_preset")]
        public bool IsPreset { get; set; }

        public List<Child> Children { get; set; }

        /// <summary>
        /// An item is kept when it can be browsed or played: a link or audio entry with an address.
        /// </summary>
        public bool IsValid()
        {
            return (Type == "link" || Type == "audio") && !string.IsNullOrEmpty(Link);
        }

        /// <summary>
        /// Plain text entries ("No results for ...") carry nothing to show.
        /// </summary>
        public bool IsInvalidSearchResult()
        {
            return Type == "text";
        }

        /// <summary>
        /// The children are bound too; a missing list becomes an empty one.
        /// </summary>
        public void Deserialize(TuneInClient aClient)
        {
            Children = Children ?? new List<Child>();
            foreach (var child in Children)
            {
                child.Deserialize(aClient);
            }
        }
    }

    public interface IChild : IBody
    {
    }

    /// <summary>
    /// An entry of a section; it has the shape of any outline.
    /// </summary>
    public class Child : Body, IChild
    {
    }

    public static class ChildExtensions
    {
        public static ISnapshot<IBody> ChildToBody(this List<Child> aChildren)
        {
            return new ListSnapshot<Child, IBody>(aChildren, aChild => aChild);
        }
    }

    /// <summary>
    /// The status of a reply: 200 when the call succeeded; Fault says why it did not.
    /// </summary>
    public class Head
    {
        public int Status { get; set; }
        public string Fault { get; set; }
    }

    public class Response
    {
        public Head Head { get; set; }
        public List<Body> Body { get; set; }
    }

    public class ExactResponse<T>
    {
        public Head Head { get; set; }
        public List<T> Body { get; set; }
    }
}
