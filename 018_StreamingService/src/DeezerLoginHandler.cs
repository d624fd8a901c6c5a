using System;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Threading;

using ohLog;

using Ralvivel;
using Ralvivel.Objects;
using StreamingService.Ralvivel;

namespace StreamingService
{
    /// <summary>
    /// Wraps the Ralvivel login and adds " (Deezer Free)" after the user name when the account is
    /// free tier. The tier is read from the Flow folder each time the state becomes LoggedIn.
    /// </summary>
    internal class DeezerLoginHandler : RalvivelLoginHandler
    {
        private const string        kFreemiumMessage = "(Deezer Free)";
        private const string        kFlowFolderId = "flow";

        private readonly ILog       log;
        private readonly IRalvivelClient client;

        private readonly IDisposable usernameSubscription;
        private readonly IDisposable loginStateSubscription;

        /// <summary>
        /// Starts out empty, so subscribers get a value before any login.
        /// </summary>
        private readonly BehaviorSubject<string> observableUsername;

        private bool                disposed;
        private bool                isFreemiumAccount;
        private string              currentUsername;

        private CancellationTokenSource tokenSource;

        public DeezerLoginHandler(IRalvivelClient client, UsernamePasswordBackedEndpointFactory endpointFactory, ILog log)
            : base(client, endpointFactory)
        {
            this.log            = log;
            this.client         = client;
            this.disposed       = false;

            observableUsername  = new BehaviorSubject<string>(string.Empty);
            // DistinctUntilChanged stops a republish of the same name from rebuilding the display
            // text.
            usernameSubscription= base.CurrentUsername.DistinctUntilChanged().Subscribe(OnUsernameChanged);
            loginStateSubscription = State.DistinctUntilChanged().Subscribe(OnLoginStateChanged);
        }

        /// <summary>
        /// Hides the base name stream, so consumers see the name with the free-tier suffix added.
        /// </summary>
        public override IObservable<string> CurrentUsername => observableUsername;

        private void OnUsernameChanged(string newUsername)
        {
            currentUsername = newUsername;
            UpdateUsername();
        }

        private void UpdateFreemiumAccountState(bool isFreemium)
        {
            isFreemiumAccount = isFreemium;
            UpdateUsername();
        }

        /// <summary>
        /// Builds the shown name from the latest name and tier flags, e.g. "alice" on a free
        /// account gives "alice (Deezer Free)". A null name gives an empty string or " (Deezer
        /// Free)".
        /// </summary>
        private void UpdateUsername()
        {
            var sb = new StringBuilder(512);

            sb.Append(currentUsername);

            // Deezer users can have both a free account (with shuffle enabled) or a premium account (with shuffle
            // disabled). Add the freemium descriptor so user can see they have a free account and understand why
            // shuffle isn't available (see KIN-3302).
            if (isFreemiumAccount)
            {
                sb.Append(' ');
                sb.Append(kFreemiumMessage);
            }

            observableUsername.OnNext(sb.ToString());
        }

        /// <summary>
        /// async void, so exceptions must not escape: everything after the first await is inside
        /// the try. Each state change cancels the previous lookup, so a late result from an older
        /// login cannot set the flag.
        /// </summary>
        private async void OnLoginStateChanged(EUsernamePasswordLoginState loginState)
        {
            if (tokenSource != null)
            {
                tokenSource.Cancel();
                tokenSource.Dispose();
                tokenSource = null;
            }

            tokenSource = new CancellationTokenSource();

            // Any state other than LoggedIn clears the flag at once, so the suffix never survives
            // a logout.
            if (loginState != EUsernamePasswordLoginState.LoggedIn)
            {
                // When we become logged out reset freemium descriptor.
                UpdateFreemiumAccountState(false);
                return;
            }

            var cancellationToken = tokenSource.Token;

            try
            {
                // SingleOrDefault throws when more than one root item has the id "flow". That
                // exception is caught and logged below, and the flag stays unchanged.
                var flowFolder = (await client.GetRootBrowseTree(cancellationToken)).SingleOrDefault(x => x.ItemId == kFlowFolderId);

                if (flowFolder is null || flowFolder.Type != ERalvivelObjectType.Program || cancellationToken.IsCancellationRequested)
                {
                    // User has loaded a page that has no Flow folder at root level, or they have started browsing elsewhere or
                    // the token has been cancelled due to state change. Just drop the result.
                    return;
                }

                var flowProgram = flowFolder.AsProgram();
                var accountTypeObject = await client.GetContainerContents(flowProgram.Url, cancellationToken);

                if (accountTypeObject is null || accountTypeObject.Type != ERalvivelObjectType.Program || cancellationToken.IsCancellationRequested)
                {
                    // User has loaded a page that has no account type folder, or they have started browsing elsewhere or
                    // the token has been cancelled due to state change. Just drop the result.
                    return;
                }

                var accountTypeFolder = accountTypeObject.AsProgram();
                // A fixed number of skips is the signal for a free account.
                UpdateFreemiumAccountState(accountTypeFolder.HasFixedNumberOfSkips);
            }
            catch (Exception e)
            {
                // Disposing cancels the token, so the exceptions that follow are expected and are
                // not logged.
                if (!disposed)
                {
                    log.With(logNamespace: nameof(DeezerLoginHandler), method: nameof(OnLoginStateChanged)).Write("Failed to detect account type of the currently logged in user.", e);
                }
            }
        }

        /// <summary>
        /// Subscriptions are disposed before the subject, so no update reaches a disposed
        /// BehaviorSubject. The pending lookup is cancelled last.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                disposed = true;

                loginStateSubscription?.Dispose();
                usernameSubscription?.Dispose();
                observableUsername?.Dispose();

                if (tokenSource != null)
                {
                    tokenSource.Cancel();
                    tokenSource.Dispose();
                    tokenSource = null;
                }
            }

            base.Dispose(disposing);
        }
    }
}
