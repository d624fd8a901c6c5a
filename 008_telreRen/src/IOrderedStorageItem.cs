/*
 * Fields every stored ordered item has: identity, update id, position, timestamps and version.
 */
using System;

namespace telreRen
{
    public interface IOrderedStorageItem
    {
        string Id { get; }
        string UpdateId { get; }
        uint Position { get; }
        DateTime Created { get; }
        DateTime LastModified { get; }
        Version Version { get; }
    }
}
