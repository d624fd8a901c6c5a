using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CyreTro.Os.App
{
    /// <summary>
    /// A player's configuration keys ("ProductRoom", "Source&lt;name&gt;Name", "Source&lt;name&gt;Visible",
    /// "&lt;service&gt;Enabled" ...), each value read and written as text.
    /// </summary>
    public interface IProxyConfigApp : IDisposable
    {
        Task<IEnumerable<IConfigurationKeyValue>> GetKeys();
        Task<string> GetValue(string aKey);
        Task SetValue(string aKey, string aValue);
    }

    /// <summary>
    /// A key and what it takes: a text key has StringValueMetadata, an enumerated one
    /// EnumValueMetadata; the other is null.
    /// </summary>
    public interface IConfigurationKeyValue
    {
        string Key { get; }
        bool RequiresReboot { get; }
        IEnumValueMetadata EnumValueMetadata { get; }
        IStringValueMetadata StringValueMetadata { get; }
    }

    public interface IEnumValueMetadata
    {
        IEnumerable<int> Values { get; }
    }

    public interface IStringValueMetadata
    {
        int MinLength { get; }
        int MaxLength { get; }
    }
}
