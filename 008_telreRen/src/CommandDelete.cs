namespace telreRen
{
    /// <summary>
    /// Command to delete an item from storage
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public sealed class CommandDelete<T> : DataCommand<T>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="aData"></param>
        public CommandDelete(T aData) : base(aData, EDataAction.Delete)
        {
            
        }
    }
}
