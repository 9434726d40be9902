/*
 * The login request body and the values derived from it. The combined string is either a plain
 * username or "//alias/username". Split takes it apart, with the alias upper-cased, and Combine
 * joins the parts back. Newtonsoft skips TenantCode and UsernameAndClusterAlias, so serialization
 * writes Username, Password, NfcTag and Client instead. HashPassword and HashNfcTag each hash the
 * upper-cased combined string followed by the secret.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

using Microsoft.Maui.Devices;

using Newtonsoft.Json;

namespace MireVel.Models.Bd2Api
{
    public class Login
    {
        private const string _ClusterAliasPrefix = "//";
        private const string _ClusterAliasDelimiter = "/";

        [JsonIgnore]
        public string TenantCode { get; set; }
        [JsonIgnore]
        public string UsernameAndClusterAlias { get; set; }
        public string Username { get { return GetUsername(UsernameAndClusterAlias); } }
        public string Password { get; set; }
        public string NfcTag { get; set; }
        public string Client { get { return GetClient(); } }

        public string HashPassword()
        {
            return Hash(UsernameAndClusterAlias, Password);
        }

        public string HashNfcTag()
        {
            return Hash(UsernameAndClusterAlias, NfcTag);
        }

        public static string GetClient()
        {
            // Version can be null; string interpolation then leaves that segment empty.
            string appVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString();
            string platform = DeviceInfo.Platform.ToString();
            string osVersion = DeviceInfo.VersionString;
            string manufacturer = DeviceInfo.Manufacturer;
            string model = DeviceInfo.Model;
            string deviceName = DeviceInfo.Name;
            // The seven fields are joined by '|' in a fixed order: app name, app version,
            // platform, OS version, manufacturer, model, device name.
            return $"MireVel|{appVersion}|{platform}|{osVersion}|{manufacturer}|{model}|{deviceName}";
        }

        public static string GetUsername(string usernameAndClusterAlias)
        {
            return Split(usernameAndClusterAlias).Item1;
        }

        public static string GetClusterAliasUpper(string usernameAndClusterAlias)
        {
            return Split(usernameAndClusterAlias).Item2;
        }

        public static string Combine(string username, string clusterAlias)
        {
            // Example: Combine("bob", "east") gives "//east/bob". A blank alias returns "bob"
            // unchanged. The alias keeps its case here; only Split upper-cases it.
            if (!string.IsNullOrWhiteSpace(clusterAlias))
            {
                return _ClusterAliasPrefix + clusterAlias + _ClusterAliasDelimiter + username;
            }
            else
            {
                return username;
            }
        }

        private static Tuple<string /* Username */, string /* ClusterAlias upper */> Split(string usernameAndClusterAlias)
        {
            // A null input gives two nulls, while the malformed cases below give empty strings.
            if (usernameAndClusterAlias == null) return Tuple.Create((string)null, (string)null);
            if (usernameAndClusterAlias.StartsWith(_ClusterAliasPrefix))
            {
                // Example: "//east/bob" loses its prefix, leaving "east/bob", which splits to
                // ["east","bob"] and gives ("bob","EAST"). Because empty parts are dropped,
                // "//east//bob" gives the same result. "//east" or "//a/b/c" does not give exactly
                // two parts, so both values come back empty.
                string[] parts = usernameAndClusterAlias.Substring(_ClusterAliasPrefix.Length).Split(new string[] { _ClusterAliasDelimiter}, StringSplitOptions.RemoveEmptyEntries);
                return Tuple.Create(parts.Length == 2 ? parts[1] : string.Empty, parts.Length == 2 ? parts[0].ToUpper() : string.Empty);
            }
            else
            {
                // Without the "//" prefix, the whole string is the username and the alias is
                // empty.
                return Tuple.Create(usernameAndClusterAlias, string.Empty);
            }
        }

        private static string Hash(string usernameAndClusterAlias, string secret)
        {
            // If either input is null, no hash is made and the result is null.
            if (usernameAndClusterAlias == null || secret == null) return null;
            using (var sha256 = SHA256.Create())
            {
                // Only the combined name is upper-cased, so "//east/bob" and "//EAST/BOB" hash the
                // same while the secret stays case-sensitive. The 32-byte SHA-256 digest encodes
                // to 44 Base64 characters.
                string upperUsernameAndClusterAliasPlusPassword = usernameAndClusterAlias.ToUpper() + secret;
                return Convert.ToBase64String(sha256.ComputeHash(Encoding.UTF8.GetBytes(upperUsernameAndClusterAliasPlusPassword)));
            }
        }
    }
}
