using System;
using Newtonsoft.Json;

namespace CyreTro.Qobuz
{
    // This is the 'user' element response JSON for the Qobuz API function - "/favourite/getUserFavorites", "/playlist/getUserPlaylists", "/purchase/getUserPurchases", "/user/Login"
    internal class User
    {
        /// <summary>
        /// Numeric user id, held as 64 bits.
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public UInt64 Id { get; set; }

        [JsonProperty(PropertyName = "login")]
        public string Username { get; set; }
    }
}
