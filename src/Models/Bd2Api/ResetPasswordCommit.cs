/*
 * A reset-password request body with an AuthenticationKey and a NewPassword. Username is taken
 * from the ignored combined string by Login.GetUsername, so the alias part is not serialized.
 */
using Newtonsoft.Json;

namespace MireVel.Models.Bd2Api
{
    public class ResetPasswordCommit
    {
        [JsonIgnore]
        public string TenantCode { get; set; }
        [JsonIgnore]
        public string UsernameAndClusterAlias { get; set; }
        public string Username { get { return Login.GetUsername(UsernameAndClusterAlias); } }
        public string AuthenticationKey { get; set; }
        public string NewPassword { get; set; }
    }
}
