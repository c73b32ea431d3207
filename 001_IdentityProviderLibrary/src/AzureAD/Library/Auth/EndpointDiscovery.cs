/*
 * Resolves the token, authorize and device authorization endpoints from an OpenID discovery
 * document, using an IdentityModel DiscoveryCache. The instance getter and the static getters all
 * go through GetAndCacheEndpoints. That method checks the URL, reuses or replaces the cache, and
 * turns a failed discovery into HttpRequestException. The static cache holds just one discovery
 * URL, so a request for a different URL replaces it. Alternating between two URLs therefore builds
 * a fresh cache on each switch.
 */
using IdentityModel.Client;
using IdentityProviderLibrary.Messages;

using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace AzureAD.Library.Auth
{
    internal class EndpointDiscovery
    {
        /// <summary>
        /// Shared by all instances and callers. Its key is null until first use, so the first call
        /// always creates a cache.
        /// </summary>
        private static KeyValuePair<string, DiscoveryCache> CacheForUrl;
        private static readonly object CacheLock = new object();

        internal async Task<EndpointResponse> GetEndpoints(string discoveryEndpoint)
        {
            var discovery = await GetAndCacheEndpoints(discoveryEndpoint).ConfigureAwait(false);

            return new EndpointResponse
            {
                TokenEndpoint = discovery.TokenEndpoint,
                AuthorizeEndpoint = discovery.AuthorizeEndpoint,
                DeviceAuthorizationEndpoint = discovery.DeviceAuthorizationEndpoint
            };
        }

        internal static async Task<string> GetTokenEndpoint(string discoveryEndpoint)
        {
            var discovery = await GetAndCacheEndpoints(discoveryEndpoint).ConfigureAwait(false);
            return discovery.TokenEndpoint;
        }

        internal static async Task<string> GetAuthorizeEndpoint(string discoveryEndpoint)
        {
            var discovery = await GetAndCacheEndpoints(discoveryEndpoint).ConfigureAwait(false);
            return discovery.AuthorizeEndpoint;
        }

        internal static async Task<string> GetDeviceAuthorizationEndpoint(string discoveryEndpoint)
        {
            var discovery = await GetAndCacheEndpoints(discoveryEndpoint).ConfigureAwait(false);
            return discovery.DeviceAuthorizationEndpoint;
        }

        private static async Task<DiscoveryDocumentResponse> GetAndCacheEndpoints(string discoveryEndpoint)
        {
            if (!IsValidUrl(discoveryEndpoint))
            {
                throw new UriFormatException();
            }

            // Query and fragment are removed, so URLs that differ only there share one cache; for
            // example, a trailing "?x=1" disappears.
            discoveryEndpoint = new Uri(discoveryEndpoint).GetLeftPart(UriPartial.Path);

            DiscoveryCache cache;
            // The lock guards only reading and swapping the cache field. The fetch itself runs
            // outside the lock, and DiscoveryCache keeps the fetched document.
            lock (CacheLock)
            {
                if (CacheForUrl.Key != discoveryEndpoint)
                {
                    CacheForUrl = new KeyValuePair<string, DiscoveryCache>(
                        discoveryEndpoint,
                        new DiscoveryCache(discoveryEndpoint, new DiscoveryPolicy { ValidateIssuerName = false, ValidateEndpoints = false })
                    );
                }
                cache = CacheForUrl.Value;
            }
            var discovery = await cache.GetAsync().ConfigureAwait(false);

            // Only a result that reports an error throws here; a null result is returned
            // unchanged.
            if (discovery?.IsError == true)
            {
                throw new HttpRequestException($"Discovery failed:" +
                    $"\nStatus code: {discovery.ErrorType}" +
                    $"\nError: {discovery.Error}" +
                    $"\nException: {discovery.Exception}" +
                    $"\nHttpErrorReason: {discovery.HttpResponse?.ReasonPhrase}" +
                    $"\nRawResponse: {discovery.Raw}");
            }

            return discovery;
        }

        private static bool IsValidUrl(string url)
        {
            // Only absolute http and https URLs pass; any other scheme makes GetAndCacheEndpoints
            // throw UriFormatException.
            if (!(Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)))
            {
                return false;
            }

            return true;
        }
    }
}
