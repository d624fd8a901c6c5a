/*
 * Identifies a command by a Guid.
 */
using System;

namespace telreRen
{
    public interface ICommand
    {
        Guid Id { get; }
    }
}
