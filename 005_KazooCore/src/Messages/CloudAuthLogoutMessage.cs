using System.Collections.Generic;
using MvvmCross.Plugins.Messenger;

namespace Kazoo.Core.Messages
{
    /// <summary>
    /// A mesages which signals a desire to logout of all cloud authentication
    /// providers identified by the sent cookie domains.
    /// </summary>
    public class CloudAuthLogoutMessage : MvxMessage
    {
        /// <summary>
        /// cookieDomains is stored as given, without copying, so later changes to that sequence
        /// show through CookieDomains.
        /// </summary>
        public CloudAuthLogoutMessage(object sender, IEnumerable<string> cookieDomains)
            : base(sender)
        {
            CookieDomains = cookieDomains;
        }

        public IEnumerable<string> CookieDomains { get; private set; }
    }
}
