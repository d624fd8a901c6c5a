using System;
using System.Collections.Generic;
using MvvmCross.Core.ViewModels;

namespace Kazoo.Core.ViewModels.Types
{
    /// <summary>
    /// The web sign-in page of a service: the view loads LoginUrl and passes each address it is
    /// sent to to Finish until Finish accepts one.
    /// </summary>
    public interface IOAuthLoginViewModel
    {
        string LoginButtonIcon { get; }
        string LoginUrl { get; }
        string LoginTitle { get; }
        IEnumerable<string> CookieDomains { get; }
        IMvxCommand CommandClose { get; }
        bool Finish(Uri aUri);
    }
}
