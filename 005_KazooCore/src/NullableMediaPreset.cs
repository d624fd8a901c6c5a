/*
 * Wraps an optional media preset; HasValue holds exactly when Value is non-null, so the
 * parameterless constructor and a null argument both give an empty instance.
 */
using CyreTro.Os.App;

namespace Kazoo.Core
{
    public interface INullableMediaPreset : INullableValue<IMediaPreset>
    {
    }

    /// <summary>
    /// A source's preset, or none.
    /// </summary>
    public class NullableMediaPreset : INullableMediaPreset
    {
        public NullableMediaPreset()
        {
        }

        public NullableMediaPreset(IMediaPreset aValue)
        {
            Value = aValue;
        }

        public bool HasValue
        {
            get { return Value != null; }
        }

        public IMediaPreset Value { get; private set; }
    }
}
