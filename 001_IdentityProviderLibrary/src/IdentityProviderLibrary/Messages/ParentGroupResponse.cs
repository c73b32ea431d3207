/*
 * Pairs an object Id with a string map of groups; ParentGroups starts null.
 */
using System.Collections.Generic;

namespace IdentityProviderLibrary.Messages
{
    public class ParentGroupResponse : ApiResponse
    {
        public string Id { get; set; } = string.Empty;
        public Dictionary<string, string> ParentGroups { get; set; }
    }
}
