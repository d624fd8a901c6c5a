/*
 * An immutable snapshot of one OAuth credential: three status flags, a token state, a username and
 * a token id. Equals and GetHashCode compare every field except TokenId, so two snapshots that
 * differ only in token id count as equal.
 */
using CyreTro.Os.App;

namespace StreamingService.OAuth
{
    internal class OAuthCredentials : IOAuthCredentials
    {
        public EOAuthTokenState TokenState { get; }

        /// <summary>
        /// Default snapshot: inactive, disabled, unavailable, TokenRefreshInProgress, with an empty
        /// username and token id.
        /// </summary>
        public OAuthCredentials()
            : this(
                false,
                false,
                false,
                EOAuthTokenState.TokenRefreshInProgress,
                string.Empty,
                string.Empty)
        {
        }

        public OAuthCredentials(
            bool active,
            bool enabled,
            bool available,
            EOAuthTokenState tokenState,
            string username,
            string tokenId)
        {
            Active = active;
            Enabled = enabled;
            Available = available;
            TokenState = tokenState;
            Username = username;
            TokenId = tokenId;
        }
        public ECredentialsType Type => ECredentialsType.eOAuth;

        public bool Active { get; }
        public bool Enabled { get; }
        public bool Available { get; }
        public string Username { get; }

        public string TokenId { get; }

        /// <summary>
        /// TokenId is left out, and any argument that is not an OAuthCredentials, null included,
        /// gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as OAuthCredentials;

            if (other == null)
            {
                return false;
            }

            return
                Active == other.Active
                && Enabled == other.Enabled
                && Available == other.Available
                && Username == other.Username
                && TokenState == other.TokenState;
        }

        public override int GetHashCode()
        {
            // Hashes a string built from the same fields Equals compares, so equal snapshots hash
            // alike. For example, active, disabled, available with user "bob" gives "A-Abob"
            // followed by the state's integer. A null username appends nothing.
            var builder = new System.Text.StringBuilder(256);
            builder.Append(Active ? 'A' : '-');
            builder.Append(Enabled ? 'E' : '-');
            builder.Append(Available ? 'A' : '-');
            builder.Append(Username);
            builder.Append((int)TokenState);

            return builder.ToString().GetHashCode();
        }
    }
}
