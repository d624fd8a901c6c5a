// Stand-in for a player's streaming-service and cloud services (a host): the credentials service
// (for each service id the user name and password it keeps, logging in with the service, logging
// out, clearing, enabling; the last login error as status and what it keeps for the service once
// logged in as data), the OAuth service (the service ids it supports, the tokens it holds for each,
// setting and clearing them), the cloud service (the account it is associated with) and the TuneIn
// account its radio presets follow (config key "RadioTuneInUserName"). The player
// reaches the web services at the address set with "internet" (the Internet stand-in, which serves
// https://host/path at <address>host/path); without one it has no connection.
// See README "Mock network".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using CyreTro.Net.ControlPoint;
using CyreTro.Os.App;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyreTro.Os
{
    public partial class StandInPlayer
    {
        private const string kPlayerAppId = "standinplayer";

        private readonly Dictionary<string, Watchable<ICredentials>> iCredentials = new Dictionary<string, Watchable<ICredentials>>();
        private readonly Dictionary<string, string> iPasswords = new Dictionary<string, string>();
        private readonly Dictionary<string, bool> iServiceEnabled = new Dictionary<string, bool>();
        private readonly Dictionary<string, List<ServiceToken>> iTokens = new Dictionary<string, List<ServiceToken>>();
        private List<string> iOAuthServiceIds = new List<string> { "tidalhifi.com" };
        private Watchable<IServiceStatus> iServiceStatus;
        internal readonly Watchable<string> CloudAssociation;
        internal readonly Watchable<string> CloudAccountId;
        private string iInternet;
        private string iRadioAccount = "defaultpresetsuser";

        /// <summary>
        /// The services the player has credentials for.
        /// </summary>
        private static readonly string[] kCredentialsServices = { "qobuz.com", "calmradio.com", "tunein.com" };

        /// <summary>
        /// Logs in with the service as the player does: the session token and the data it keeps, or
        /// the service's refusal.
        /// </summary>
        private async Task<Tuple<string, string>> LogInWith(string aServiceId, string aUsername, string aPassword)
        {
            var user = "&username=" + Esc(aUsername) + "&password=" + Esc(aPassword);
            switch (aServiceId)
            {
                case "qobuz.com":
                    var qobuz = await Web("https://www.qobuz.com/api.json/0.2/user/login?app_id=" + kPlayerAppId + user);
                    return Tuple.Create((string)qobuz["user_auth_token"], kPlayerAppId);
                case "calmradio.com":
                    var calmRadio = await Web("https://api.calmradio.com/get_token?user=" + Esc(aUsername) + "&pass=" + Esc(aPassword));
                    return Tuple.Create((string)calmRadio["token"], new JObject { ["membership"] = calmRadio["membership"] }.ToString(Formatting.None));
                default:
                    // TuneIn answers a refusal in its reply's head.
                    var head = (await Web("https://opml.radiotime.com/Account.ashx?c=auth&render=json&partnerId=" + kPlayerAppId + user))["head"];
                    if ((string)head["status"] != "200")
                    {
                        throw Refused((string)head["status"], (string)head["fault"]);
                    }
                    return Tuple.Create(string.Empty, new JObject { ["partnerId"] = kPlayerAppId, ["username"] = aUsername }.ToString());
            }
        }

        internal Watchable<IServiceStatus> ServiceStatus
        {
            get { return iServiceStatus ?? (iServiceStatus = new Watchable<IServiceStatus>(iNetwork, "ServiceStatus", NewServiceStatus())); }
        }

        /// <summary>
        /// The streaming-service and cloud commands of the mock network; true when the player's
        /// services change.
        /// </summary>
        internal bool ExecuteServices(string aCommand, IList<string> a)
        {
            switch (aCommand)
            {
                case "internet":
                    iInternet = a[0] == "none" ? null : a[0].TrimEnd('/') + "/";
                    break;
                case "credentials":
                    if (a[1] != "enabled")
                    {
                        throw new NotSupportedException("Unknown credentials command " + a[1]);
                    }
                    iServiceEnabled[a[0]] = Bool(a[2]);
                    PublishCredentials(a[0]);
                    ServiceStatus.Update(NewServiceStatus());
                    break;
                case "oauth":
                    iOAuthServiceIds = a[0] == "none" ? new List<string>() : a.ToList();
                    ServiceStatus.Update(NewServiceStatus());
                    return true;
                case "cloud":
                    if (a[0] == "connected")
                    {
                        CloudConnected.Update(Bool(a[1]));
                        break;
                    }
                    SetCloudAccount(a[0], Arg(a, 1) ?? string.Empty);
                    break;
            }
            return false;
        }

        private bool Enabled(string aServiceId)
        {
            bool enabled;
            return !iServiceEnabled.TryGetValue(aServiceId, out enabled) || enabled;
        }

        private Watchable<ICredentials> CredentialsOf(string aServiceId)
        {
            Watchable<ICredentials> credentials;
            if (!iCredentials.TryGetValue(aServiceId, out credentials))
            {
                credentials = new Watchable<ICredentials>(iNetwork, aServiceId, null);
                iCredentials.Add(aServiceId, credentials);
                PublishCredentials(aServiceId, string.Empty, string.Empty, string.Empty);
            }
            return credentials;
        }

        private void PublishCredentials(string aServiceId, string aUsername, string aStatus, string aData)
        {
            CredentialsOf(aServiceId).Update(new PasswordCredentials(kCredentialsServices.Contains(aServiceId), Enabled(aServiceId), aUsername, iPasswords.ContainsKey(aServiceId), aStatus, aData));
        }

        private void PublishCredentials(string aServiceId)
        {
            var current = (IPasswordCredentials)CredentialsOf(aServiceId).Value;
            PublishCredentials(aServiceId, current.Username, current.Status, current.Data);
        }

        /// <summary>
        /// Logs in with the service: the session token, or empty with the service's refusal (or the
        /// missing connection) as the status.
        /// </summary>
        private async Task<string> LogIn(string aServiceId)
        {
            string password = null;
            var credentials = await Invoke(() =>
            {
                if (!kCredentialsServices.Contains(aServiceId) || !iPasswords.TryGetValue(aServiceId, out password))
                {
                    throw new ProxyError(kErrorInvalidValue, "No credentials for " + aServiceId);
                }
                return (IPasswordCredentials)CredentialsOf(aServiceId).Value;
            });
            Tuple<string, string> session;
            string status = string.Empty;
            try
            {
                session = await LogInWith(aServiceId, credentials.Username, password);
            }
            catch (Exception e)
            {
                session = Tuple.Create(string.Empty, string.Empty);
                status = e.Message;
            }
            await Invoke(() => PublishCredentials(aServiceId, credentials.Username, status, session.Item2));
            return session.Item1;
        }

        /// <summary>
        /// A GET to a web service; a refusal throws with the service's status code and message as
        /// JSON ({"code":401,"message":...}).
        /// </summary>
        private async Task<JObject> Web(string aUrl)
        {
            var url = InternetUrl(new Uri(aUrl));
            using (var client = new HttpClient())
            {
                var response = await client.GetAsync(url);
                var body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    throw Refused(((int)response.StatusCode).ToString(), body);
                }
                return JObject.Parse(body);
            }
        }

        /// <summary>
        /// Where the Internet stand-in serves aUri; without one there is no connection.
        /// </summary>
        private string InternetUrl(Uri aUri)
        {
            if (iInternet == null)
            {
                throw new HttpRequestException("No connection to " + aUri.Host);
            }
            return iInternet + aUri.Host + aUri.PathAndQuery;
        }

        private static Exception Refused(string aCode, string aMessage)
        {
            return new HttpRequestException(new JObject { ["code"] = int.Parse(aCode), ["message"] = aMessage }.ToString(Formatting.None));
        }

        private static string Esc(string aValue)
        {
            return Uri.EscapeDataString(aValue ?? string.Empty);
        }

        private IServiceStatus NewServiceStatus()
        {
            return new ServiceStatusValue(iOAuthServiceIds.Select(id =>
            {
                List<ServiceToken> tokens;
                return new ServiceStatusService(id, Enabled(id), iTokens.TryGetValue(id, out tokens) ? tokens.ToList() : new List<ServiceToken>());
            }).ToList());
        }

        private void SetToken(string aServiceId, string aTokenId, string aRefreshToken, bool aIsLongLived)
        {
            if (!iOAuthServiceIds.Contains(aServiceId))
            {
                throw new ProxyError(kErrorIdNotFound, "Service not supported: " + aServiceId);
            }
            List<ServiceToken> tokens;
            if (!iTokens.TryGetValue(aServiceId, out tokens))
            {
                tokens = new List<ServiceToken>();
                iTokens.Add(aServiceId, tokens);
            }
            var token = tokens.FirstOrDefault(t => t.Id == aTokenId);
            if (token != null && token.RefreshToken == aRefreshToken && token.IsLongLived == aIsLongLived)
            {
                return;
            }
            tokens.Remove(token);
            tokens.Add(new ServiceToken(aTokenId, aRefreshToken, aIsLongLived));
            ServiceStatus.Update(NewServiceStatus());
        }

        private void ClearToken(string aServiceId, string aTokenId)
        {
            List<ServiceToken> tokens;
            if (iTokens.TryGetValue(aServiceId, out tokens) && tokens.RemoveAll(t => t.Id == aTokenId) > 0)
            {
                ServiceStatus.Update(NewServiceStatus());
            }
        }

        /// <summary>
        /// Associates the player with the account of the bearer token (as the cloud tells it), or
        /// disassociates it.
        /// </summary>
        private async Task SetAssociated(string aBearerToken, bool aAssociated)
        {
            var account = string.Empty;
            if (aAssociated)
            {
                if (iInternet == null)
                {
                    throw new ProxyError(kErrorInvalidValue, "No connection to the cloud");
                }
                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", aBearerToken);
                    var response = await client.GetAsync(iInternet + "www.vendor.example/auth/connect/userinfo");
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new ProxyError(kErrorInvalidValue, "The cloud refused the token");
                    }
                    account = (string)JObject.Parse(await response.Content.ReadAsStringAsync())["sub"];
                }
            }
            await Invoke(() => SetCloudAccount(aAssociated ? "Associated" : "NotAssociated", account));
        }

        /// <summary>
        /// An associated player has its account id by the time it says so; a disassociated one says
        /// so before it drops the id.
        /// </summary>
        private void SetCloudAccount(string aAssociation, string aAccountId)
        {
            if (aAssociation == "Associated")
            {
                CloudAccountId.Update(aAccountId);
                CloudAssociation.Update(aAssociation);
            }
            else
            {
                CloudAssociation.Update(aAssociation);
                CloudAccountId.Update(aAccountId);
            }
        }

        private class PasswordCredentials : IPasswordCredentials
        {
            public PasswordCredentials(bool aAvailable, bool aEnabled, string aUsername, bool aPassword, string aStatus, string aData)
            {
                Available = aAvailable;
                Enabled = aEnabled;
                Username = aUsername;
                Password = aPassword;
                Status = aStatus;
                Data = aData;
            }

            public ECredentialsType Type { get { return ECredentialsType.eUsernamePassword; } }
            public bool Active { get { return true; } }
            public bool Enabled { get; }
            public bool Available { get; }
            public string Username { get; }
            public bool Password { get; }
            public string Status { get; }
            public string Data { get; }
        }

        private class ServiceToken : IServiceStatusToken
        {
            public ServiceToken(string aId, string aRefreshToken, bool aIsLongLived)
            {
                Id = aId;
                RefreshToken = aRefreshToken;
                IsLongLived = aIsLongLived;
            }

            public string Id { get; }
            public string RefreshToken { get; }
            public bool IsLongLived { get; }
        }

        private class ServiceStatusService : IServiceStatusService
        {
            public ServiceStatusService(string aId, bool aVisible, IEnumerable<IServiceStatusToken> aTokens)
            {
                Id = aId;
                Visible = aVisible;
                Tokens = aTokens;
            }

            public string Id { get; }
            public bool Visible { get; }
            public IEnumerable<IServiceStatusToken> Tokens { get; }
        }

        private class ServiceStatusValue : IServiceStatus
        {
            public ServiceStatusValue(IEnumerable<IServiceStatusService> aServices)
            {
                Services = aServices;
            }

            public IEnumerable<IServiceStatusService> Services { get; }
        }

        private class CredentialsProxy : Proxy, IProxyCredentials
        {
            public CredentialsProxy(StandInPlayer aPlayer) : base(aPlayer) { }

            public void Create(string aServiceId, Action<ICredentialsSubscription> aCallback)
            {
                iPlayer.Invoke(() => aCallback(new CredentialsSubscription(iPlayer, aServiceId)));
            }
        }

        private class CredentialsSubscription : Proxy, ICredentialsServiceSubscription
        {
            private readonly string iServiceId;

            public CredentialsSubscription(StandInPlayer aPlayer, string aServiceId) : base(aPlayer)
            {
                iServiceId = aServiceId;
                Credentials = aPlayer.CredentialsOf(aServiceId);
            }

            public ECredentialsType Type { get { return ECredentialsType.eUsernamePassword; } }
            public IWatchable<ICredentials> Credentials { get; }

            public Task Set(string aUsername, string aPassword)
            {
                return iPlayer.Invoke(() =>
                {
                    iPlayer.iPasswords[iServiceId] = aPassword;
                    iPlayer.PublishCredentials(iServiceId, aUsername, string.Empty, string.Empty);
                });
            }

            public Task<string> Login() { return iPlayer.LogIn(iServiceId); }

            public Task<string> ReLogin() { return iPlayer.LogIn(iServiceId); }

            public Task Clear()
            {
                return iPlayer.Invoke(() =>
                {
                    iPlayer.iPasswords.Remove(iServiceId);
                    iPlayer.PublishCredentials(iServiceId, string.Empty, string.Empty, string.Empty);
                });
            }

            public Task SetEnabled(bool aEnabled)
            {
                return iPlayer.Invoke(() =>
                {
                    iPlayer.iServiceEnabled[iServiceId] = aEnabled;
                    iPlayer.PublishCredentials(iServiceId);
                });
            }
        }

        private class OAuthProxy : Proxy, IProxyOAuth
        {
            public OAuthProxy(StandInPlayer aPlayer) : base(aPlayer) { }

            public IEnumerable<string> SupportedServiceIds { get { return iPlayer.iOAuthServiceIds.ToList(); } }
            public IWatchable<IServiceStatus> ServiceStatus { get { return iPlayer.ServiceStatus; } }

            public Task SetToken(string aServiceId, string aTokenId, string aRefreshToken, bool aIsLongLived)
            {
                return iPlayer.Invoke(() => iPlayer.SetToken(aServiceId, aTokenId, aRefreshToken, aIsLongLived));
            }

            public Task ClearShortLivedToken(string aServiceId, string aTokenId)
            {
                return iPlayer.Invoke(() => iPlayer.ClearToken(aServiceId, aTokenId));
            }
        }

        private class CloudProxy : Proxy, IProxyCloud
        {
            public CloudProxy(StandInPlayer aPlayer) : base(aPlayer) { }

            public IWatchable<string> AssociationStatus { get { return iPlayer.CloudAssociation; } }
            public IWatchable<string> AccountId { get { return iPlayer.CloudAccountId; } }
            public IWatchable<bool> Connected { get { return iPlayer.CloudConnected; } }

            public Task SetAssociated(string aBearerToken, bool aAssociated)
            {
                return iPlayer.SetAssociated(aBearerToken, aAssociated);
            }
        }
    }
}
