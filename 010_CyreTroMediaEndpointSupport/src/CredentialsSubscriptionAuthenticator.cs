/*
 * Adapts a credentials subscription to the streaming-service authenticator interface. Login and
 * Logout both schedule their work on the watchable thread to read or clear the subscription, then
 * pass the result back to the caller. Login does this through a TaskCompletionSource, and Logout
 * by blocking a thread-pool task on an event. The first Login that passes the credential checks
 * calls Login on the subscription, and every later one calls ReLogin. The cancellation token can
 * cancel the pending task, and scheduled work checks it before it does anything.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.Os.App;

namespace CyreTro.MediaEndpoint.Support
{
    public class CredentialsSubscriptionAuthenticator : IStreamingServiceAuthenticator<CredentialsLoginResult>
    {
        private readonly IWatchableThread iWatchableThread;
        private readonly ICredentialsServiceSubscription iCredentialsSubscription;
        /// <summary>
        /// Cleared once a login attempt gets past the credential checks, even if that login later
        /// fails.
        /// </summary>
        private bool iFirstLogin;

        public CredentialsSubscriptionAuthenticator(IWatchableThread aWatchableThread,
            ICredentialsServiceSubscription aCredentialsSubscription)
        {
            iWatchableThread = aWatchableThread;
            iCredentialsSubscription = aCredentialsSubscription;
            iFirstLogin = true;
        }
        public Task<CredentialsLoginResult> Login(CancellationToken aCancellationToken)
        {
            var tcs = new TaskCompletionSource<CredentialsLoginResult>();

            // Cancelling completes the returned task as cancelled; each other completion path
            // disposes this registration before setting its result.
            CancellationTokenRegistration tokenWatcher =
                aCancellationToken.Register(() => tcs.SetCanceled());

            iWatchableThread.Schedule(() =>
            {
                // If cancelled before this runs, the registration has already cancelled the task,
                // so nothing more is done.
                if (aCancellationToken.IsCancellationRequested)
                {
                    return;
                }

                var creds = iCredentialsSubscription.Credentials.Value;
                
                Do.Assert(creds.Type == ECredentialsType.eUsernamePassword, "Invalid credentials type given.");
                
                var passwordCreds = creds as IPasswordCredentials;

                // Unavailable, disabled or empty credentials fail the task without contacting the
                // service; the message reports the data only as "empty" or "set".
                if (!passwordCreds.Available || !passwordCreds.Enabled || string.IsNullOrEmpty(passwordCreds.Data))
                {
                    tokenWatcher.Dispose();
                    tcs.SetException(new InvalidCredentialsException($"Login with invalid credentials (available:{passwordCreds.Available}, enabled:{passwordCreds.Enabled}, data:{(string.IsNullOrEmpty(passwordCreds.Data) ? "empty" : "set")})."));
                    return;
                }

                var result = new CredentialsLoginResult();
                
                result.Data = passwordCreds.Data;

                var loginTask = iFirstLogin ? iCredentialsSubscription.Login() : iCredentialsSubscription.ReLogin();

                iFirstLogin = false;

                // The continuation runs on the default scheduler, not the watchable thread; with
                // the token and NotOnCanceled it is skipped once cancellation is requested.
                loginTask.ContinueWith(t =>
                {
                    if (aCancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    if(t.IsFaulted)
                    {
                        tokenWatcher.Dispose();
                        // Unwraps the AggregateException so the caller sees the subscription's own
                        // error.
                        tcs.SetException(t.Exception.InnerException);
                        return;
                    }

                    result.LoginResult = t.Result;

                    tokenWatcher.Dispose();
                    tcs.SetResult(result);
                    
                }, 
                    aCancellationToken,
                    TaskContinuationOptions.NotOnCanceled,
                    TaskScheduler.Default);
            });

            return tcs.Task;
        }
        public Task Logout(IStreamingServiceCredentials aCredentials, CancellationToken aCancellationToken)
        {
            return Task.Run(() =>
            {
                // The event is set when Clear finishes, whether it succeeded or failed.
                ManualResetEvent waitHandle = new ManualResetEvent(false);
                Exception error = null;

                iWatchableThread.Schedule(() =>
                {
                    if (aCancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    iCredentialsSubscription.Clear().ContinueWith(t =>
                    {
                        if (t.IsFaulted)
                        {
                            error = t.Exception.InnerException;
                        }

                        waitHandle.Set();
                    }, 
                        aCancellationToken, 
                        TaskContinuationOptions.NotOnCanceled,
                        TaskScheduler.Default);
                });
                
                // Returns on whichever comes first, the Clear completion or cancellation.
                WaitHandle.WaitAny(new WaitHandle[]{waitHandle, aCancellationToken.WaitHandle});
                
                if (error != null)
                {
                    // Rethrowing here faults the Task.Run task with the Clear error.
                    throw error;
                }
                
                if (aCancellationToken.IsCancellationRequested)
                {
                    throw new TaskCanceledException();
                }

            }, aCancellationToken);
        }
    }

    /// <summary>
    /// Raised by Login when the stored credentials are unusable.
    /// </summary>
    internal class InvalidCredentialsException : Exception
    {
        
        public InvalidCredentialsException(string aMessage) : base(aMessage)
        {
        }
    }
}
