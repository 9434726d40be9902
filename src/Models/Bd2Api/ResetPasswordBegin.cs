/*
 * A reset-password request body. As with Login, TenantCode and the combined username are left out
 * of JSON, and Username and Client come from Login's static helpers.
 */
using Newtonsoft.Json;

namespace MireVel.Models.Bd2Api
{
    public class ResetPasswordBegin
    {
        [JsonIgnore]
        public string TenantCode { get; set; }
        [JsonIgnore]
        public string UsernameAndClusterAlias { get; set; }
        public string Username { get { return Login.GetUsername(UsernameAndClusterAlias); } }
        public string Client { get { return Login.GetClient(); } }
    }
}
