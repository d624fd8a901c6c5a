/*
 * Exception types for playlist operations. Every ValidationException subclass carries the
 * offending item in Item, so a handler can catch the shared generic base and still read what
 * failed. MediaDatumNotFoundException instead holds the datum that could not be resolved;
 * PlaylistsMediaEndpointSession.Browse raises it when no playlist matches the datum's key.
 */
using System;
using CyreTro.Os.App;

namespace telreRen
{
    public class MediaDatumNotFoundException : Exception
    {
        public MediaDatumNotFoundException(IMediaDatum aDatum)
        {
            Datum = aDatum;
        }

        public IMediaDatum Datum
        {
            get;
            private set;
        }
    }

    public abstract class ValidationException<T> : Exception
    {
        public ValidationException(T aItem)
        {
            Item = aItem;
        }

        public T Item
        {
            get;
            private set;
        }
    }

    public class ItemNullException<T> : ValidationException<T>
    {
        /// <summary>
        /// With no item to report, Item ends up as default(T), which is null for reference types.
        /// </summary>
        public ItemNullException()
            : base(default(T))
        {

        }
    }

    public class ItemIndexOutOfRangeException<T> : ValidationException<T>
    {
        public ItemIndexOutOfRangeException(T aItem)
            : base(aItem)
        {

        }
    }

    public class ItemAlreadyExistsException<T> : ValidationException<T>
    {
        public ItemAlreadyExistsException(T aItem)
            : base(aItem)
        {

        }
    }

    public class ItemNotFoundException<T> : ValidationException<T>
    {
        public ItemNotFoundException(T aItem)
            : base(aItem)
        {

        }
    }

    /// <summary>
    /// The item is always a command, so callers can catch this without naming a type argument.
    /// </summary>
    public class CommandNotFoundException : ValidationException<ICommand>
    {
        public CommandNotFoundException(ICommand aCommand)
            : base(aCommand)
        {
            
        }
    }

    public class InvalidItemException<T> : ValidationException<T>
    {
        public InvalidItemException(T aItem)
            : base(aItem)
        {

        }
    }
}
