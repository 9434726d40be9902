/*
 * A reset-password request body carrying a OneTimePassword. The combined string is left out of
 * JSON; Username is the part Login.GetUsername extracts from it.
 */
using Newtonsoft.Json;

namespace MireVel.Models.Bd2Api
{
    public class ResetPasswordContinue
    {
        [JsonIgnore]
        public string TenantCode { get; set; }
        [JsonIgnore]
        public string UsernameAndClusterAlias { get; set; }
        public string Username { get { return Login.GetUsername(UsernameAndClusterAlias); } }
        public string OneTimePassword { get; set; }
    }
}
