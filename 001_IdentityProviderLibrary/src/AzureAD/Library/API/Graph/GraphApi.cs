using AzureAD.Library.Helpers;
using IdentityProviderLibrary.Messages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace AzureAD.Library.API.Graph
{
    #region Class: GraphApi - Handles REST APIs calls/respones/errors
    internal class GraphApi
    {
        /// <summary>
        /// String represents REST API for querying graph, unless the GRAPH_API_URL environment
        /// variable names another base address
        /// </summary>
        private const string GraphApiUrl = "https://graph.microsoft.com/";

        private readonly Logger Log;

        internal GraphApi(Logger log) 
        {
            this.Log = log;
        }

        /// <summary>
        /// Creates REST query calls for specific object type
        /// </summary>
        /// <param name="requestPath">URI for specific resource based on Graph API documentation</param>
        /// <param name="accessToken">Access token</param>
        /// <returns>REST API response</returns>
        internal async Task<Newtonsoft.Json.Linq.JObject> Get(string requestPath, string accessToken)
        {
            return await GetFullRequestUri((Environment.GetEnvironmentVariable("GRAPH_API_URL") ?? GraphApiUrl) + requestPath, accessToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Creates REST query calls for specific object type
        /// </summary>
        /// <param name="requestUri">URI for specific resource based on Graph API documentation</param>
        /// <param name="accessToken">Access token</param>
        /// <returns>REST API response</returns>
        internal async Task<Newtonsoft.Json.Linq.JObject> GetFullRequestUri(string requestUri, string accessToken)
        {
            // Both null and empty tokens are rejected before any request is sent.
            if (string.IsNullOrEmpty(accessToken))
            {
                throw new ArgumentNullException(nameof(accessToken));
            }

            // Send the GET request to add all the required HTTP request headers
            using HttpClient client = new HttpClient();
            HttpRequestHeaders headers = client.DefaultRequestHeaders;
            // Sets the valid Accept header to continue.
            if (headers.Accept == null || (from m in headers.Accept where m.MediaType == "application/json" select m).Count() == 0)
            {
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            }

            headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            // Graph needs this header for advanced queries such as $count and $search on directory
            // objects.
            headers.Add("ConsistencyLevel", "eventual");
            Log.LogInformation("  requestUri: " + requestUri, nameof(this.GetFullRequestUri));
            using var response = await client.GetAsync(requestUri ?? string.Empty).ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                return await SuccessResponse(response).ConfigureAwait(false);
            }
            else
            {
                return await FailedResponse(response).ConfigureAwait(false);
            }
        }

        #region HTTP Response/Error handling
        /// <summary>
        /// This function handles successful responses
        /// </summary>
        /// <param name="response">Response content</param>
        /// <returns>JObject: containing response contents</returns>
        private static async Task<Newtonsoft.Json.Linq.JObject> SuccessResponse(HttpResponseMessage response)
        {
            string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Yields null when the body is a JSON array, a scalar or empty, not only on failure.
            return Newtonsoft.Json.JsonConvert.DeserializeObject(content) as Newtonsoft.Json.Linq.JObject;
        }

        /// <summary>
        /// This function handles error responses
        /// </summary>
        /// <param name="response">Response content</param>
        /// <returns>Never returns; every failure throws</returns>
        private async Task<Newtonsoft.Json.Linq.JObject> FailedResponse(HttpResponseMessage response)
        {
            // Access errors and bad or missing resources throw their own exceptions, while any
            // other failure, such as throttling or a server error, is logged and throws
            // HttpRequestException.
            switch (response.StatusCode)
            {
                case HttpStatusCode.Forbidden:
                // Forbidden and Unauthorized both become the same exception, so callers cannot
                // tell them apart.
                case HttpStatusCode.Unauthorized:
                    throw new UnauthorizedAccessException();
                case HttpStatusCode.BadRequest:
                // A bad request is reported the same way as a missing resource.
                case HttpStatusCode.NotFound:
                    throw new KeyNotFoundException();
                default:
                    Log.LogError($"Failed to call the web API: [{response.StatusCode}] {await response.Content.ReadAsStringAsync().ConfigureAwait(false)}", nameof(this.FailedResponse));
                    throw new HttpRequestException($"Failed to call the web API: [{response.StatusCode}]");
            }
        }
        #endregion
        #region Helper method

        internal static string GetNameOfResource(ObjectType type)
        {
            // Every type other than User is treated as a group.
            return type == ObjectType.User ? "users" : "groups";
        }

        internal static string GetPathOfMembers(ObjectType type, string groupId)
        {
            // The type cast segment limits members to one kind. For example, User and "abc" give
            // "groups/abc/members/microsoft.graph.user".
            return "groups/" + groupId + "/members/microsoft.graph." + (type == ObjectType.User ? "user" : "group");
        }

        internal static string GetNameOfDisplayName(ObjectType type)
        {
            return type == ObjectType.User ? "userPrincipalName" : "displayName";
        }
        #endregion
    }
    #endregion
}
