/*
 * Resolves single users and groups in Microsoft Graph: name to id, id to name, on-premises SID to
 * object, parent groups, security-group status and selected attributes, plus the static field
 * lists offered to callers. Most public methods try the user form of a request first. When the
 * private helper throws KeyNotFoundException because nothing matched, they repeat the request as a
 * group request, and an exception from that group attempt reaches the caller. The private helpers
 * build OData query strings, with EscapeFilterValue quoting every $filter literal, and
 * ParseFromValue or ParseDisplayNameFromMember read the value array of each reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using AzureAD.Library.Helpers;
using IdentityProviderLibrary.Messages;
using Newtonsoft.Json.Linq;

namespace AzureAD.Library.API.Graph
{
    internal class UserAndGroup
    {
        private readonly GraphApi GraphApi;
        /// <summary>
        /// The logger of this instance's ParseDisplayNameFromMember.
        /// </summary>
        private readonly Logger Log;
        
        /// <summary>
        /// This list is the $select of a full users delta query and, in this order, the list
        /// GetAvailableFields returns for users.
        /// </summary>
        internal static readonly List<string> AvailableFieldsForUsers = new List<string>
        {
            "id",
            "userPrincipalName",
            "businessPhones",
            "displayName",
            "givenName",
            "jobTitle",
            "mail",
            "mobilePhone",
            "officeLocation",
            "preferredLanguage",
            "surname",
            "accountEnabled",
            "city",
            "companyName",
            "country",
            "department",
            "employeeId",
            "postalCode",
            "proxyAddresses",
            "state",
            "streetAddress",
            "usageLocation",
            "onPremisesDistinguishedName",
            "onPremisesDomainName",
            "onPremisesExtensionAttributes",
            "onPremisesImmutableId",
            "onPremisesSamAccountName",
            "onPremisesSecurityIdentifier",
            "onPremisesUserPrincipalName"
        };
        /// <summary>
        /// The group counterpart is used for group delta queries and by GetAvailableFields whenever
        /// the type is not User, Undefined included.
        /// </summary>
        internal static readonly List<string> AvailableFieldsForGroups = new List<string>
        {
            "id",
            "displayName",
            "deletedDateTime",
            "classification",
            "createdDateTime",
            "creationOptions",
            "description",
            "expirationDatetime",
            "groupTypes",
            "isAssignableToRole",
            "mail",
            "mailEnabled",
            "mailNickname",
            "membershipRule",
            "membershipRuleProcessingState",
            "onPremisesDomainName",
            "onPremisesLastSyncDateTime",
            "onPremisesNetBiosName",
            "onPremisesSamAccountName",
            "onPremisesSecurityIdentifier",
            "onPremisesSyncEnabled",
            "preferredDataLocation",
            "preferredLanguage",
            "proxyAddresses",
            "renewedDateTime",
            "resourceBehaviorOptions",
            "resourceProvisioningOptions",
            "securityEnabled",
            "securityIdentifier",
            "theme",
            "visibility",
            "onPremisesProvisioningErrors",
            "accountEnabled"
        };

        internal UserAndGroup(Logger log)
        {
            GraphApi = new GraphApi(log);
            Log = log;
        }

        /// <summary>
        /// User and Group each call only their own lookup. Any other type, such as Undefined, tries
        /// the user name first and falls back to a group display name when no user matched. The
        /// response echoes the type passed in, so in that fallback case it stays Undefined and does
        /// not show which lookup succeeded.
        /// </summary>
        internal async Task<UserAndGroupResponse> GetId(string accessToken, string name, ObjectType type)
        {
            string id;
            switch (type)
            {
                case ObjectType.User:
                    id = await GetIdForUserName(accessToken, name).ConfigureAwait(false);
                    break;
                case ObjectType.Group:
                    id = await GetIdForGroupName(accessToken, name).ConfigureAwait(false);
                    break;
                default:
                    try
                    {
                        id = await GetIdForUserName(accessToken, name).ConfigureAwait(false);
                    }
                    catch (KeyNotFoundException)
                    {
                        id = await GetIdForGroupName(accessToken, name).ConfigureAwait(false);
                    }
                    break;
            }
            return new UserAndGroupResponse {
                Id = id,
                Type = type,
                Name = name
            };
        }

        /// <summary>
        /// The id is tried as a user first; when the user reply has no userPrincipalName, the id is
        /// looked up among groups, and Type reports which lookup produced the name.
        /// </summary>
        internal async Task<UserAndGroupResponse> GetName(string accessToken, string id)
        {
            string name;
            ObjectType type;
            try
            {
                name = await GetNameForUserId(accessToken, id).ConfigureAwait(false);
                type = ObjectType.User;
            }
            catch (KeyNotFoundException)
            {
                name = await GetNameForGroupId(accessToken, id).ConfigureAwait(false);
                type = ObjectType.Group;
            }
            return new UserAndGroupResponse {
                Id = id,
                Type = type,
                Name = name
            };
        }

        internal async Task<ParentGroupResponse> GetParentGroups(string accessToken, string id, bool includeIndirectParents)
        {
            // memberOf returns direct parents only, while transitiveMemberOf also includes groups
            // reached through nested membership.
            var usedMemberOfFunction = includeIndirectParents 
                ? "transitiveMemberOf" 
                : "memberOf";
            Dictionary<string, string> parentGroups;
            // An empty value array on the user path also raises KeyNotFoundException, so a user
            // with no parent groups gets a second request on the group path with the same id.
            try
            {
                parentGroups = await GetParentGroupsForId(accessToken, ObjectType.User, id, usedMemberOfFunction).ConfigureAwait(false);
            }
            catch (KeyNotFoundException)
            {
                parentGroups = await GetParentGroupsForId(accessToken, ObjectType.Group, id, usedMemberOfFunction).ConfigureAwait(false);
            }
            return new ParentGroupResponse {
                Id = id,
                ParentGroups = parentGroups
            };
        }
        
        /// <summary>
        /// Users are tried first; ParseFromValue throws when no user has that
        /// onPremisesSecurityIdentifier, and that exception starts the group attempt.
        /// </summary>
        internal async Task<UserAndGroupResponse> GetObjectForSid(string accessToken, string sid)
        {
            UserAndGroupResponse response;
            try
            {
                response = await GetObjectForSid(accessToken, ObjectType.User, sid).ConfigureAwait(false);
            }
            catch (KeyNotFoundException)
            {
                response = await GetObjectForSid(accessToken, ObjectType.Group, sid).ConfigureAwait(false);
            }
            return response;
        }
        
        internal async Task<SecurityGroupResponse> IsSecurityGroup(string accessToken, string id)
        {
            var response = await GraphApi.Get($"v1.0/groups/?$select=groupTypes,securityEnabled,visibility&$filter=id eq '{EscapeFilterValue(id)}'", accessToken).ConfigureAwait(false);
            // groupTypes is an array, and ParseFromValue yields its first element, or null when
            // the array is empty, so a group with groupTypes ["Unified"] is never reported as a
            // security group. securityEnabled true converts to "True", which equals
            // bool.TrueString. An id that matches no group throws KeyNotFoundException, with no
            // user fallback.
            var groupTypes = ParseFromValue("groupTypes", response);
            return new SecurityGroupResponse
            {
                Id = id,
                // A distribution list also has no groupTypes, but is not security enabled.
                IsSecurityGroup = string.IsNullOrEmpty(groupTypes) && ParseFromValue("securityEnabled", response) == bool.TrueString
            };
        }
        
        internal async Task<AttributeResponse> GetAttributes(string accessToken, string id, string fields)
        {
            Dictionary<string, object> attributes;
            try
            {
                attributes = await GetAttributesForId(accessToken, ObjectType.User, id, fields).ConfigureAwait(false);
            }
            catch (KeyNotFoundException)
            {
                attributes = await GetAttributesForId(accessToken, ObjectType.Group, id, fields).ConfigureAwait(false);
            }
            return new AttributeResponse {
                Id = id,
                Attributes = attributes
            };
        }

        /// <summary>
        /// Returns a completed task without any request; each field name gets a display name from
        /// Parameter.ToTitleCaseWithSpace, in list order.
        /// </summary>
        internal Task<AvailableFieldResponse> GetAvailableFields(ObjectType type)
        {
            var response = new List<Field>();
            var availableFields = type == ObjectType.User ? AvailableFieldsForUsers : AvailableFieldsForGroups;
            availableFields.ForEach(f => response.Add(
                new Field {
                    FieldName = f, 
                    DisplayName = Parameter.ToTitleCaseWithSpace(f)
                }
            ));
            return Task.FromResult(new AvailableFieldResponse {
                AvailableFields = response
            });
        }
        
        /// <summary>
        /// Normalizes fields for the given type, then filters on id. The result starts with type,
        /// which is the enum number as a string ("1" for users, "2" for groups), then name,
        /// followed by the selected fields.
        /// </summary>
        private async Task<Dictionary<string, object>> GetAttributesForId(string accessToken, ObjectType type, string id, string fields)
        {
            Parameter.CheckAndNormalizeFields(type, ref fields);
            var response = await GraphApi.Get($"v1.0/{GraphApi.GetNameOfResource(type)}/?$select={fields}&$filter=id eq '{EscapeFilterValue(id)}'", accessToken).ConfigureAwait(false);
            // Takes only the first match. A missing or empty value array throws
            // KeyNotFoundException, which reaches GetAttributes and triggers the group fallback.
            var attributes = (JObject)response["value"]?.First ?? throw new KeyNotFoundException();
            attributes?.Remove("@odata.id");
            // The name comes from the display-name field of the first entry, the same object taken
            // above.
            attributes?.AddFirst(new JProperty("name", ParseFromValue(GraphApi.GetNameOfDisplayName(type), response)));
            attributes?.AddFirst(new JProperty("type", ((int) type).ToString()));
            return attributes?.ToObject<Dictionary<string, object>>();
        }
                
        /// <summary>
        /// Both id and name come from the first matching entry; no match makes ParseFromValue
        /// throw, which the public overload uses to switch to groups.
        /// </summary>
        private async Task<UserAndGroupResponse> GetObjectForSid(string accessToken, ObjectType type, string sid)
        {
            var response = await GraphApi.Get($"v1.0/{GraphApi.GetNameOfResource(type)}/?$select=id,{GraphApi.GetNameOfDisplayName(type)}&$filter=onPremisesSecurityIdentifier eq '{EscapeFilterValue(sid)}'", accessToken).ConfigureAwait(false);
            return new UserAndGroupResponse
            {
                Id = ParseFromValue("id", response),
                Name = ParseFromValue(GraphApi.GetNameOfDisplayName(type), response),
                Type = type
            };
        }
        
        private async Task<string> GetIdForUserName(string accessToken, string name)
        {
            // A user can be addressed by principal name directly in the path, so no filter is used
            // here. The name is escaped, so a guest's #EXT# stays part of the path.
            var response = await GraphApi.Get($"v1.0/users/{Uri.EscapeDataString(name)}?$select=id", accessToken).ConfigureAwait(false);
            var value = response["id"];
            // A reply without id throws KeyNotFoundException, which GetId catches to fall back to
            // groups when the type is neither User nor Group.
            return (value ?? throw new KeyNotFoundException()).Value<string>();
        }

        private async Task<string> GetIdForGroupName(string accessToken, string name)
        {
            // When several groups share a display name, the id of the first returned entry is
            // used.
            var response = await GraphApi.Get($"v1.0/groups/?$select=id&$filter=displayName eq '{EscapeFilterValue(name)}'", accessToken).ConfigureAwait(false);
            return ParseFromValue("id", response);
        }

        private async Task<string> GetNameForUserId(string accessToken, string id)
        {
            // A reply lacking userPrincipalName throws KeyNotFoundException, so GetName retries
            // the id as a group.
            var response = await GraphApi.Get($"v1.0/users/{id}?$select=userPrincipalName", accessToken).ConfigureAwait(false);
            var value = response["userPrincipalName"];
            return (value ?? throw new KeyNotFoundException()).Value<string>();
        }
        
        private async Task<string> GetNameForGroupId(string accessToken, string id)
        {
            var response = await GraphApi.Get($"v1.0/groups/?$select=displayName&$filter=id eq '{EscapeFilterValue(id)}'", accessToken).ConfigureAwait(false);
            return ParseFromValue("displayName", response);
        }
        
        private async Task<Dictionary<string, string>> GetParentGroupsForId(string accessToken, ObjectType type, string id, string usedMemberOfFunction)
        {
            // Only id and displayName are selected, the two values kept for each parent group.
            var response = await GraphApi.Get($"v1.0/{GraphApi.GetNameOfResource(type)}/{id}/{usedMemberOfFunction}?$select=id,displayName", accessToken).ConfigureAwait(false);
            return ParseDisplayNameFromMember(response);
        }

        /// <summary>
        /// Doubles each single quote so the value stays one OData string literal: a'b becomes a''b,
        /// and null stays null.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Throws KeyNotFoundException when the reply has no value array or the array is empty;
        /// otherwise returns the selected property of the first entry as a string.
        /// </summary>
        private static string ParseFromValue(string selected, JObject graphResponse)
        {
            var value = graphResponse["value"];
            if (value == null || !value.HasValues)
            {
                throw new KeyNotFoundException();
            }
            return value.Select(i => i[selected]).Values<string>().FirstOrDefault();
        }
        
        private Dictionary<string, string> ParseDisplayNameFromMember(JObject graphResponse)
        {
            var value = graphResponse["value"];
            if (value == null || !value.HasValues)
            {
                throw new KeyNotFoundException();
            }
            Log.LogInformation($"Input values: {value}", nameof(ParseDisplayNameFromMember));
            return value.Where(i => i["@odata.type"]?.ToString() == "#microsoft.graph.group").Select(i => new KeyValuePair<string, string>(i["id"]?.ToString(), i["displayName"]?.ToString()))
                .ToDictionary(x => x.Key, x => x.Value);
        }
    }
}
