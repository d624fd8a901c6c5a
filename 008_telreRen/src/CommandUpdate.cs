namespace telreRen
{
    /// <summary>
    /// Command to update an item in storage
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public sealed class CommandUpdate<T> : DataCommand<T>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="aData"></param>
        public CommandUpdate(T aData) : base(aData, EDataAction.Update)
        {

        }
    }
}
