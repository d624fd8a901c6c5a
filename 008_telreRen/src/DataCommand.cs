using System;

namespace telreRen
{
    /// <summary>
    /// Base Data Command
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class DataCommand<T> : IDataCommand<T>
    {
        /// <summary>
        /// Command ID
        /// </summary>
        public Guid Id { get; private set; }

        /// <summary>
        /// Command data
        /// </summary>
        public T Data { get; private set; }

        /// <summary>
        /// Command action
        /// </summary>
        public EDataAction Action { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="aData"></param>
        /// <param name="aAction"></param>
        public DataCommand(T aData, EDataAction aAction)
        {
            // Each command gets a new identity, so two commands carrying the same data are still
            // distinct commands.
            this.Id = Guid.NewGuid();
            this.Data = aData;
            this.Action = aAction;
        }
    }
}
