/*
 * Moves settings from a legacy Options.xml file into AppSettings; on desktop and Mono it also
 * copies local playlist files into a new folder. On WinRT it looks for the file in local app
 * storage on every run and deletes it once migrated. Elsewhere it runs only while
 * AppSettings.Version is 1 and then sets it to 2. Both routes parse the file into a key-value map
 * with ReadSettings and pass it to Migrate(IDictionary). That method overwrites each AppSettings
 * property through Get, keeping the current value when a key is missing or fails to parse. Async
 * file work is blocked on synchronously throughout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ohLog;
using CyreTro.Xen;

namespace Kazoo.Core
{
    internal class SettingsMigrationV1
    {
        private readonly AppSettings iAppSettings;
        private readonly ILog iLog;
        private readonly ISystemInfo iSystemInfo;
        private readonly IFileSystem iFileSystem;
        private readonly string iUserDataPath;

        public SettingsMigrationV1(AppSettings aAppSettings, ILog aLog, ISystemInfo aSystemInfo, IFileSystem aFileSystem, string aUserDataPath)
        {
            iAppSettings = aAppSettings;
            iLog = aLog;
            iSystemInfo = aSystemInfo;
            iFileSystem = aFileSystem;
            iUserDataPath = aUserDataPath;
        }

        public void Migrate()
        {
            // WinRT ignores the version number; the file is deleted after migrating, so later runs
            // find nothing to do.
            if (iSystemInfo.Platform == EPlatform.WinRT)
            {
                TryPerformMigrationWinRT();
            }
            else if(iAppSettings.Version == 1)
            {
                TryPerformMigration();
                // This is set as soon as TryPerformMigration returns. Its file and parse failures
                // are logged rather than thrown, so a bad legacy file does not block the version
                // bump.
                iAppSettings.Version = 2;
            }
        }

        private void TryPerformMigrationWinRT()
        {
            try
            {
                // The task is waited on, so this method returns when the migration ends and the
                // catch blocks see exceptions thrown by the migration.
                var source = new CancellationTokenSource();
                var cancellationToken = source.Token;
                Task.Run(() => WinRTSettingsMigrationV1(cancellationToken), cancellationToken).Wait();
            }
            catch (AggregateException ex)
            {
                // GetBaseException logs the innermost cause. Handle with an always-true predicate
                // marks every inner exception as handled, so nothing is rethrown.
                iLog.Write("Exception while attempting to migrate settings: {0}", ex.GetBaseException());
                ex.Handle(_ => true);
            }
            catch (Exception ex)
            {
                iLog.Write("Exception while attempting to migrate settings: {0}", ex);
            }
        }

        private void WinRTSettingsMigrationV1(CancellationToken aCancellationToken)
        {
            // Every async call here is blocked on with .Result or Wait. This method runs on the
            // thread-pool task started by TryPerformMigrationWinRT.
            var localFolder = iFileSystem.CreateLocalApplicationStorage().Result;

            var optionsFileName = "Options.xml";

            // Check options file exists.
            if(localFolder.CheckExistsAsync(optionsFileName, aCancellationToken).Result != EFileSystemPresence.FileExists)
            {
                return;
            }

            iLog.Write("Legacy settings file found.");

            // Get the file and read it.
            var optionsFile = localFolder.GetFileAsync(optionsFileName, aCancellationToken).Result;
            var optionsFileContent = optionsFile.ReadAllTextAsync().Result;

            // Check that we've got content.
            if (String.IsNullOrEmpty(optionsFileContent))
            {
                iLog.Write("Legacy settings file contained no content.");
                return;
            }

            var settings = ReadSettings(optionsFileContent);

            // A file that is not valid XML arrives here as an empty map, because ReadSettings logs
            // and swallows the error; the file is then kept, not deleted.
            if (!settings.Any())
            {
                iLog.Write("Legacy settings file contained no settings.");
                return;
            }

            // The old file is deleted only after Migrate returns. An exception before this point
            // leaves the file in place, and the next launch tries again.
            Migrate(settings);

            iLog.Write("Migration complete.");

            // Delete the old settings file.
            optionsFile.DeleteAsync(aCancellationToken).Wait(aCancellationToken);

            iLog.Write("Legacy settings file deleted.");
        }

        private void TryPerformMigration()
        {
            // Playlist copying applies only on desktop and Mono.
            if (iSystemInfo.Platform == EPlatform.Desktop || iSystemInfo.Platform == EPlatform.Mono)
            {
                TryMigrateLocalPlaylistsV1();
            }

            // A missing or unreadable settings file gives null or empty content and skips settings
            // migration entirely.
            var settingsFileContent = ReadLegacyFile();
            if (!string.IsNullOrEmpty(settingsFileContent))
            {
                var settings = ReadSettings(settingsFileContent);
                Migrate(settings);
            }
        }

        internal string ReadLegacyFile()
        {
            try
            {
                return Task.Factory.StartNew(() =>
                {
                    var path = iUserDataPath;
                    if (iSystemInfo.Platform == EPlatform.Desktop ||
                        iSystemInfo.Platform == EPlatform.Mono)
                    {
                        // On desktop and Mono the "Linn/Kazoo" part of the user data path is
                        // replaced with "Kazoo", so …/Linn/Kazoo becomes …/Kazoo, with the
                        // separator supplied by Combine.
                        var kazooStorageName = iFileSystem.Combine("Linn", "Kazoo");
                        path = iFileSystem.Combine(path.Replace(kazooStorageName, "Kazoo"));
                    }
                    var fileName = iFileSystem.Combine(path, "Options.xml");

                    // Each async file call is wrapped in Task.Run and blocked on; a null file
                    // makes the method return null.
                    var file = Task.Run(async() => await iFileSystem.GetFileFromPathAsync(fileName, CancellationToken.None)).Result;

                    if (file != null)
                    {
                        return Task.Run(async () => await file.ReadAllTextAsync()).Result;
                    }

                    return null;
                }).Result;
            }
            catch (AggregateException ex)
            {
                // Exceptions inside the outer task surface through .Result as an
                // AggregateException. They are logged here and null is returned, so the caller
                // skips settings migration.
                iLog.Write("Exception reading legacy settings file: " + ex.GetBaseException());
                ex.Handle(_ => true);
                return null;
            }
        }

        private bool TryMigrateLocalPlaylistsV1()
        {
            Task task = Task.Run(async () =>
            {
                // The root is the user data path with "Linn/Kazoo" removed, so the old Kazoo/… and
                // new Linn/Kazoo/… playlist paths resolve against the same parent folder.
                var rootPath = iUserDataPath.Replace(iFileSystem.Combine("Linn", "Kazoo"), "");
                var rootFolder = await iFileSystem.GetFolderFromPathAsync(rootPath, CancellationToken.None);

                var oldPlaylistsLocation = iFileSystem.Combine("Kazoo", "Data", "belbetix.kazoo", "Playlists");
                var newPlaylistsLocation = iFileSystem.Combine("Linn", "Kazoo", "Data", "belbetix.kazoo", "Playlists");

                iLog.Write("TryMigrateLocalPlaylistsV1: from root:" + rootPath + "/" + oldPlaylistsLocation + " to " + rootPath + "/" + newPlaylistsLocation);

                //Only migrate if required
                if (await rootFolder.CheckExistsAsync(newPlaylistsLocation, CancellationToken.None) != EFileSystemPresence.FolderExists)
                {
                    // Files are copied only when the new folder is missing and the old one exists.
                    // Each file is read and written as text, and the old files are left in place.
                    if (await rootFolder.CheckExistsAsync(oldPlaylistsLocation, CancellationToken.None) == EFileSystemPresence.FolderExists)
                    {
                        var oldFolder = await rootFolder.GetFolderAsync(oldPlaylistsLocation, CancellationToken.None);
                        var newFolder = await rootFolder.CreateFolderAsync(newPlaylistsLocation, EFileSystemCollisionOption.ReplaceExisting, CancellationToken.None);

                        try
                        {
                            //Migrate all playlist files
                            foreach (var file in await oldFolder.GetFilesAsync(CancellationToken.None))
                            {
                                iLog.Write("TryMigrateLocalPlaylistsV1: Migrating playlist: " + file.Name);
                                var contents = await file.ReadAllTextAsync();
                                var newfile = await newFolder.CreateFileAsync(file.Name, EFileSystemCollisionOption.ReplaceExisting, CancellationToken.None);
                                await newfile.WriteAllTextAsync(contents);
                            }
                        }
                        catch
                        {
                            throw;
                        }
                    }
                    else
                    {
                        iLog.Write("TryMigrateLocalPlaylistsV1: Old Playlists location does not exist: " + rootPath + "/" + oldPlaylistsLocation);
                    }
                }
                else
                {
                    iLog.Write("TryMigrateLocalPlaylistsV1: New Playlists location exists: " + rootPath + "/" + newPlaylistsLocation);
                }
            });
            try
            {
                // Waiting turns any failure inside the task into an AggregateException, which is
                // logged below and makes the method return false. A failure part-way leaves the
                // new folder holding only some files, and because that folder now exists, later
                // runs skip the copy.
                task.Wait();
                return true;
            }
            catch (AggregateException ex)
            {
                iLog.Write("TryMigrateLocalPlaylistsV1: Exception migrating local playlists location: " + ex.GetBaseException());
                ex.Handle(_ => true);
                return false;
            }
        }

        internal IDictionary<string, string> ReadSettings(string aSettingsFileContents)
        {
            // Expects <Dictionary><Entry><Key/><Value/></Entry>…</Dictionary>. Malformed XML, a
            // missing root, Key or Value element, or a duplicate key is logged, and the entries
            // added so far are returned, so the map may be empty or partial.
            var settings = new Dictionary<string, string>();
            try
            {
                foreach (var setting in XDocument.Parse(aSettingsFileContents).Element("Dictionary").Elements("Entry").Select(e => new KeyValuePair<string, string>(e.Element("Key").Value, e.Element("Value").Value)))
                {
                    settings.Add(setting.Key, setting.Value);
                }
            }
            catch (Exception ex)
            {
                iLog.Write("Failed to migrate settings: ",ex);
            }

            return settings;
        }

        internal void Migrate(IDictionary<string, string> aOptions)
        {
            // One username entry supplies both the forename and the surname.
            iAppSettings.InstallId = Get(aOptions, "ohOsRunner.installId", iAppSettings.InstallId, s => s);
            iAppSettings.UserForename = Get(aOptions, "ohOsRunner.username", iAppSettings.UserForename, s => SplitName(s).Item1);
            iAppSettings.UserSurname = Get(aOptions, "ohOsRunner.username", iAppSettings.UserSurname, s => SplitName(s).Item2);
            iAppSettings.Email = Get(aOptions, "ohOsRunner.useremail", iAppSettings.Email, s => s);
            iAppSettings.Room = Get(aOptions, "kazoo.room", iAppSettings.Room, s => s);
            iAppSettings.TidalUsername = Get(aOptions, "kazoo.tidal.username", iAppSettings.TidalUsername, s => s);
            iAppSettings.QobuzUsername = Get(aOptions, "kazoo.qobuz.username", iAppSettings.QobuzUsername, s => s);
            iAppSettings.TuneInUsername = Get(aOptions, "kazoo.tunein.username", iAppSettings.TuneInUsername, s => s);
            iAppSettings.NextRegistrationContactDate = Get(aOptions, "kazoo.nextRegistrationContact", iAppSettings.NextRegistrationContactDate, MigrateNextRegistrationContact);
            iAppSettings.SelectedMediaServer = Get(aOptions, "kazoo.server", iAppSettings.SelectedMediaServer, MigrateMediaServerSetting);
            iAppSettings.AutoLock = Get(aOptions, "ohOsRunner.autolock", iAppSettings.AutoLock, MigrateAutoLockSetting);
            // uint.Parse and bool.Parse throw on text such as "abc", and Get then keeps the
            // current value. bool.Parse accepts "true" or "false" in any letter case.
            iAppSettings.Subnet = Get(aOptions, "kazoo.subnet", iAppSettings.Subnet, s => uint.Parse(s));
            iAppSettings.BetaUpdates = Get(aOptions, "ohOsRunner.beta", iAppSettings.BetaUpdates, s => bool.Parse(s));
            iAppSettings.SelectedTile = Get(aOptions, "kazoo.viewstate", iAppSettings.SelectedTile, MigrateSelectedTile);
        }

        /// <summary>
        /// Maps legacy CurrentSourceType names to tile names. A name not listed throws
        /// KeyNotFoundException in MigrateSelectedTile, which Get catches, leaving SelectedTile
        /// unchanged.
        /// </summary>
        static Dictionary<string, string> ksourceTileLookup = new Dictionary<string, string>
        {
            {"NONE", null}, //Technically the original ohOsRunner settings should never be 'NONE', just putting this here as a safeguard
            {"MUSICLIBRARY", "My Music"},
            {"PLAYLISTS", "My Playlists"},
            {"RADIO", "Radio"},
            {"TIDAL", "TIDAL"},
            {"QOBUZ", "Qobuz"},
            {"TUNEIN", "TuneIn"},
            {"EXTERNAL", "Inputs"}
        };
        string MigrateSelectedTile(string aSetting)
        {
            if (!string.IsNullOrEmpty(aSetting))
            {
                // The setting is JSON whose "Settings.MainTab" object holds CurrentSourceType,
                // e.g. {"Settings.MainTab":{"CurrentSourceType":"RADIO"}} gives "Radio". A missing
                // key, or a MainTab value that is not an object, throws, and Get catches it.
                var d = DeserializeToDictionary(aSetting);
                var app = d["Settings.MainTab"] as IDictionary<string, object>;
                var tabName = app["CurrentSourceType"].ToString();
                return ksourceTileLookup[tabName];
            }
            return iAppSettings.SelectedTile;
        }

        DateTime MigrateNextRegistrationContact(string aSetting)
        {
            if (!String.IsNullOrEmpty(aSetting))
            {
                // "r" is the RFC 1123 pattern, parsed with the invariant culture. Text in any
                // other format throws, and Get keeps the current date.
                return DateTime.ParseExact(aSetting, "r", System.Globalization.CultureInfo.InvariantCulture);
            }

            return iAppSettings.NextRegistrationContactDate;
        }

        EAutoLock MigrateAutoLockSetting(string aSetting)
        {
            // Legacy "WhenCharging" maps to WhileCharging; any other text, including null, keeps
            // the current value.
            switch (aSetting)
            {
                case "Always":
                    return EAutoLock.Always;
                case "Never":
                    return EAutoLock.Never;
                case "WhenCharging":
                    return EAutoLock.WhileCharging;
                default:
                    return iAppSettings.AutoLock;
            }
        }

        SelectedMediaServerSetting MigrateMediaServerSetting(string aSetting)
        {
            // Expects a <List> with exactly two <Entry> children, the id then the name. Any other
            // count keeps the current server; malformed XML throws into Get.
            var entries = XDocument.Parse(aSetting).Element("List").Elements("Entry");

            if (entries.Count() == 2)
            {
                return new SelectedMediaServerSetting
                {
                    Id = entries.ElementAt(0).Value,
                    Name = entries.ElementAt(1).Value
                };
            }

            return iAppSettings.SelectedMediaServer;
        }

        internal Tuple<string, string> SplitName(string aName)
        {
            if (!string.IsNullOrEmpty(aName))
            {
                // The last space-separated word becomes the surname and the rest the forename,
                // e.g. "A B C" gives ("A B", "C"). A single word gives (word, ""), and null or
                // empty gives two empty strings.
                var split = aName.Split(' ');

                if (split.Count() > 1)
                {
                    var forename = String.Join(" ", split.Take(split.Count() - 1));
                    var surname = split.Last();

                    return new Tuple<string, string>(forename, surname);
                }
                else
                {
                    return new Tuple<string, string>(aName, String.Empty);
                }
            }

            return new Tuple<string, string>(String.Empty, String.Empty);
        }

        private Dictionary<string, object> DeserializeToDictionary(string aJson)
        {
            var values = JsonConvert.DeserializeObject<Dictionary<string, object>>(aJson);
            var dict = new Dictionary<string, object>();
            foreach (var d in values)
            {
                // Nested objects are converted recursively through their JSON text, so
                // MigrateSelectedTile can index them as plain dictionaries. Arrays and scalars are
                // stored as Json.NET returns them.
                if (d.Value is JObject)
                {
                    dict.Add(d.Key, DeserializeToDictionary(d.Value.ToString()));
                }
                else
                {
                    dict.Add(d.Key, d.Value);
                }
            }
            return dict;
        }

        T Get<T>(IDictionary<string, string> aOptions, string aKey, T aDefault, Func<string, T> aParse)
        {
            // Returns aDefault when the key is absent or aParse throws; a parse failure is logged
            // with the key and its raw value.
            if (aOptions.ContainsKey(aKey))
            {
                try
                {
                    return aParse(aOptions[aKey]);
                }
                catch(Exception ex)
                {
                    iLog.Write(string.Format("Failed to parse setting: {0}:{1}", aKey, aOptions[aKey]), ex);
                }
            }

            return aDefault;
        }
    }
}
