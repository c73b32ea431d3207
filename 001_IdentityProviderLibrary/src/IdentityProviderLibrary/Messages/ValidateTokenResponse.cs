/*
 * Holds a token check result: a validity flag, Id and Name starting empty, and a claims map
 * starting null.
 */
using System.Collections.Generic;

namespace IdentityProviderLibrary.Messages
{
    public class ValidateTokenResponse: ApiResponse
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public bool IsValid { get; set; }
        public Dictionary<string, string> Claims { get; set; }
    }
}
