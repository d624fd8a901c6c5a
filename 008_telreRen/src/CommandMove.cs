using CyreTro.Os.App;

namespace telreRen
{
    /// <summary>
    /// Command to move an item in storage
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public sealed class CommandMove<T> : DataCommand<T>, IMoveDataCommand<T> where T : IOrderedStorageItem
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="aData"></param>
        /// <param name="aTo"></param>
        public CommandMove(T aData, uint aTo) : base(aData, EDataAction.Move)
        {
            // Target index for the move; as an unsigned value it cannot be negative, and nothing
            // here checks it against the number of items.
            this.To = aTo;
        }

        /// <summary>
        /// Position to add to
        /// </summary>
        public uint To { get; private set; }
    }
}
