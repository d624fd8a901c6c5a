namespace Kazoo.Core
{
    /// <summary>
    /// The audio quality shown for a track.
    /// </summary>
    public enum EQuality
    {
        EQ_Unknown,
        EQ_Low,
        EQ_Medium,
        EQ_High
    }
}
