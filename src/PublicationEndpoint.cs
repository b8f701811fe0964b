/*
 * Chooses the publisher origin and names the stored credential so that each origin gets its own
 * entry.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace BrariVia
{
    public static class PublicationEndpoint
    {
        public static string CredentialTarget(string target, string origin, string configured)
        {
            // Authorities are compared lowercased, so differences in case or in path do not change
            // the outcome.
            string cleanOrigin = new Uri(origin).GetLeftPart(UriPartial.Authority).ToLowerInvariant();
            if (cleanOrigin == new Uri(configured).GetLeftPart(UriPartial.Authority).ToLowerInvariant())
                return target;
            var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(cleanOrigin)));
            // The configured origin keeps the plain target name. Any other host or port gets
            // .Publisher. plus the uppercase hex SHA-256 of its authority, so different origins do
            // not share a credential.
            return target + ".Publisher." + digest;
        }

        public static string Select(string configured, string localOverride, bool development)
        {
            // The override is used only in development, and only if it is an absolute loopback
            // http or https URL with a root path and no user info, query or fragment. Otherwise
            // the configured URL is returned without trailing slashes.
            if (development && Uri.TryCreate(localOverride, UriKind.Absolute, out Uri local) &&
                local.IsLoopback && (local.Scheme == "http" || local.Scheme == "https") &&
                string.IsNullOrEmpty(local.UserInfo) && string.IsNullOrEmpty(local.Query) &&
                string.IsNullOrEmpty(local.Fragment) && local.AbsolutePath == "/")
                return local.GetLeftPart(UriPartial.Authority);
            return configured.TrimEnd('/');
        }
    }
}
