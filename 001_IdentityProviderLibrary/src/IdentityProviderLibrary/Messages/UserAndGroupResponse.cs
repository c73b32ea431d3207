/*
 * Identifies one object by Id, Name and ObjectType; the strings start empty.
 */
namespace IdentityProviderLibrary.Messages
{
    public class UserAndGroupResponse : ApiResponse
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public ObjectType Type { get; set; }
    }
}
