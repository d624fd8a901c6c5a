/*
 * Stores login settings for four services as watchable values, each paired with a setter. For each
 * service there is a flag for using default credentials, plus a username and a password. A setter
 * writes the value, and the paired IWatchable property lets consumers read it and observe changes.
 * The services are fixed by member name, so supporting another one means adding a new set of
 * members here.
 */
using CyreTro.Os.App;

namespace StreamingService
{
    public interface IStreamingServiceCredentials
    {
        void SetTidalDefaultCredentials(bool value);
        IWatchable<bool> TidalDefaultCredentials { get; }

        void SetTidalUsername(string value);
        IWatchable<string> TidalUsername { get; }

        void SetTidalPassword(string value);
        IWatchable<string> TidalPassword { get; }

        void SetQobuzDefaultCredentials(bool value);
        IWatchable<bool> QobuzDefaultCredentials { get; }

        void SetQobuzUsername(string value);
        IWatchable<string> QobuzUsername { get; }

        void SetQobuzPassword(string value);
        IWatchable<string> QobuzPassword { get; }

        void SetTuneInDefaultCredentials(bool value);
        IWatchable<bool> TuneInDefaultCredentials { get; }

        void SetTuneInUsername(string value);
        IWatchable<string> TuneInUsername { get; }

        void SetTuneInPassword(string value);
        IWatchable<string> TuneInPassword { get; }

        void SetCalmRadioDefaultCredentials(bool value);
        IWatchable<bool> CalmRadioDefaultCredentials { get; }

        void SetCalmRadioUsername(string value);
        IWatchable<string> CalmRadioUsername { get; }

        void SetCalmRadioPassword(string value);
        IWatchable<string> CalmRadioPassword { get; }   
    }
}
