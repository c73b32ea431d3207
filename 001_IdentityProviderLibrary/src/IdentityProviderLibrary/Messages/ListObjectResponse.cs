/*
 * Holds the result of a listing call, with each object a field-to-value dictionary. The links
 * start empty; Objects starts null.
 */
using System.Collections.Generic;

namespace IdentityProviderLibrary.Messages
{
    public class ListObjectResponse: ApiResponse
    {
        public string NextLink { get; set; } = string.Empty;
        public List<Dictionary<string, object>> Objects { get; set; }
    }

    public class ListObjectDeltaResponse : ListObjectResponse
    {
        public string DeltaLink { get; set; } = string.Empty;
    }
}
