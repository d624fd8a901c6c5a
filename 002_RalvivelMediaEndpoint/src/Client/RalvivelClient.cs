using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using ohLog;
using CyreTro.MediaEndpoint.Support;
using Ralvivel.Objects;

namespace Ralvivel
{
    /// <summary>
    /// One catalogue service as one device sees it. The service keeps the device's sign-in, so the
    /// client holds no credentials: the root of the service tells whether the device is signed in
    /// (the root listing) or not (the login form). The root's "search" and "logout" entries give
    /// the search and sign-out addresses and are not part of the browse tree; the logout entry is
    /// titled with the signed-in account. The first look at the root starts at construction.
    /// </summary>
    public class RalvivelClient : IRalvivelClient
    {
        private readonly ILog log;
        private readonly RalvivelRestApi api;
        private readonly CancellationTokenSource cancellationTokenSource;
        private readonly BehaviorSubject<string> observableUsername;
        private readonly BehaviorSubject<ERalvivelServiceState> observableState;

        private IForm loginForm;
        private string searchUrl;
        private string logoutUrl;

        public RalvivelClient(string serviceId, RalvivelRestApi api, ILog log)
            : this(serviceId, serviceId, api, log)
        {
        }

        public RalvivelClient(string serviceId, string serviceEndpoint, RalvivelRestApi api, ILog log)
        {
            this.ServiceId = serviceId;
            this.ServiceEndpoint = serviceEndpoint;
            this.api = api;
            this.log = log;

            this.cancellationTokenSource = new CancellationTokenSource();
            this.observableUsername = new BehaviorSubject<string>(string.Empty);
            this.observableState = new BehaviorSubject<ERalvivelServiceState>(ERalvivelServiceState.NotStarted);

            this.Start();
        }

        public string DeviceId => this.api.DeviceDescription.Id;

        public string ServiceId { get; }

        /// <summary>
        /// The root's address below the service's base address.
        /// </summary>
        public string ServiceEndpoint { get; }

        public IObservable<string> CurrentUsername => this.observableUsername;

        public IObservable<ERalvivelServiceState> State => this.observableState;

        private async void Start()
        {
            this.MoveTo(ERalvivelServiceState.Starting);
            try
            {
                await this.GetRootBrowseTree(this.cancellationTokenSource.Token);
            }
            catch (RestAuthenticationError)
            {
                // Signed out: the state is already NoCredentials.
            }
            catch (Exception e)
            {
                if (!this.cancellationTokenSource.IsCancellationRequested)
                {
                    this.log.With(nameof(RalvivelClient), nameof(Start)).Write("Failed to reach the catalogue service.", e);
                    this.MoveTo(ERalvivelServiceState.SubscriptionError);
                }
            }
        }

        public async Task<IReadOnlyList<IRalvivelObject>> GetRootBrowseTree(CancellationToken cancellationToken)
        {
            var root = this.Apply(await this.Read(this.ServiceEndpoint, cancellationToken)).AsListing();
            return root.BrowseContent.Entries.Where(x => !x.IsSearchEndpoint() && !x.IsLogoutEndpoint()).ToList();
        }

        public Task<IRalvivelObject> GetObject(string objectUrl, CancellationToken cancellationToken)
        {
            return this.Read(objectUrl, cancellationToken);
        }

        public Task<IRalvivelObject> GetContainerContents(string containerUrl, CancellationToken cancellationToken)
        {
            return this.Read(containerUrl, cancellationToken);
        }

        public Task<IRalvivelObject> SearchAlbums(string query, CancellationToken cancellationToken) => this.Search("albums", query, cancellationToken);

        public Task<IRalvivelObject> SearchArtists(string query, CancellationToken cancellationToken) => this.Search("artists", query, cancellationToken);

        public Task<IRalvivelObject> SearchPlaylists(string query, CancellationToken cancellationToken) => this.Search("playlists", query, cancellationToken);

        public Task<IRalvivelObject> SearchTracks(string query, CancellationToken cancellationToken) => this.Search("tracks", query, cancellationToken);

        public Task<IRalvivelObject> SearchRadio(string query, CancellationToken cancellationToken) => this.Search("radios", query, cancellationToken);

        /// <summary>
        /// True unless the service answers with an error.
        /// </summary>
        public async Task<bool> MakeFavouriteRequest(string favouriteUrl, CancellationToken cancellationToken)
        {
            try
            {
                await this.Read(favouriteUrl, cancellationToken);
                return true;
            }
            catch (RestError)
            {
                return false;
            }
        }

        public Task<IRalvivelObject> MakePlaylistRequest(string playlistUrl, CancellationToken cancellationToken)
        {
            return this.Read(playlistUrl, cancellationToken);
        }

        /// <summary>
        /// Fills in the service's login form: text fields take the user name, password fields the
        /// password, the others keep their values. A device signed in to another account is signed
        /// out first. False, and InvalidCredentials, when the service turns the details down.
        /// </summary>
        public async Task<bool> Login(string username, string password)
        {
            var cancellationToken = this.cancellationTokenSource.Token;
            if (this.loginForm == null)
            {
                await this.Logout();
            }

            var form = this.loginForm;
            if (form == null)
            {
                throw new NotSupportedException(this.ServiceId + " has no sign-in.");
            }

            var fields = form.FormFields.Select(f => new KeyValuePair<string, string>(f.ParameterId,
                f.Type == EFormFieldType.Text ? username : f.Type == EFormFieldType.Password ? password : f.PrefillValue));
            var reply = this.Apply(await this.api.Post(form.PostUrl, fields, cancellationToken));
            return reply.IsRootListing();
        }

        public async Task Logout()
        {
            var cancellationToken = this.cancellationTokenSource.Token;
            if (this.logoutUrl == null)
            {
                try
                {
                    await this.GetRootBrowseTree(cancellationToken);
                }
                catch (RestAuthenticationError)
                {
                    return;
                }
            }

            if (this.logoutUrl != null)
            {
                this.Apply(await this.api.Get(this.logoutUrl, cancellationToken));
            }
        }

        private async Task<IRalvivelObject> Search(string kind, string query, CancellationToken cancellationToken)
        {
            if (this.searchUrl == null)
            {
                await this.GetRootBrowseTree(cancellationToken);
            }
            return await this.Read($"{this.searchUrl}/{kind}?q={Uri.EscapeDataString(query)}", cancellationToken);
        }

        /// <summary>
        /// A login form in place of what was asked for means the device is signed out; an error
        /// object fails the request with its message.
        /// </summary>
        private async Task<IRalvivelObject> Read(string url, CancellationToken cancellationToken)
        {
            var reply = await this.api.Get(url, cancellationToken);
            if (reply.IsLoginForm())
            {
                this.Apply(reply);
                throw new RestAuthenticationError();
            }
            if (reply.Type == ERalvivelObjectType.Error)
            {
                throw new RestError(reply.AsError().Message, null);
            }
            return reply;
        }

        /// <summary>
        /// Takes the sign-in state from a reply that shows it: the login form, the root listing,
        /// or an authentication error.
        /// </summary>
        private IRalvivelObject Apply(IRalvivelObject reply)
        {
            if (reply.IsLoginForm())
            {
                this.loginForm = reply.AsForm();
                this.searchUrl = null;
                this.logoutUrl = null;
                this.SetUsername(string.Empty);
                this.MoveTo(ERalvivelServiceState.NoCredentials);
            }
            else if (reply.IsRootListing())
            {
                var entries = reply.AsListing().BrowseContent?.Entries ?? new IRalvivelObject[0];
                var logout = entries.FirstOrDefault(x => x.IsLogoutEndpoint())?.AsDirectory();
                this.loginForm = null;
                this.searchUrl = entries.FirstOrDefault(x => x.IsSearchEndpoint())?.AsDirectory().Url;
                this.logoutUrl = logout?.Url;
                this.SetUsername(logout?.Title ?? string.Empty);
                this.MoveTo(ERalvivelServiceState.Available);
            }
            else if (reply.IsAuthenticationError())
            {
                this.MoveTo(ERalvivelServiceState.InvalidCredentials);
            }
            return reply;
        }

        private void SetUsername(string username)
        {
            if (!this.cancellationTokenSource.IsCancellationRequested)
            {
                this.observableUsername.OnNext(username);
            }
        }

        private void MoveTo(ERalvivelServiceState state)
        {
            if (!this.cancellationTokenSource.IsCancellationRequested)
            {
                this.observableState.OnNext(state);
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.cancellationTokenSource.Cancel();
                this.observableUsername.Dispose();
                this.observableState.Dispose();
            }
        }
    }
}
