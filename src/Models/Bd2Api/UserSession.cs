/*
 * Session details: user, tenant and cluster names, API version, whether the session came from a
 * password, any password issue code, setting overrides and a message title and body. It also keeps
 * Cookies and the combined username for later use. IProvider is the contract for an object that
 * exposes the current session and lets it be replaced.
 */
using System;
using System.Collections.Generic;

namespace MireVel.Models.Bd2Api
{
    public class UserSession
    {
        public interface IProvider
        {
            UserSession Session { get; set; }
        }

        /// <summary>
        /// PasswordIssueCode can be compared against these; null or any other value has no named
        /// constant here.
        /// </summary>
        public static class KnownPasswordIssueCodes
        {
            public const string WillExpire = "WILL_EXPIRE";
            public const string Weak = "WEAK";
        }

        public Guid Id { get; set; }
        public string Username { get; set; }
        public string TenantName { get; set; }
        public string ClusterName { get; set; }
        public string ClusterDetails { get; set; }
        public string ApiVersion { get; set; }
        public bool ByPassword { get; set; }
        public string PasswordIssueCode { get; set; }
        /// <summary>
        /// Values are untyped objects, so readers must cast each one to the type they expect.
        /// </summary>
        public Dictionary<string, object> OverrideSettings { get; set; }
        public string MessageTitle { get; set; }
        public string MessageBody { get; set; }

        /// <summary>
        /// Can be split with Login.GetUsername and Login.GetClusterAliasUpper, like the combined
        /// strings in the request bodies.
        /// </summary>
        public string UsernameAndClusterAlias { get; set; }
        public string[] Cookies { get; set; }
    }
}
