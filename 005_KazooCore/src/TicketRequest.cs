using peldevioTicketing;

namespace Kazoo.Core
{
    /// <summary>
    /// Holds the ticket type and free-text comments that Create copies into a new ticket.
    /// </summary>
    public class TicketRequest
    {
        public ETicketType TicketType { get; set; }

        public string Comments { get; set; }
    }
}
