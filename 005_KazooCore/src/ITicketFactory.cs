using System;
using peldevioTicketing.Interfaces;

namespace Kazoo.Core
{
    /// <summary>
    /// Builds a support ticket from a request and submits it (TicketFactory, or the mocking
    /// server's MockTicketFactory).
    /// </summary>
    public interface ITicketFactory : IDisposable
    {
        void Create(TicketRequest aTicketRequest, Action<ITicketSubmission> aCallback);
    }
}
