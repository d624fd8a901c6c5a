/*
 * Read-only playlist contract with track and user counts, image lists at several sizes,
 * visibility, update time and text.
 */
using System.Collections.Generic;

namespace CyreTro.Qobuz
{
    public interface IPlaylist
    {
        uint                    NumberOfTracks            { get; }        
        List<string>            Images                    { get; }
        List<string>            Images150                 { get; }
        List<string>            Images300                 { get; }
        List<string>            PlaylistHeaderImages      { get; }
        uint                    UsersCount                { get; }
        /// <summary>
        /// The id is numeric here, whereas albums and tracks use string ids.
        /// </summary>
        uint                    Id                        { get; }
        uint                    Duration                  { get; }
        /// <summary>
        /// UpdatedAt is a signed int, unlike the uint counts and id around it.
        /// </summary>
        int                     UpdatedAt                 { get; }
        bool                    IsPublic                  { get; }
        string                  Description               { get; }
        string                  Name                      { get; }
    }
}
