/*
 * Drives a support-request form whose name, email and comment fields are revalidated on every
 * edit. UpdateState folds field validity, an in-flight request and the last submission result into
 * one ESubmitTicketState that the view binds to. Submitting sends the trimmed comments and the
 * ticket type from Init to the model's ticket factory. On success it asks each room group tagged
 * Debug to upload its device log under the new ticket id and then opens the ticket-created screen;
 * on failure it publishes an error notification. Watchers created in the constructor keep the
 * group list and upload endpoint current until Dispose releases them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Input;
using peldevioTicketing;
using peldevioTicketing.Interfaces;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using MvvmCross.Plugins.Messenger;
using CyreTro.Os.App;

namespace Kazoo.Core
{
    public class SubmitTicketViewModel : ViewModels.Types.SuspendableMvxViewModel, IDisposable
    {
        /// <summary>
        /// Invalid means some field fails validation, CanSubmit and SubmitFailed both allow a
        /// submission, Submitting covers the in-flight request, and Submitted follows a successful
        /// result.
        /// </summary>
        public enum ESubmitTicketState
        {
            Invalid,
            CanSubmit,
            Submitting,
            SubmitFailed,
            Submitted,
        }

        public SubmitTicketViewModel(IModel aModel)
        {
            // Its token is passed to each debug proxy creation in SendDeviceLog.
            cancelTokenSource = new CancellationTokenSource();
            // Keeps the latest device-log upload endpoint, which SendDeviceLog reads when a
            // submission succeeds.
            endpointsWatcher = aModel.FeedOverrides.CreateWatcher(feed =>
            {
                deviceSubmissionEndpoint = feed.DeviceSubmissionEndpoint;
            });

            iDisposeHandler = new DisposeHandler();
            iModel = aModel;

            // Starts empty so that SendDeviceLog iterates nothing until a room's groups arrive.
            iGroups = new List<ITopologyGroup>();

            // On each room change the previous group watcher is released before a new one is
            // attached, so later group lists come only from the current room; when there is no
            // room, the last list received is kept.
            iRoomWatcher = iModel.Room.CreateWatcher(r =>
            {
                if (iGroupWatcher != null)
                {
                    iGroupWatcher.Dispose();
                    iGroupWatcher = null;
                }

                if (r.Room != null)
                {
                    iGroupWatcher = r.Room.Groups.CreateWatcher(g =>
                    {
                        iGroups = g;
                    });
                }
            });

            // Names and email are prefilled from stored settings, but comments always start empty,
            // so the initial state is Invalid until a comment is typed.
            iEmail = aModel.Settings.Email;
            iForename = aModel.Settings.UserForename;
            iSurname = aModel.Settings.UserSurname;
            iComments = String.Empty;

            RaisePropertyChanged(() => Forename);
            RaisePropertyChanged(() => Surname);
            RaisePropertyChanged(() => Email);
            RaisePropertyChanged(() => Comments);

            RaisePropertyChanged(() => ForenameMaxLength);
            RaisePropertyChanged(() => SurnameMaxLength);
            RaisePropertyChanged(() => EmailMaxLength);
            RaisePropertyChanged(() => CommentsMaxLength);

            UpdateState();
        }

        public void Init(ETicketType aTicketType)
        {
            // This type goes into every TicketRequest built by CommandSubmitTicket and is passed
            // on to the ticket-created screen.
            iTicketType = aTicketType;
        }

        public ETicketType TicketType
        {
            get
            {
                return iTicketType;
            }
        }

        // Forename() - bindable - get/set
        // Gets or sets supplied forename for value type (Model.Settings class)
        // Ticket result  fields set to null
        // Clears last error
        // Updates state
        public string Forename
        {
            get
            {
                return iForename;
            }
            set
            {
                // Trimming happens before the change check, so adding only surrounding spaces
                // changes neither the value nor the stored setting; null stays null.
                value = value?.Trim();
                if (iForename != value)
                {
                    iForename = value;
                    iModel.Settings.UserForename = value;
                    RaisePropertyChanged(() => Forename);
                }

                // This runs even when the value did not change, so any edit after a submission
                // drops the old result, empties FailureMessage and, if all fields are valid,
                // returns the state to CanSubmit.
                iTicketResult = null;
                UpdateState();
            }
        }

        // ForenameValid() - bindable - set
        // Sets forename state
        // Can only be set by UpdateState()
        public bool ForenameValid
        {
            get
            {
                return iForenameValid;
            }
            set
            {
                iForenameValid = value;
                RaisePropertyChanged(() => ForenameValid);
            }
        }

        public uint ForenameMaxLength
        {
            get
            {
                return kMaxForenameLength;
            }
        }

        // Surname() - bindable - get/set
        // Gets or sets supplied surname value
        // Ticket result  fields set to null
        // Clears last error
        // Updates state
        public string Surname
        {
            get
            {
                return iSurname;
            }
            set
            {
                // Follows the same trim-then-compare rule as Forename; the stored surname setting
                // is written only on a real change.
                value = value?.Trim();
                if (iSurname != value)
                {
                    iSurname = value;
                    iModel.Settings.UserSurname = value;
                    RaisePropertyChanged(() => Surname);
                }

                iTicketResult = null;
                UpdateState();
            }
        }

        // SurnameValid() - bindable - set
        // Sets surname state
        // Can only be set by UpdateState()
        public bool SurnameValid
        {
            get
            {
                return iSurnameValid;
            }
            set
            {
                iSurnameValid = value;
                RaisePropertyChanged(() => SurnameValid);
            }
        }

        public uint SurnameMaxLength
        {
            get
            {
                return kMaxSurnameLength;
            }
        }

        // Email() - bindable - get/set
        // Gets or sets supplied Email value
        // Ticket result  fields set to null
        // Clears last error
        // Updates state
        public string Email
        {
            get
            {
                return iEmail;
            }
            set
            {
                // Follows the same trimming as the name fields; the stored email setting is
                // written only on a real change.
                value = value?.Trim();
                if (iEmail != value)
                {
                    iEmail = value;
                    iModel.Settings.Email = value;
                    RaisePropertyChanged(() => Email);
                }

                iTicketResult = null;
                UpdateState();
            }
        }

        // EmailValid() - bindable - set
        // Sets email state
        // Can only be set by UpdateState()
        public bool EmailValid
        {
            get
            {
                return iEmailValid;
            }
            set
            {
                iEmailValid = value;
                RaisePropertyChanged(() => EmailValid);
            }
        }

        public uint EmailMaxLength
        {
            get
            {
                return kMaxEmailLength;
            }
        }

        // Comments() - bindable - get/set
        // Gets or sets supplied Comments value
        // Ticket result fields set to null
        // Clears last error
        // Updates state
        public string Comments
        {
            get
            {
                return iComments;
            }
            set
            {
                // The comment text is not trimmed here, so its length check counts surrounding
                // whitespace, while the request sends the trimmed text.
                if (iComments != value)
                {
                    iComments = value;
                    RaisePropertyChanged(() => Comments);
                }

                iTicketResult = null;
                UpdateState();
            }
        }

        public uint CommentsMaxLength
        {
            get
            {
                return kMaxCommentsLength;
            }
        }

        // CommentsValid() - bindable - set
        // Sets comments state
        // Can only be set by UpdateState()
        public bool CommentsValid
        {
            get
            {
                return iCommentsValid;
            }
            set
            {
                iCommentsValid = value;
                RaisePropertyChanged(() => CommentsValid);
            }
        }

        // FailureMessage() - bindable - get
        // Returns last internal/external submission failure text.
        public string FailureMessage
        {
            get
            {
                // When there is no result, either because none has arrived or because an edit or a
                // new submission cleared it, the message is empty.
                if (iTicketResult == null)
                {
                    return string.Empty;
                }
                return iTicketResult.Message;
            }
        }

        // State() - bindable - get
        // Returns current submit state
        public ESubmitTicketState State
        {
            get
            {
                return iState;
            }
        }

        private void SendDeviceLog(string aTicketId)
        {
            // The assertion checks that this runs on the model's watchable thread.
            iModel.WatchableThread.Assert();
            foreach (var group in iGroups)
            {
                // Only groups carrying the Debug attribute get a proxy and a log upload request;
                // all other groups are skipped.
                if (group.Attributes.Contains("Debug"))
                {
                    group.Device.Create<IProxyDebug>(p =>
                    {
                        // The payload carries the current upload endpoint under uri and the ticket
                        // id under id.
                        var jsonObj = new JsonObject();
                        jsonObj.Add("uri", deviceSubmissionEndpoint);
                        jsonObj.Add("id", new JsonString(aTicketId));

                        var data = jsonObj.Serialise();
                        iModel.Log.With("data", data).With("udn", group.Device.Udn).Write("SendLog from DS");

                        p.SendLog(data).ContinueWith(t =>
                        {
                            // The continuation runs whether SendLog succeeded or failed, and it
                            // disposes the proxy back on the watchable thread.
                            iModel.WatchableThread.Schedule(() => p.Dispose());
                        });
                    }, cancelTokenSource.Token);
                }
            }
        }

        private void UpdateState()
        {
            // Invalid fields take priority over a pending request or a result. For example, valid
            // fields, no pending request and a result with Succeeded false give SubmitFailed,
            // which CanSubmit still treats as submittable.
            if (!Validate())
            {
                iState = ESubmitTicketState.Invalid;
            }
            else if (iPendingRequest)
            {
                iState = ESubmitTicketState.Submitting;
            }
            else if (iTicketResult == null)
            {
                iState = ESubmitTicketState.CanSubmit;
            }
            else
            {
                iState = iTicketResult.Succeeded ? ESubmitTicketState.Submitted : ESubmitTicketState.SubmitFailed;
            }

            RaisePropertyChanged(() => State);
            RaisePropertyChanged(() => FailureMessage);
            RaisePropertyChanged(() => CanSubmit);

            // The command is created only on the first read of CommandSubmitTicket, so it can be
            // null here; when it exists, its CanExecute is re-queried against CanSubmit.
            if (iCommandSubmitTicket != null)
            {
                iCommandSubmitTicket.RaiseCanExecuteChanged();
            }
        }

        private bool Validate()
        {
            // The non-short-circuit & runs every validator, so all four Valid flags are refreshed
            // even when an earlier field fails.
            return ValidateEmail() & ValidateForename() & ValidateSurname() & ValidateComments();
        }

        private bool ValidateEmail()
        {
            EmailValid = !string.IsNullOrEmpty(Email) && Email.Length <= kMaxEmailLength && Regex.IsMatch(Email, kEmailRegex, RegexOptions.IgnoreCase);
            return EmailValid;
        }

        private bool ValidateForename()
        {
            // A forename passes when it is non-empty and at most 64 characters after the setter's
            // trim.
            ForenameValid = !string.IsNullOrEmpty(Forename) && Forename.Length <= kMaxForenameLength;
            return ForenameValid;
        }

        private bool ValidateSurname()
        {
            SurnameValid = !string.IsNullOrEmpty(Surname) && Surname.Length <= kMaxSurnameLength;
            return SurnameValid;
        }

        private bool ValidateComments()
        {
            CommentsValid = !string.IsNullOrEmpty(Comments) && Comments.Length <= kMaxCommentsLength;
            return CommentsValid;
        }


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The group watcher is null if no room ever arrived, hence the check; the endpoint and
            // room watchers are always assigned in the constructor.
            if (disposing && !disposed) {
                disposed = true;
                endpointsWatcher.Dispose();
                iDisposeHandler.Dispose();
                iRoomWatcher.Dispose();
                if (iGroupWatcher != null)
                {
                    iGroupWatcher.Dispose();
                    iGroupWatcher = null;
                }

                cancelTokenSource.Dispose();
            }
        }

        // CanSubmit() - bindable - get
        // Returns true is the view model is in a valid state to submit or re-summit a support request.
        public bool CanSubmit
        {
            get
            {
                return iState == ESubmitTicketState.CanSubmit || iState == ESubmitTicketState.SubmitFailed;
            }
        }

        // CommandSubmitTicket() - bindable - get
        // Command to submit a support request.
        public ICommand CommandSubmitTicket
        {
            get
            {
                // The command is built once and cached so that UpdateState signals CanExecute
                // changes on the same instance the view is bound to.
                if (iCommandSubmitTicket == null)
                {
                    iCommandSubmitTicket = new MvxCommand(
                         () =>
                         {
                             Do.Assert(State == ESubmitTicketState.CanSubmit || State == ESubmitTicketState.SubmitFailed);

                             Do.Assert(!iPendingRequest);

                             // Marking the request pending and clearing the old result before
                             // UpdateState moves the state to Submitting, which makes CanSubmit
                             // false and disables the command while the request runs.
                             iPendingRequest = true;
                             iTicketResult = null;
                             UpdateState();

                             Do.Assert(!string.IsNullOrEmpty(iComments));
                             Do.Assert(State == ESubmitTicketState.Submitting);

                             // Only the trimmed comments and the ticket type go into the request;
                             // the name and email are validated and saved to settings but not
                             // copied into it.
                             var req = new TicketRequest{
                                 Comments = iComments.Trim(), 
                                 TicketType = iTicketType
                             };
                             iModel.TicketFactory.Create(req, result =>
                             {
                                 // The pending flag and result are set outside WhenNotDisposed,
                                 // while the state refresh, device logs, navigation and
                                 // notification run inside it.
                                 Do.Assert(iPendingRequest);

                                 iPendingRequest = false;
                                 iTicketResult = result;

                                 iDisposeHandler.WhenNotDisposed(() =>
                                 {
                                     UpdateState();

                                     if (result.Succeeded)
                                     {
                                         // Device logs are requested under the result's ticket id
                                         // before the confirmation screen is shown.
                                         SendDeviceLog(iTicketResult.TicketId);
                                         ShowViewModel<TicketCreatedViewModel>(new { aTicketType = iTicketType, aTicketId = result.TicketId });
                                     }
                                     else
                                     {
                                         // The failure text goes into the notification and stays
                                         // readable through FailureMessage, and the state is now
                                         // SubmitFailed, so the user can retry.
                                         Mvx.Resolve<IMvxMessenger>().Publish(new MessageNotification(this, EMessageNotificationType.Error, EMessageNotification.SubmitTicketFailed, result.Message));
                                     }
                                 });
                             });
                         },
                         () => CanSubmit);
                }

                return iCommandSubmitTicket;
            }
        }

        private readonly DisposeHandler iDisposeHandler;

        private readonly IDisposable iRoomWatcher;
        private IDisposable iGroupWatcher;

        /// <summary>
        /// The group watcher replaces this list wholesale, and only SendDeviceLog reads it.
        /// </summary>
        private IEnumerable<ITopologyGroup> iGroups;

        private readonly IModel iModel;

        private ETicketType iTicketType;
        private string iComments;
        private bool iCommentsValid;
        private string iForename;
        private bool iForenameValid;
        private string iSurname;
        private bool iSurnameValid;
        private string iEmail;
        private bool iEmailValid;
        /// <summary>
        /// This is true from the moment the submit command runs until the ticket factory callback
        /// delivers a result.
        /// </summary>
        private bool iPendingRequest;
        /// <summary>
        /// Holds the last submission outcome, or null when none exists or an edit cleared it; it
        /// decides between Submitted and SubmitFailed and supplies FailureMessage.
        /// </summary>
        private ITicketSubmission iTicketResult;
        private ESubmitTicketState iState;
        private MvxCommand iCommandSubmitTicket;

        private const string kEmailRegex = ".+@.+\\..+";

        /// <summary>
        /// These limits are exposed to the view through the MaxLength properties and checked again
        /// by the validators.
        /// </summary>
        private const uint kMaxCommentsLength = 512;
        private const uint kMaxEmailLength = 256;
        private const uint kMaxForenameLength = 64;
        private const uint kMaxSurnameLength = 64;
        /// <summary>
        /// The endpoints watcher writes this value, and SendDeviceLog reads it for each payload.
        /// </summary>
        private string deviceSubmissionEndpoint;
        private readonly IDisposable endpointsWatcher;
        private readonly CancellationTokenSource cancelTokenSource;
        private bool disposed;
    }
}
