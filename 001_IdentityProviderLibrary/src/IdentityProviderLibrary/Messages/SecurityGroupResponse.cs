/*
 * Pairs an object Id with a flag marking a security group.
 */
namespace IdentityProviderLibrary.Messages
{
    public class SecurityGroupResponse: ApiResponse
    {
        public string Id { get; set; } = string.Empty;
        public bool IsSecurityGroup { get; set; }
    }
}
