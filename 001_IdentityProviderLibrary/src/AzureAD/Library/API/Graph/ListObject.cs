/*
 * Lists users or groups from Microsoft Graph one page at a time and turns each entry into a
 * dictionary. Get chooses between a fresh query built by NewSearch and a later page fetched with a
 * next link from an earlier reply. Both paths end in CreateResponse, which copies the paging link
 * out and puts a name entry first in every object. The object type is fixed for each instance and
 * sets the resource path, the field check and the name lookup.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AzureAD.Library.Helpers;
using IdentityProviderLibrary.Messages;
using Newtonsoft.Json.Linq;

namespace AzureAD.Library.API.Graph 
{
    internal class ListObject
    {
        private readonly Logger Log;
        private readonly GraphApi GraphApi;
        /// <summary>
        /// Users or groups, for this instance alone, including the name lookup in CreateResponse.
        /// </summary>
        private readonly ObjectType Type;

        internal ListObject(Logger log, ObjectType type)
        {
            Log = log;
            GraphApi = new GraphApi(log);
            Type = type;
        }

        /// <summary>
        /// A non-empty nextLink takes precedence, and every filter and ordering argument is then
        /// ignored because the request uses the link as given.
        /// </summary>
        internal async Task<ListObjectResponse> Get(string accessToken, int? maxItems, string groupId, string fields, bool? orderDescending, bool? orderByPrincipalName, string filter, string nextLink)
        {
            return string.IsNullOrEmpty(nextLink) 
                ? await NewSearch(accessToken, maxItems, groupId, fields, orderDescending, orderByPrincipalName, filter).ConfigureAwait(false) 
                : await ContinuedSearchWithNextLink(accessToken, nextLink).ConfigureAwait(false);
        }

        private async Task<ListObjectResponse> NewSearch(string accessToken, int? maxItems, string groupId, string fields, bool? orderDescending, bool? orderByPrincipalName, string filter)
        {
            Parameter.CheckAndNormalizeFields(Type, ref fields);
            // With a groupId the query lists that group's members instead of the whole resource.
            var resource = string.IsNullOrEmpty(groupId) 
                ? GraphApi.GetNameOfResource(Type) 
                : GraphApi.GetPathOfMembers(Type, groupId);
            var orderByName = (orderByPrincipalName ?? false) 
                ? "userPrincipalName" 
                : "displayName";
            // Null counts as false for both flags; for example, orderDescending true with
            // orderByPrincipalName null gives $orderby=displayName%20desc.
            var orderOption = (orderDescending ?? false) 
                ? "%20desc" 
                : "";
            var response = await GraphApi.Get($"v1.0/{resource}/?$top={maxItems}&$select={fields}&$filter={filter}&$orderby={orderByName}{orderOption}&$count=true", accessToken).ConfigureAwait(false);
            return CreateResponse(response);
        }
        
        private async Task<ListObjectResponse> ContinuedSearchWithNextLink(string accessToken, string nextLink)
        {
            Parameter.CheckUrl(nextLink, "skiptoken", Log);
            var response = await GraphApi.GetFullRequestUri(nextLink, accessToken).ConfigureAwait(false);
            return CreateResponse(response);
        }

        private ListObjectResponse CreateResponse(JObject graphResponse)
        {
            // This link is absent on the last page, so NextLink is then null.
            var nextLink = graphResponse["@odata.nextLink"]?.ToString();
            var response = new ListObjectResponse {
                Objects = new List<Dictionary<string, object>>(),
                NextLink = nextLink
            };
            // Each entry loses its @odata.id and gains a name copied from the type's display-name
            // field; if that field was not selected, the name is null.
            foreach (JObject value in graphResponse["value"])
            {
                value?.Remove("@odata.id");
                value?.AddFirst(new JProperty("name",
                    value[GraphApi.GetNameOfDisplayName(Type)])); // move Name to the first place
                response.Objects.Add(value?.ToObject<Dictionary<string, object>>());
            }
            return response;
        }
    }
}
