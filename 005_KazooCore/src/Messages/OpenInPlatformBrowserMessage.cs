/*
 * Messenger message carrying a URI string to open in the platform browser, stored without
 * validation.
 */
using System;
using MvvmCross.Plugins.Messenger;

namespace Kazoo.Core.Messages
{
    public class OpenInPlatformBrowserMessage : MvxMessage
    {
        public OpenInPlatformBrowserMessage(object sender, string uri)
            : base(sender)
        {
            Uri = uri;

        }

        public string Uri {get;set;}

    }
}
