using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CyreTro.MediaEndpoint.Support;

namespace CyreTro.TuneIn
{
    /// <summary>
    /// A programme on a station's schedule; Start is its UTC start time and Duration in seconds.
    /// </summary>
    public interface ISchedule
    {
        string Id { get; }
        string Text { get; }
        string Start { get; }
        uint Duration { get; }
    }

    public class Schedule : ISchedule, IDeserializable<TuneInClient>
    {
        [JsonProperty(PropertyName = "guide_id")]
        public string Id { get; set; }
        public string Text { get; set; }
        public string Start { get; set; }
        public uint Duration { get; set; }

        public void Deserialize(TuneInClient aClient)
        {
        }
    }

    /// <summary>
    /// An episode of a show, played from Link; Duration in seconds.
    /// </summary>
    public interface ITopic
    {
        string Id { get; }
        string Text { get; }
        string Link { get; }
        uint Duration { get; }
    }

    public class Topic : ITopic, IDeserializable<TuneInClient>
    {
        [JsonProperty(PropertyName = "guide_id")]
        public string Id { get; set; }
        public string Text { get; set; }

        [JsonProperty(PropertyName = "URL")]
        public string Link { get; set; }

        [JsonProperty(PropertyName = "topic_duration")]
        public uint Duration { get; set; }

        public void Deserialize(TuneInClient aClient)
        {
        }
    }

    /// <summary>
    /// A folder of the user's presets.
    /// </summary>
    public interface IFolder
    {
        string Id { get; }
        string Name { get; }
    }

    public class Folder : IFolder, IDeserializable<TuneInClient>
    {
        /// <summary>
        /// No folder: a preset added to it goes to the user's default folder.
        /// </summary>
        public static string Empty = string.Empty;

        [JsonProperty(PropertyName = "guide_id")]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "text")]
        public string Name { get; set; }

        public void Deserialize(TuneInClient aClient)
        {
        }
    }

    /// <summary>
    /// The description of a station.
    /// </summary>
    public interface IRadioRoot
    {
        string Name { get; }
        string Slogan { get; }
        string Description { get; }
        string Location { get; }
        string Logo { get; }
    }

    /// <summary>
    /// The description of a show.
    /// </summary>
    public interface IProgramRoot
    {
        string Name { get; }
        string Description { get; }
        string Logo { get; }
    }

    /// <summary>
    /// A Describe reply holds one entry in its body; Deserialize takes the fields from it (all
    /// null when the body is empty).
    /// </summary>
    public abstract class DescribeRoot : IDeserializable<TuneInClient>
    {
        public Head Head { get; set; }
        public List<JObject> Body { get; set; }

        public string Name { get; private set; }
        public string Description { get; private set; }
        public string Logo { get; private set; }

        protected JObject Entry { get; private set; }

        public virtual void Deserialize(TuneInClient aClient)
        {
            Entry = Body?.FirstOrDefault() ?? new JObject();
            Name = (string)Entry["name"];
            Description = (string)Entry["description"];
            Logo = (string)Entry["logo"];
        }
    }

    public class RadioRoot : DescribeRoot, IRadioRoot
    {
        public string Slogan { get; private set; }
        public string Location { get; private set; }

        public override void Deserialize(TuneInClient aClient)
        {
            base.Deserialize(aClient);
            Slogan = (string)Entry["slogan"];
            Location = (string)Entry["location"];
        }
    }

    public class ProgramRoot : DescribeRoot, IProgramRoot
    {
    }
}
