/*
 * Search options for listings: GroupId and Fields start empty, Filter starts null and MaxItems
 * defaults to 100; the user variant adds an ordering flag.
 */
namespace IdentityProviderLibrary.Messages
{
    public class SearchCriteriaForUsersRequest: SearchCriteriaRequest
    {
        public bool OrderByPrincipalName { get; set; }
    }

    public class SearchCriteriaRequest
    {
        public string GroupId { get; set; } = string.Empty;
        public string Fields { get; set; } = string.Empty;
        public string Filter { get; set; }
        public bool OrderDescending { get; set; }
        public int MaxItems { get; set; } = 100;
    }
}
