/*
 * Mimics a player's username-and-password credentials for one service. Set stores the user name
 * and password and publishes new credentials with empty data. Login passes the stored pair to the
 * supplied login function, then publishes the data function's answer for the returned token. Clear
 * is Set with nulls. Each change builds a new immutable credentials object and updates the
 * watchable on the watchable thread, so watchers only see changes there. ReLogin repeats Login,
 * and SetEnabled and Dispose do nothing.
 */
using System;
using System.Threading.Tasks;
using CyreTro.Os.App;

namespace AppTests
{
    /// <summary>
    /// Stands in for a player's credentials service for one streaming service: it keeps the user name
    /// and password it is given and, on Login, logs in to the service the way the player does,
    /// answering the session token and reporting the service's data.
    /// </summary>
    public sealed class PlayerCredentials : ICredentialsServiceSubscription
    {
        private readonly IWatchableThread iThread;
        private readonly Func<string, string, Task<string>> iLogin;
        private readonly Func<string, string> iData;
        private readonly Watchable<ICredentials> iCredentials;
        private string iUsername;
        private string iPassword;

        public PlayerCredentials(IWatchableThread aThread, Func<string, string, Task<string>> aLogin, Func<string, string> aData)
        {
            iThread = aThread;
            iLogin = aLogin;
            iData = aData;
            // Starts with no user, no password and empty data, so watchers have a value before any
            // Set.
            iCredentials = new Watchable<ICredentials>(aThread, "credentials", new PasswordCredentials(null, false, string.Empty));
        }

        public ECredentialsType Type => ECredentialsType.eUsernamePassword;

        public IWatchable<ICredentials> Credentials => iCredentials;

        public Task Set(string aUsername, string aPassword)
        {
            iUsername = aUsername;
            iPassword = aPassword;
            return Report(string.Empty);
        }

        public async Task<string> Login()
        {
            // Uses whatever Set last stored; before any Set both are null and are passed on as
            // null.
            var token = await iLogin(iUsername, iPassword);
            // The data is derived from the token only after the login returns; if iLogin throws,
            // nothing is published and the exception reaches the caller.
            await Report(iData(token));
            return token;
        }

        public Task<string> ReLogin()
        {
            return Login();
        }

        public Task Clear()
        {
            return Set(null, null);
        }

        public Task SetEnabled(bool aEnabled)
        {
            return Task.CompletedTask;
        }

        public void Dispose()
        {
        }

        private Task Report(string aData)
        {
            // The password is kept only as whether one is held, so its text is never published;
            // after Clear the credentials hold a null user, false and empty data.
            var credentials = new PasswordCredentials(iUsername, iPassword != null, aData);
            // The update is run on the watchable thread through Execute; the task handed back is
            // already complete.
            iThread.Execute(() => iCredentials.Update(credentials));
            return Task.CompletedTask;
        }

        private sealed class PasswordCredentials : IPasswordCredentials
        {
            public PasswordCredentials(string aUsername, bool aPassword, string aData)
            {
                Username = aUsername;
                Password = aPassword;
                Data = aData;
            }

            public ECredentialsType Type => ECredentialsType.eUsernamePassword;
            public bool Active => true;
            public bool Enabled => true;
            public bool Available => true;
            public string Username { get; }
            public bool Password { get; }
            public string Status => string.Empty;
            public string Data { get; }
        }
    }
}
