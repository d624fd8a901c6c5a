/*
 * Accepts a batch of commands and returns tasks tracking them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace telreRen
{
    public interface ICommandQueue : IDisposable
    {
        IEnumerable<Task> Send(IEnumerable<ICommand> aCommands);
    }
}
