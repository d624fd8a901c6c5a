/*
 * Holds the settings a streaming service is built from. Every kind shares a service ID and status
 * localisation, plus optional login and logout callbacks; the derived classes add per-login-type
 * extras such as the endpoint factory. Settable properties are filled in by object initializers
 * after construction, and callers that set nothing get the no-op defaults.
 */
using System;

using CyreTro.MediaEndpoint.Support;

namespace StreamingService
{
    /*
     * Construction parameters structures used by instances of specific implementations of
     * the abstract StreamingServiceBase class when constructing new streaming service instances.
     */

    public abstract class StreamingServiceConstructionParams2
    {
        public StreamingServiceConstructionParams2(string serviceId,
                                                   IStreamingServiceStatusLocalisation statusLocalisation)
        {
            ServiceId = serviceId;
            StatusLocalisation = statusLocalisation;
        }

        public string ServiceId { get; }

        public IStreamingServiceStatusLocalisation StatusLocalisation { get; }

        /// <summary>
        /// The default callbacks ignore their string argument and return an already completed task.
        /// </summary>
        public Func<string, System.Threading.Tasks.Task> OnSuccessfulLogin { get; set; } = kDefaultOnLoginAction;
        public Func<string, System.Threading.Tasks.Task> OnSuccessfulLogout { get; set; } = kDefaultOnLogoutAction;

        /// <summary>
        /// Static fields are initialized before any instance exists, so the property initializers
        /// above can use them even though they are declared later.
        /// </summary>
        private static readonly Func<string, System.Threading.Tasks.Task> kDefaultOnLoginAction = _ => System.Threading.Tasks.Task.CompletedTask;
        private static readonly Func<string, System.Threading.Tasks.Task> kDefaultOnLogoutAction = _ => System.Threading.Tasks.Task.CompletedTask;
    }

    public class UsernamePasswordBackedStreamingServiceConstructionParams : StreamingServiceConstructionParams2
    {
        public UsernamePasswordBackedStreamingServiceConstructionParams(string serviceId,
                                                                        IStreamingServiceStatusLocalisation statusLocalisation)
            : base(serviceId, statusLocalisation)
        {
            
        }

        /// <summary>
        /// Not set by the constructor, so it stays null unless assigned.
        /// </summary>
        public UsernamePasswordBackedEndpointFactory EndpointFactory { get; set; }
        /// <summary>
        /// Invoked once by the UsernamePasswordBackedStreamingService constructor to get its
        /// handler's verifier, so it must be set before that service is built.
        /// </summary>
        public Func<ICredentialsVerifier> CredentialsVerifierFactory { get; set; }
        /// <summary>
        /// The default returns its input string unchanged.
        /// </summary>
        public Func<string, string> DSCredentialDataObfuscator { get; set; } = kDefaultCredentialDataObfuscator;

        private static readonly Func<string, string> kDefaultCredentialDataObfuscator = s => s;
    }

    public class OAuthBackedStreamingServiceConstructionParams : StreamingServiceConstructionParams2
    {
        public OAuthBackedStreamingServiceConstructionParams(string serviceId,
                                                             IStreamingServiceStatusLocalisation statusLocalisation)
            : base(serviceId, statusLocalisation)
        {

        }

        public OAuthBackedEndpointFactory EndpointFactory { get; set; }
    }
}
