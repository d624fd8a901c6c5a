/*
 * Holds one room, or null when built with the parameterless constructor.
 */
using CyreTro.Os.App;

namespace Kazoo.Core
{
    public class ModelRoom : IModelRoom
    {
        public ModelRoom()
        {
        }

        public ModelRoom(IStandardRoom aRoom)
        {
            Room = aRoom;
        }

        public IStandardRoom Room { get; private set; }
    }
}
