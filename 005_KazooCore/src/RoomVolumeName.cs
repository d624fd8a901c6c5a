namespace Kazoo.Core
{
    /// <summary>
    /// Names one volume control of a room: the room's own (the master) or one of its group's.
    /// </summary>
    public class RoomVolumeName
    {
        public RoomVolumeName()
        {
        }

        public RoomVolumeName(bool aIsMaster, string aName)
        {
            IsMaster = aIsMaster;
            Name = aName;
        }

        public bool IsMaster { get; set; }
        public string Name { get; set; }
    }
}
