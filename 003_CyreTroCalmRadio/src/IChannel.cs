using System.Collections.Generic;

namespace CyreTro.CalmRadio
{
    /// <inheritdoc />
    public interface IChannel
    {
        /// <summary>
        /// Gets or sets the channel id.
        /// </summary>
        string Id { get; set; }

        /// <summary>
        /// Gets or sets the channel name.
        /// </summary>
        string Title { get; set; }

        /// <summary>
        /// Gets or sets the channel description.
        /// </summary>
        string Description { get; set; }

        /// <summary>
        /// Gets or sets the channel image.
        /// </summary>
        string Image { get; set; }

        /// <summary>
        /// Gets or sets if the channel is active or not.
        /// </summary>
        bool Active { get; set; }

        /// <summary>
        /// Gets or sets the list of recent tracks that the channel plays.
        /// </summary>
        Dictionary<string, string> RecentTrackFeeds { get; set; }

        /// <summary>
        /// Gets or sets the collection of streams that point to the actual streaming source.
        /// </summary>
        Dictionary<string, string> Streams { get; set; }
    }
}
