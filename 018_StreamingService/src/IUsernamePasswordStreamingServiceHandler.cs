/*
 * Username/password login contract: an observable username and login state, plus asynchronous
 * login, relogin, logout and credential verification. Login and Verify report success as a bool.
 */
using System;
using System.Threading.Tasks;

namespace StreamingService
{
    public interface IUsernamePasswordStreamingServiceHandler
    {
        IObservable<string> CurrentUsername { get; }
        IObservable<EUsernamePasswordLoginState> State { get; }

        Task<bool> Login(string username, string password, bool verifyFirst = true);
        Task Relogin();
        Task Logout();
        Task<bool> Verify(string username, string password);
    }
}
