namespace Kazoo.Core
{
    /// <summary>
    /// What the volume indicator shows for the current room.
    /// </summary>
    public enum EVolumeState
    {
        EVS_Unavailable,
        EVS_Available,
        EVS_Mute
    }
}
