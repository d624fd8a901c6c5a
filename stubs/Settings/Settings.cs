// Stand-in for peldevioSettings: typed settings kept as JSON in a file of the app's local storage
// (saved a short delay after each change, and on Dispose), and the secure store over them, which
// keeps its values AES-encrypted with a key of its own (the platform keystore's part).
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using CyreTro.Xen;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ohLog;

namespace peldevioSettings
{
    public interface ISettings
    {
        T GetValueOrDefault<T>(string aKey, T aDefault);
        void AddOrUpdateValue<T>(string aKey, T aValue);
        string ToJson { get; }
    }

    public interface ISecureSettings : ISettings
    {
        string GetValueOrDefaultDecrypted(string aKey, string aDefault);
        void AddOrUpdateValueEncrypted(string aKey, string aValue);
    }

    public class Settings : ISettings, IDisposable
    {
        private const string kFileName = "Settings.json";

        private readonly IFolder iFolder;
        private readonly ILog iLog;
        private readonly int iSaveDelayMs;
        private readonly JObject iValues;
        private readonly Timer iTimer;
        private readonly object iSaveLock = new object();
        private bool iDirty;

        public Settings(IFileSystem aFileSystem, ILog aLog, int aSaveDelayMs)
        {
            iLog = aLog;
            iSaveDelayMs = aSaveDelayMs;
            iFolder = aFileSystem.CreateLocalApplicationStorage().GetAwaiter().GetResult();
            iValues = Load();
            iTimer = new Timer(_ => Save());
        }

        public T GetValueOrDefault<T>(string aKey, T aDefault)
        {
            lock (iValues)
            {
                JToken value;
                return iValues.TryGetValue(aKey, out value) ? value.ToObject<T>() : aDefault;
            }
        }

        public void AddOrUpdateValue<T>(string aKey, T aValue)
        {
            lock (iValues)
            {
                iValues[aKey] = aValue == null ? JValue.CreateNull() : JToken.FromObject(aValue);
                iDirty = true;
            }
            iTimer.Change(iSaveDelayMs, Timeout.Infinite);
        }

        public string ToJson
        {
            get
            {
                lock (iValues)
                {
                    return iValues.ToString(Formatting.None);
                }
            }
        }

        public void Dispose()
        {
            iTimer.Dispose();
            Save();
        }

        private JObject Load()
        {
            try
            {
                if (iFolder.CheckExistsAsync(kFileName).GetAwaiter().GetResult() == EFileSystemPresence.FileExists)
                {
                    var text = iFolder.GetFileAsync(kFileName).GetAwaiter().GetResult().ReadAllTextAsync().GetAwaiter().GetResult();
                    // Text that looks like a date stays text; a DateTime value reads back from it all the same.
                    var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None };
                    return string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Load(reader);
                }
            }
            catch (Exception e)
            {
                iLog.Write("Settings: cannot read " + kFileName + ", starting empty: " + e.Message);
            }
            return new JObject();
        }

        private void Save()
        {
            lock (iSaveLock)
            {
                string text;
                lock (iValues)
                {
                    if (!iDirty)
                    {
                        return;
                    }
                    iDirty = false;
                    text = iValues.ToString();
                }
                try
                {
                    var file = iFolder.CreateFileAsync(kFileName, EFileSystemCollisionOption.ReplaceExisting).GetAwaiter().GetResult();
                    file.WriteAllTextAsync(text).GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    iLog.Write("Settings: cannot write " + kFileName + ": " + e.Message);
                }
            }
        }
    }

    /// <summary>
    /// Plain values pass to the settings beneath; encrypted ones are stored there as base64 of
    /// IV and AES-CBC cipher text. The key is made once and kept in its own file of local storage.
    /// </summary>
    public class SecureSettings : ISecureSettings
    {
        private const string kKeyFileName = "Settings.key";

        private readonly ISettings iSettings;
        private readonly byte[] iKey;

        public SecureSettings(ISettings aSettings, IFileSystem aFileSystem)
        {
            iSettings = aSettings;
            iKey = LoadKey(aFileSystem.CreateLocalApplicationStorage().GetAwaiter().GetResult());
        }

        public T GetValueOrDefault<T>(string aKey, T aDefault)
        {
            return iSettings.GetValueOrDefault(aKey, aDefault);
        }

        public void AddOrUpdateValue<T>(string aKey, T aValue)
        {
            iSettings.AddOrUpdateValue(aKey, aValue);
        }

        public string ToJson { get { return iSettings.ToJson; } }

        public void AddOrUpdateValueEncrypted(string aKey, string aValue)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = iKey;
                var iv = RandomNumberGenerator.GetBytes(16);
                var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(aValue), iv);
                var stored = new byte[iv.Length + cipher.Length];
                iv.CopyTo(stored, 0);
                cipher.CopyTo(stored, iv.Length);
                iSettings.AddOrUpdateValue(aKey, Convert.ToBase64String(stored));
            }
        }

        // A value that cannot be decrypted (made under another key) reads as the default.
        public string GetValueOrDefaultDecrypted(string aKey, string aDefault)
        {
            var stored = iSettings.GetValueOrDefault<string>(aKey, null);
            if (stored == null)
            {
                return aDefault;
            }
            try
            {
                var bytes = Convert.FromBase64String(stored);
                using (var aes = Aes.Create())
                {
                    aes.Key = iKey;
                    return Encoding.UTF8.GetString(aes.DecryptCbc(bytes.AsSpan(16), bytes.AsSpan(0, 16)));
                }
            }
            catch (Exception e) when (e is CryptographicException || e is FormatException || e is ArgumentException)
            {
                return aDefault;
            }
        }

        private static byte[] LoadKey(IFolder aFolder)
        {
            if (aFolder.CheckExistsAsync(kKeyFileName).GetAwaiter().GetResult() == EFileSystemPresence.FileExists)
            {
                return Convert.FromBase64String(aFolder.GetFileAsync(kKeyFileName).GetAwaiter().GetResult().ReadAllTextAsync().GetAwaiter().GetResult());
            }
            var key = RandomNumberGenerator.GetBytes(32);
            aFolder.CreateFileAsync(kKeyFileName, EFileSystemCollisionOption.ReplaceExisting).GetAwaiter().GetResult()
                .WriteAllTextAsync(Convert.ToBase64String(key)).GetAwaiter().GetResult();
            return key;
        }
    }
}
