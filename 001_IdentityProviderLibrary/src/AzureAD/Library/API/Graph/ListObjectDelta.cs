/*
 * Runs Microsoft Graph delta queries for users or groups and turns each page into filtered
 * dictionaries that mark each entry as added or updated, or as deleted. Get routes a call three
 * ways: a next link continues the current round, a delta link asks for changes since a finished
 * round, and with neither link a full initial query is sent. Every path ends in CreateResponse,
 * which returns both links for the caller to pass into a later Get.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AzureAD.Library.Helpers;
using IdentityProviderLibrary.Messages;
using Newtonsoft.Json.Linq;

namespace AzureAD.Library.API.Graph 
{
    internal class ListObjectDelta
    {
        private readonly Logger Log;
        private readonly GraphApi GraphApi;
        /// <summary>
        /// Users or groups, for this instance alone, like ListObject.Type.
        /// </summary>
        private readonly ObjectType Type;

        internal ListObjectDelta(Logger log, ObjectType type)
        {
            Log = log;
            GraphApi = new GraphApi(log);
            Type = type;
        }

        /// <summary>
        /// nextLink is checked first, so when both links are given the delta link is ignored.
        /// </summary>
        internal async Task<ListObjectDeltaResponse> Get(string accessToken, string fields, string nextLink, string deltaLink)
        {
            if (string.IsNullOrEmpty(nextLink))
            {
                return string.IsNullOrEmpty(deltaLink) 
                    ? await NewSearch(accessToken, fields).ConfigureAwait(false) 
                    : await ContinuedSearchWithDeltaLink(accessToken, fields, deltaLink).ConfigureAwait(false);
            }
            return await ContinuedSearchWithNextLink(accessToken, fields, nextLink).ConfigureAwait(false);
        }

        private async Task<ListObjectDeltaResponse> NewSearch(string accessToken, string fields)
        {
            // The fields argument is applied only when filtering each entry; the request itself
            // always selects every field of its type.
            const int maxItems = 100;
            // The request targets the type's resource name followed by /delta, with $top=100 and a
            // $select that joins every name in the matching UserAndGroup field list with commas.
            var resource = $"{GraphApi.GetNameOfResource(Type)}/delta";
            var availableFields = string.Join(",", Type == ObjectType.User ? UserAndGroup.AvailableFieldsForUsers : UserAndGroup.AvailableFieldsForGroups);
            var response = await GraphApi.Get($"v1.0/{resource}/?$top={maxItems}&$select={availableFields}&$count=true", accessToken).ConfigureAwait(false);
            return CreateResponse(response, fields);
        }

        private async Task<ListObjectDeltaResponse> ContinuedSearchWithNextLink(string accessToken, string fields, string nextLink)
        {
            Parameter.CheckUrl(nextLink, "skiptoken", Log);
            var response = await GraphApi.GetFullRequestUri(nextLink, accessToken).ConfigureAwait(false);
            return CreateResponse(response, fields);
        }

        private async Task<ListObjectDeltaResponse> ContinuedSearchWithDeltaLink(string accessToken, string fields, string deltaLink)
        {
            // Delta links are checked with the deltatoken marker; next links are checked with
            // skiptoken.
            Parameter.CheckUrl(deltaLink, "deltatoken", Log);
            var response = await GraphApi.GetFullRequestUri(deltaLink, accessToken).ConfigureAwait(false);
            return CreateResponse(response, fields);
        }

        private ListObjectDeltaResponse CreateResponse(JObject graphResponse, string fields)
        {
            // name and operation are appended so they survive the field filter below.
            fields = fields + ",name,operation";
            var nextLink = graphResponse["@odata.nextLink"]?.ToString();
            var deltaLink = graphResponse["@odata.deltaLink"]?.ToString();
            var response = new ListObjectDeltaResponse
            {
                Objects = new List<Dictionary<string, object>>(),
                NextLink = nextLink,
                DeltaLink = deltaLink
            };
            // The order of steps matters: operation is derived from @removed before that key is
            // dropped, and name is added after operation, so name ends up as the first key.
            foreach (JObject value in graphResponse["value"])
            {
                value?.Remove("@odata.id");
                // For example, an entry carrying @removed gets operation 1, matching
                // DeltaQueryOperation.Deleted, and an entry without it gets 0, AddedOrUpdated.
                value?.AddFirst(new JProperty("operation", value["@removed"] != null ? 1 : 0));
                value?.Remove("@removed");
                value?.AddFirst(new JProperty("name", value[GraphApi.GetNameOfDisplayName(Type)]));
                var returnedObject = value?.ToObject<Dictionary<string, object>>();
                // Only whole field names pass: with fields "mail", a key named "ail" does not.
                var filteredObject = returnedObject?.Where(i => fields.Split(',').Contains(i.Key)).ToDictionary(x => x.Key, x => x.Value);
                // Every requested field appears in the result; for example, fields "id,mail" on a
                // deleted entry that holds only id yields id, name, operation and mail, with mail
                // set to null.
                AddRequiredNullFieldsToResponse(fields, filteredObject);
                response.Objects.Add(filteredObject);
            }
            return response;
        }

        /// <summary>
        /// Changes the given dictionary in place, adding a null entry for each comma-separated name
        /// it lacks; names already present keep their values.
        /// </summary>
        private static void AddRequiredNullFieldsToResponse(string requiredFields, Dictionary<string, object> user)
        {
            var requiredFieldsArray = requiredFields.Split(',');
            var missingFieldsArray = requiredFieldsArray.Where(field => !user.ContainsKey(field)).ToArray();
            foreach (var f in missingFieldsArray)
            {
                user.Add(f, null);
            }
        }
    }
}
