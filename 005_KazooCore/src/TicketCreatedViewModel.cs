/*
 * Holds a ticket's type and id, which are supplied after construction, and exposes them read-only
 * for binding; CommandDone closes the view.
 */
namespace Kazoo.Core
{
    using System.Windows.Input;

    using MvvmCross.Platform;
    using MvvmCross.Core.ViewModels;

    using peldevioTicketing;

    using Kazoo.Core.ViewModels.Types;
    using Kazoo.Core.Models;

    public class TicketCreatedViewModel : SuspendableMvxViewModel
    {
        private readonly IModel iModel;

        public TicketCreatedViewModel(IModel aModel)
        {
            this.iModel = aModel;
        }

        private ETicketType iTicketType;
        private string iTicketId;

        /// <summary>
        /// MvvmCross calls Init with the navigation parameters after the constructor, so until then
        /// TicketId is null and TicketType holds its default value.
        /// </summary>
        public void Init(ETicketType aTicketType, string aTicketId)
        {
            this.iTicketType = aTicketType;
            this.iTicketId = aTicketId;
        }

        public string TicketId => this.iTicketId;

        public ETicketType TicketType => this.iTicketType;

        public ICommand CommandDone => new MvxCommand(() => this.Close(this));
    }
}
