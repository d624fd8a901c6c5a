namespace telreRen
{
    /// <summary>
    /// Command to create an item in storage
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public sealed class CommandCreate<T> : DataCommand<T>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="aData"></param>
        public CommandCreate(T aData) : base(aData, EDataAction.Create)
        {

        }
    }
}
