// Stand-in for the mock network of CyreTro.Os: the script runner of the app's mocking server, the
// table of named mockables, and InjectorMock, whose "network" commands create, change and remove
// stand-in players and media servers (README "Mock network" lists the commands).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CyreTro.Http;
using CyreTro.Os.App;
using ohLog;

namespace CyreTro.Os
{
    /// <summary>
    /// Mockables by name; the first token of a command names one, the rest go to it.
    /// </summary>
    public class Mockable : IMockable
    {
        private readonly Dictionary<string, IMockable> iMockables = new Dictionary<string, IMockable>();

        public void Add(string aName, IMockable aMockable)
        {
            iMockables.Add(aName, aMockable);
        }

        public void Execute(IEnumerable<string> aValue)
        {
            var name = aValue.First();
            IMockable mockable;
            if (!iMockables.TryGetValue(name, out mockable))
            {
                throw new NotSupportedException("No mockable " + name);
            }
            mockable.Execute(aValue.Skip(1));
        }
    }

    /// <summary>
    /// Runs a script: each line is whitespace-separated tokens (a token in double quotes may hold
    /// spaces); "wait" calls the wait action, "empty" does nothing, "#" starts a comment, and any
    /// other line goes to the mockable.
    /// </summary>
    public class MockableScriptRunner
    {
        private static readonly Regex kToken = new Regex("\"([^\"]*)\"|(\\S+)");

        public void Run(Action aWait, TextReader aScript, IMockable aMockable)
        {
            string line;
            while ((line = aScript.ReadLine()) != null)
            {
                var tokens = kToken.Matches(line).Cast<Match>().Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
                if (tokens.Count == 0 || tokens[0].StartsWith("#") || tokens[0] == "empty")
                {
                    continue;
                }
                if (tokens[0] == "wait")
                {
                    aWait();
                }
                else
                {
                    aMockable.Execute(tokens);
                }
            }
        }
    }

    /// <summary>
    /// The "network" mockable: creates, changes and removes stand-in devices on the network.
    /// </summary>
    public class InjectorMock : IMockable
    {
        private readonly TopologyNetwork iNetwork;
        private readonly Action<IInjectorDevice> iAdd;
        private readonly Action<IInjectorDevice> iRemove;
        private readonly ILog iLog;
        private readonly Dictionary<string, StandInDevice> iDevices = new Dictionary<string, StandInDevice>();

        public InjectorMock(TopologyNetwork aNetwork, IHttpFrameworkFactory aHttpFrameworkFactory, Action<IInjectorDevice> aAdd, Action<IInjectorDevice> aRemove, ILog aLog)
        {
            iNetwork = aNetwork;
            iAdd = aAdd;
            iRemove = aRemove;
            iLog = aLog;
        }

        public void Execute(IEnumerable<string> aValue)
        {
            var args = aValue.ToList();
            iNetwork.Execute(() =>
            {
                iLog.Write("network " + string.Join(" ", args));
                switch (args[0])
                {
                    case "add":
                        StandInDevice device;
                        if (args[1] == "player")
                        {
                            device = new StandInPlayer(iNetwork, args[2], args[3], args[4]);
                        }
                        else if (args[1] == "server")
                        {
                            device = new StandInMediaServer(iNetwork, args[2], args[3], args.Skip(4));
                        }
                        else
                        {
                            throw new NotSupportedException("Unknown device kind " + args[1]);
                        }
                        iDevices.Add(device.Udn, device);
                        iAdd(device);
                        break;
                    case "remove":
                        iRemove(Device(args[1]));
                        iDevices.Remove(args[1]);
                        break;
                    default:
                        var player = Device(args[0]) as StandInPlayer;
                        if (player == null)
                        {
                            throw new NotSupportedException(args[0] + " is not a player");
                        }
                        if (player.Execute(args.Skip(1).ToList(), Device))
                        {
                            // The player's services changed: it leaves the network and comes back.
                            iRemove(player);
                            iAdd(player);
                        }
                        break;
                }
            });
        }

        private StandInDevice Device(string aUdn)
        {
            StandInDevice device;
            if (!iDevices.TryGetValue(aUdn, out device))
            {
                throw new NotSupportedException("No device " + aUdn);
            }
            return device;
        }
    }

    public partial class StandInPlayer
    {
        private static bool Bool(string aValue)
        {
            return bool.Parse(aValue);
        }

        private static uint UInt(string aValue)
        {
            return uint.Parse(aValue, CultureInfo.InvariantCulture);
        }

        private static string Arg(IList<string> aArgs, int aIndex)
        {
            return aIndex < aArgs.Count ? aArgs[aIndex] : null;
        }

        private static MediaMetadata Track(string aTitle, string aArtist, string aAlbum, string aArtwork, string aDuration)
        {
            var metadata = new MediaMetadata();
            foreach (var tag in new[] { Tuple.Create(kTags.Audio.Title, aTitle), Tuple.Create(kTags.Audio.Artist, aArtist),
                Tuple.Create(kTags.Audio.AlbumTitle, aAlbum), Tuple.Create(kTags.Audio.Artwork, aArtwork), Tuple.Create(kTags.Audio.Duration, aDuration) })
            {
                if (tag.Item2 != null)
                {
                    metadata.Add(tag.Item1, tag.Item2);
                }
            }
            return metadata;
        }

        /// <summary>
        /// Applies one command on the network's thread; true when the player's services changed.
        /// </summary>
        internal bool Execute(IList<string> aArgs, Func<string, StandInDevice> aDevice)
        {
            var a = aArgs.Skip(1).ToList();
            var servicesChanged = false;
            Changed();
            switch (aArgs[0])
            {
                case "room": Room.Update(a[0]); break;
                case "name": Name.Update(a[0]); break;
                case "standby": Standby.Update(Bool(a[0])); break;
                case "source": SourceIndex.Update(UInt(a[0])); break;
                case "sources":
                    if (a.Count == 0)
                    {
                        throw new ArgumentException("A player has at least one source");
                    }
                    SetSources(a);
                    servicesChanged = true;
                    break;
                case "attributes":
                    iAttributes = a;
                    servicesChanged = true;
                    break;
                case "volume": SetVolume(UInt(a[0])); break;
                case "mute": Mute.Update(Bool(a[0])); break;
                case "limit":
                    VolumeLimit.Update(UInt(a[0]));
                    SetVolume(Volume.Value);
                    break;
                case "track": InfoMetadata.Update(new InfoMetadata(true, Track(a[0], Arg(a, 1), Arg(a, 2), Arg(a, 3), null))); break;
                case "metatext":
                    var metatext = new MediaMetadata();
                    metatext.Add(kTags.Audio.Title, a[0]);
                    InfoMetatext.Update(new InfoMetatext(true, metatext));
                    break;
                case "details":
                    InfoDetails.Update(new InfoDetails(true, Duration.Value, UInt(a[3]), UInt(a[2]), UInt(a[1]), Bool(a[4]), a[0]));
                    break;
                case "seconds": Seconds.Update(UInt(a[0])); break;
                case "duration": Duration.Update(UInt(a[0])); break;
                case "transport":
                    if (CurrentType == null || !TransportStates.ContainsKey(CurrentType))
                    {
                        throw new NotSupportedException("The current source has no transport");
                    }
                    TransportStates[CurrentType].Update(a[0]);
                    break;
                case "shuffle": Shuffle.Update(Bool(a[0])); break;
                case "repeat": Repeat.Update(Bool(a[0])); break;
                case "playlist":
                    if (a[0] == "add")
                    {
                        Tracks.Add(new Entry(NewId(), a[1], Track(a[2], Arg(a, 3), Arg(a, 4), null, Arg(a, 5))));
                    }
                    else if (a[0] == "clear")
                    {
                        PlaylistClear();
                    }
                    else if (a[0] == "max")
                    {
                        TracksMax = UInt(a[1]);
                    }
                    PublishTracks();
                    break;
                case "preset":
                    Presets[UInt(a[0])] = new Entry(NewId(), a[1], Track(a[2], null, null, Arg(a, 3), null));
                    PublishPresets();
                    break;
                case "provider": ProviderName.Update(a[0]); break;
                case "pin":
                    SetPin(UInt(a[0]), new Pin { Mode = a[1], Type = a[2], Uri = a[3], Title = a[4], Description = string.Empty, ArtworkUri = string.Empty });
                    break;
                case "listen":
                    if (a[0] == "none")
                    {
                        ReceiverMetadata.Update(null);
                        SetTransport("Receiver", "Stopped");
                    }
                    else
                    {
                        var sender = aDevice(a[0]) as StandInPlayer;
                        ReceiverMetadata.Update(sender.SenderMetadata.Value);
                        SetTransport("Receiver", "Playing");
                    }
                    break;
                case "software": case "update": case "updater": case "needs": case "service":
                    servicesChanged = ExecuteUpdate(aArgs[0], a);
                    break;
                case "internet": case "credentials": case "oauth": case "cloud":
                    servicesChanged = ExecuteServices(aArgs[0], a);
                    break;
                default:
                    throw new NotSupportedException("Unknown player command " + aArgs[0]);
            }
            Changed();
            return servicesChanged;
        }
    }
}
