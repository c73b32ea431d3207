/*
 * A static facade that turns calls for Graph domain, user and group data into response objects
 * instead of thrown exceptions. Each public method builds a Logger from the caller's LoggerInfo
 * and starts from a fresh response. It checks its arguments through Parameter, awaits one
 * API.Graph call and logs the fields it got back. Any exception inside the try block is logged and
 * recorded on the response through SetErrorCode. The return code is logged on both paths before
 * the response is returned. No state is shared between calls apart from the one-time static
 * constructor.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using AzureAD.Library.Helpers;
using IdentityProviderLibrary.Messages;
using API = AzureAD.Library.API;

namespace IdentityProviderLibrary
{
    // AzureAD.Library
    public class AzureAdLibrary
    {
        /// <summary>
        /// A static constructor runs once, before the first access to any static member, so
        /// DependentAssembly.BindingRedirect has already run before any method here reaches the
        /// Graph classes.
        /// </summary>
        static AzureAdLibrary()
        {
            DependentAssembly.BindingRedirect();
        }

        // Domains
        public static async Task<DomainResponse> GetDomainNamesForTenantAsync(string accessToken, LoggerInfo loggerInfo)
        {
            // The logger is created outside the try block, so an exception thrown by CreateLogger
            // is not turned into an error code.
            Logger log = Logger.CreateLogger(loggerInfo);

            // The response is allocated before the try block so the catch has an object to mark.
            // If the Graph call throws, the caller receives this empty instance carrying only the
            // error code.
            DomainResponse response = new DomainResponse();
            try
            {
                // Validation sits inside the try block, so any exception it raises goes through
                // the same LogException and SetErrorCode path as a failed Graph call.
                Parameter.CheckIsNullOrEmpty("accessToken", accessToken, log);
                // ConfigureAwait(false) means the code after the await does not need the caller's
                // synchronization context, so a caller that blocks on the returned task does not
                // deadlock on that context.
                response = await new API.Graph.Domains(log).GetDomainNamesForTenant(accessToken).ConfigureAwait(false);
                log.LogInformation("primaryDomainName: " + response.PrimaryDomainName);
                // AdditionalDomains is serialized to JSON so the whole collection appears in one
                // log line.
                log.LogInformation("additionalDomains: " + JsonConvert.SerializeObject(response.AdditionalDomains));
            }
            catch (Exception ex)
            {
                log.LogException(ex);
                response.SetErrorCode(ex);
            }
            // This runs on both the success path and the error path, so every call ends with its
            // return code in the log.
            log.LogReturnCode(response);
            return response;
        }

        // User and Group
        public static async Task<UserAndGroupResponse> GetIdForUserNameOrGroupNameAsync(string accessToken, string name, ObjectType type, LoggerInfo loggerInfo)
        {
            Logger log = Logger.CreateLogger(loggerInfo);

            UserAndGroupResponse response = new UserAndGroupResponse();
            try
            {
                Parameter.CheckIsNullOrEmpty("accessToken", accessToken, log);
                Parameter.CheckIsNullOrEmpty("name", name, log);
                // The ObjectType passed in is forwarded unchanged and tells GetId which kind of
                // object name to resolve.
                response = await new API.Graph.UserAndGroup(log).GetId(accessToken, name, type).ConfigureAwait(false);
                log.LogInformation("id: " + response.Id);
            }
            catch (Exception ex)
            {
                log.LogException(ex);
                response.SetErrorCode(ex);
            }
            log.LogReturnCode(response);
            return response;
        }

        // User and Group
        public static async Task<UserAndGroupResponse> GetNameForIdAsync(string accessToken, string id, LoggerInfo loggerInfo)
        {
            Logger log = Logger.CreateLogger(loggerInfo);

            UserAndGroupResponse response = new UserAndGroupResponse();
            try
            {
                Parameter.CheckIsNullOrEmpty("accessToken", accessToken, log);
                Parameter.CheckIsNullOrEmpty("id", id, log);
                response = await new API.Graph.UserAndGroup(log).GetName(accessToken, id).ConfigureAwait(false);
                log.LogInformation("name: " + response.Name);
                // Type is logged through string.Format, so the value's own string form is written.
                log.LogInformation(string.Format("type: {0}", response.Type));
            }
            catch (Exception ex)
            {
                log.LogException(ex);
                response.SetErrorCode(ex);
            }
            log.LogReturnCode(response);
            return response;
        }

        // User and Group
        public static async Task<ParentGroupResponse> GetParentGroupsForIdAsync(string accessToken, string id, bool includeIndirectParents, LoggerInfo loggerInfo)
        {
            Logger log = Logger.CreateLogger(loggerInfo);

            ParentGroupResponse response = new ParentGroupResponse();
            try
            {
                Parameter.CheckIsNullOrEmpty("accessToken", accessToken, log);
                Parameter.CheckIsNullOrEmpty("id", id, log);
                // includeIndirectParents is forwarded unchanged to GetParentGroups, which decides
                // whether the listing goes beyond direct parent groups.
                response = await new API.Graph.UserAndGroup(log).GetParentGroups(accessToken, id, includeIndirectParents).ConfigureAwait(false);
                log.LogInformation("parentGroups (ID[" + response.Id + "]): " + JsonConvert.SerializeObject(response.ParentGroups));
            }
            catch (Exception ex)
            {
                log.LogException(ex);
                response.SetErrorCode(ex);
            }
            log.LogReturnCode(response);
            return response;
        }

        // User and Group
        public static async Task<UserAndGroupResponse> GetObjectForSidAsync(string accessToken, string sid, LoggerInfo loggerInfo)
        {
            Logger log = Logger.CreateLogger(loggerInfo);

            UserAndGroupResponse response = new UserAndGroupResponse();
            try
            {
                Parameter.CheckIsNullOrEmpty("accessToken", accessToken, log);
                Parameter.CheckIsNullOrEmpty("sid", sid, log);
                // The id, name and type of the object are all taken from the one response that
                // GetObjectForSid returns for the sid.
                response = await new API.Graph.UserAndGroup(log).GetObjectForSid(accessToken, sid).ConfigureAwait(false);
                log.LogInformation("id: " + response.Id);
                log.LogInformation("name: " + response.Name);
                log.LogInformation(string.Format("type: {0}", response.Type));
            }
            catch (Exception ex)
            {
                log.LogException(ex);
                response.SetErrorCode(ex);
            }
            log.LogReturnCode(response);
            return response;
        }

        // Group
        public static async Task<SecurityGroupResponse> IsSecurityGroupAsync(string accessToken, string id, LoggerInfo loggerInfo)
        {
            Logger log = Logger.CreateLogger(loggerInfo);

            SecurityGroupResponse response = new SecurityGroupResponse();
            try
            {
                Parameter.CheckIsNullOrEmpty("accessToken", accessToken, log);
                Parameter.CheckIsNullOrEmpty("id", id, log);
                response = await new API.Graph.UserAndGroup(log).IsSecurityGroup(accessToken, id).ConfigureAwait(false);
                // The id and the flag are logged together so each log line shows which group the
                // answer is about.
                log.LogInformation(string.Format("isSecurityGroup (ID[{0}]): {1}", response.Id, response.IsSecurityGroup));
            }
            catch (Exception ex)
            {
                log.LogException(ex);
                response.SetErrorCode(ex);
            }
            log.LogReturnCode(response);
            return response;
        }

        // User and Group
        public static async Task<AttributeResponse> GetAttributesForIdAsync(string accessToken, string id, string fields, LoggerInfo loggerInfo)
        {
            Logger log = Logger.CreateLogger(loggerInfo);

            AttributeResponse response = new AttributeResponse();
            try
            {
                Parameter.CheckIsNullOrEmpty("accessToken", accessToken, log);
                Parameter.CheckIsNullOrEmpty("id", id, log);
                // Only accessToken and id are checked above; fields is passed as given, including
                // null or empty.
                response = await new API.Graph.UserAndGroup(log).GetAttributes(accessToken, id, fields).ConfigureAwait(false);
                log.LogInformation("attributes (ID[" + response.Id + "]): " + JsonConvert.SerializeObject(response.Attributes));
            }
            catch (Exception ex)
            {
                log.LogException(ex);
                response.SetErrorCode(ex);
            }
            log.LogReturnCode(response);
            return response;
        }

        // User
        public static async Task<ListObjectResponse> ListUserAsync(string accessToken, SearchCriteriaForUsersRequest searchCriteria, string nextLink, LoggerInfo loggerInfo)
        {
            Logger log = Logger.CreateLogger(loggerInfo);

            ListObjectResponse response = new ListObjectResponse();
            try
            {
                Parameter.CheckIsNullOrEmpty("accessToken", accessToken, log);
                // Search criteria are checked only on a first-page request. When nextLink is set,
                // the continuation link drives the query and searchCriteria may be null. For
                // example, a first call with MaxItems 100 passes the 10–500 range check, while
                // MaxItems 5 raises an exception that ends up as an error code.
                if (string.IsNullOrEmpty(nextLink))
                {
                    Parameter.CheckSearchCriteria(searchCriteria, log);
                    Parameter.CheckIsOutOfRange("MaxItems", searchCriteria.MaxItems, 10, 500, log);
                }
                // The null-conditional operators pass nulls to Get when a continuation call
                // supplies no criteria, so the nextLink request is not built from criteria values.
                response = await new API.Graph.ListObject(log, ObjectType.User).Get(
                    accessToken,
                    searchCriteria?.MaxItems, searchCriteria?.GroupId, searchCriteria?.Fields, 
                    searchCriteria?.OrderDescending, searchCriteria?.OrderByPrincipalName, searchCriteria?.Filter, nextLink).ConfigureAwait(false);
                // NextLink is logged so a caller can match the next page request to this response;
                // passing it back into this method fetches that page.
                log.LogInformation("users: " + JsonConvert.SerializeObject(response.Objects));
                log.LogInformation("nextLink: " + response.NextLink);
            }
            catch (Exception ex)
            {
                log.LogException(ex);
                response.SetErrorCode(ex);
            }
            log.LogReturnCode(response);
            return response;
        }

        // Group
        public static async Task<ListObjectResponse> ListGroupAsync(string accessToken, SearchCriteriaRequest searchCriteria, string nextLink, LoggerInfo loggerInfo)
        {
            Logger log = Logger.CreateLogger(loggerInfo);

            ListObjectResponse response = new ListObjectResponse();
            try
            {
                Parameter.CheckIsNullOrEmpty("accessToken", accessToken, log);
                if (string.IsNullOrEmpty(nextLink))
                {
                    // These are the same first-page checks as in ListUserAsync, applied to
                    // SearchCriteriaRequest.
                    Parameter.CheckSearchCriteria(searchCriteria, log);
                    Parameter.CheckIsOutOfRange("MaxItems", searchCriteria.MaxItems, 10, 500, log);
                }
                // The group listing passes a fixed false in the slot that ListUserAsync fills from
                // OrderByPrincipalName; every other argument comes from the criteria or from
                // nextLink.
                response = await new API.Graph.ListObject(log, ObjectType.Group).Get(
                    accessToken, 
                    searchCriteria?.MaxItems, searchCriteria?.GroupId, searchCriteria?.Fields, searchCriteria?.OrderDescending, false, searchCriteria?.Filter, nextLink).ConfigureAwait(false);
                log.LogInformation("groups: " + JsonConvert.SerializeObject(response.Objects));
                log.LogInformation("nextLink: " + response.NextLink);
            }
            catch (Exception ex)
            {
                log.LogException(ex);
                response.SetErrorCode(ex);
            }
            log.LogReturnCode(response);
            return response;
        }

        // User
        public static async Task<AvailableFieldResponse> GetAvailableFieldsForUserAsync(LoggerInfo loggerInfo)
        {
            Logger log = Logger.CreateLogger(loggerInfo);

            AvailableFieldResponse response = new AvailableFieldResponse();
            try
            {
                // No access token is taken or checked here, so the field list comes from
                // GetAvailableFields(ObjectType.User) without a token argument.
                response = await new API.Graph.UserAndGroup(log).GetAvailableFields(ObjectType.User).ConfigureAwait(false);
                log.LogInformation("AvailableFields: " + JsonConvert.SerializeObject(response.AvailableFields));
            }
            catch (Exception ex)
            {
                log.LogException(ex);
                response.SetErrorCode(ex);
            }
            log.LogReturnCode(response);
            return response;
        }

        // Group
        public static async Task<AvailableFieldResponse> GetAvailableFieldsForGroupAsync(LoggerInfo loggerInfo)
        {
            Logger log = Logger.CreateLogger(loggerInfo);

            AvailableFieldResponse response = new AvailableFieldResponse();
            try
            {
                // This is the same call as the user variant with ObjectType.Group, so both share
                // one code path in UserAndGroup.
                response = await new API.Graph.UserAndGroup(log).GetAvailableFields(ObjectType.Group).ConfigureAwait(false);
                log.LogInformation("AvailableFields: " + JsonConvert.SerializeObject(response.AvailableFields));
            }
            catch (Exception ex)
            {
                log.LogException(ex);
                response.SetErrorCode(ex);
            }
            log.LogReturnCode(response);
            return response;
        }

        // User
        public static async Task<ListObjectDeltaResponse> ListUserDeltaAsync(string accessToken, string fields, string nextLink, string deltaLink, LoggerInfo loggerInfo)
        {
            Logger log = Logger.CreateLogger(loggerInfo);

            ListObjectDeltaResponse response = new ListObjectDeltaResponse();
            try
            {
                Parameter.CheckIsNullOrEmpty("accessToken", accessToken, log);
                // fields is passed by ref, so it may be replaced by its normalized form before it
                // is sent. nextLink and deltaLink are not checked here.
                Parameter.CheckAndNormalizeFields(ObjectType.User, ref fields);
                // Both links are forwarded as given, and the response carries new NextLink and
                // DeltaLink values for the caller's next call.
                response = await new API.Graph.ListObjectDelta(log, ObjectType.User).Get(accessToken, fields, nextLink, deltaLink).ConfigureAwait(false);
                log.LogInformation("users: " + JsonConvert.SerializeObject(response.Objects));
                log.LogInformation("nextLink: " + response.NextLink);
                // DeltaLink is logged with NextLink so a log shows which link the caller received
                // for a follow-up call.
                log.LogInformation("deltaLink: " + response.DeltaLink);
            }
            catch (Exception ex)
            {
                log.LogException(ex);
                response.SetErrorCode(ex);
            }
            log.LogReturnCode(response);
            return response;
        }
    }
}
