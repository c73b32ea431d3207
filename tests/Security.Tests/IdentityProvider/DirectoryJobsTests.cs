/*
 * Exercises AzureAdLibrary's directory queries against the service at standIn.BaseUrl, using an
 * app token obtained through the fixture. The service answers from the JSON in DirectoryFile.
 * Tests that need other data write a changed copy of SampleDirectory there, and finally writes
 * SampleDirectory back so later tests see the sample again. The Collection attribute places these
 * tests in one xUnit collection with the sign-in tests, so they share one StandInFixture and do
 * not run in parallel with each other. The constants hold the sample directory's object ids that
 * the assertions compare against.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using IdentityProviderLibrary;
using IdentityProviderLibrary.Messages;
using Xunit;

namespace Security.Tests.IdentityProvider
{
    /// <summary>
    /// Directory jobs of AzureAdLibrary against the Graph stand-in, with an app token from the
    /// sign-in stand-in.
    /// </summary>
    [Collection("StandIn")]
    public class DirectoryJobsTests
    {
        private const string Alice = "a0000000-0000-0000-0000-000000000001";
        private const string Bob = "a0000000-0000-0000-0000-000000000002";
        private const string Carol = "a0000000-0000-0000-0000-000000000003";
        private const string Sales = "b0000000-0000-0000-0000-000000000001";
        private const string AllStaff = "b0000000-0000-0000-0000-000000000002";
        private const string TeamSite = "b0000000-0000-0000-0000-000000000003";
        private const string Newsletter = "b0000000-0000-0000-0000-000000000004";

        private readonly StandInFixture standIn;
        private readonly string token;

        public DirectoryJobsTests(StandInFixture standIn)
        {
            this.standIn = standIn;
            // xUnit builds a new class instance for each test, so each test gets its own app token
            // from the fixture.
            token = standIn.AppToken();
        }

        [Fact]
        public async Task Domains_SplitInitialFromTheOthers()
        {
            // A null logger is accepted. The initial domain comes back as PrimaryDomainName and
            // the other domains, in the order asserted, as AdditionalDomains.
            var response = await AzureAdLibrary.GetDomainNamesForTenantAsync(token, null);

            Assert.False(response.IsError, response.ErrorMessage);
            Assert.Equal("contoso.test", response.PrimaryDomainName);
            Assert.Equal(new[] { "contoso.example", "sales.contoso.example" }, response.AdditionalDomains);
        }

        [Fact]
        public async Task IdAndName_ResolveUsersFirstThenGroups()
        {
            // Typed lookups resolve a user by principal name and a group by display name, each
            // returning the object id.
            var user = await AzureAdLibrary.GetIdForUserNameOrGroupNameAsync(token, "alice@contoso.test", ObjectType.User, null);
            Assert.Equal(Alice, user.Id);
            var group = await AzureAdLibrary.GetIdForUserNameOrGroupNameAsync(token, "Sales", ObjectType.Group, null);
            Assert.Equal(Sales, group.Id);
            // With ObjectType.Undefined the lookup is not limited to one kind, so the group name
            // All Staff still resolves to its id.
            var fallBack = await AzureAdLibrary.GetIdForUserNameOrGroupNameAsync(token, "All Staff", ObjectType.Undefined, null);
            Assert.Equal(AllStaff, fallBack.Id);

            // GetNameForIdAsync reports both the name and the kind of object: a user's principal
            // name or a group's display name.
            var userName = await AzureAdLibrary.GetNameForIdAsync(token, Carol, null);
            Assert.Equal(("carol@contoso.test", ObjectType.User), (userName.Name, userName.Type));
            var groupName = await AzureAdLibrary.GetNameForIdAsync(token, TeamSite, null);
            Assert.Equal(("Team Site", ObjectType.Group), (groupName.Name, groupName.Type));

            // An id that matches nothing, and a name that matches nothing, are reported as
            // ErrorCode.NotFound in the response rather than thrown.
            var unknown = await AzureAdLibrary.GetNameForIdAsync(token, "c0000000-0000-0000-0000-000000000000", null);
            Assert.Equal(ErrorCode.NotFound, unknown.ErrorCode);
            var unknownGroup = await AzureAdLibrary.GetIdForUserNameOrGroupNameAsync(token, "No Such Group", ObjectType.Undefined, null);
            Assert.Equal(ErrorCode.NotFound, unknownGroup.ErrorCode);

            // A guest's user principal name carries #EXT#, which must reach the service whole.
            var directory = JsonNode.Parse(standIn.SampleDirectory);
            try
            {
                directory["users"].AsArray().Add(new JsonObject { ["id"] = "a0000000-0000-0000-0000-000000000005", ["userPrincipalName"] = "erin_example.org#EXT#@contoso.test" });
                // The service reads the directory from DirectoryFile, so writing the changed JSON
                // there makes the guest visible to the next request.
                File.WriteAllText(standIn.DirectoryFile, directory.ToJsonString());
                var guest = await AzureAdLibrary.GetIdForUserNameOrGroupNameAsync(token, "erin_example.org#EXT#@contoso.test", ObjectType.User, null);
                Assert.Equal("a0000000-0000-0000-0000-000000000005", guest.Id);
            }
            finally
            {
                // Restores the sample directory whether or not the guest lookup passed.
                File.WriteAllText(standIn.DirectoryFile, standIn.SampleDirectory);
            }
        }

        [Fact]
        public async Task ParentGroups_DirectOrTransitive()
        {
            var direct = await AzureAdLibrary.GetParentGroupsForIdAsync(token, Alice, false, null);
            // ParentGroups maps group id to display name; the keys are sorted by id before
            // comparing because the returned order is not checked.
            Assert.Equal(new[] { Sales, TeamSite }, direct.ParentGroups.Keys.OrderBy(k => k));

            var transitive = await AzureAdLibrary.GetParentGroupsForIdAsync(token, Alice, true, null);
            // Transitive mode adds All Staff, which the ofGroup query below shows to be the parent
            // of Sales.
            Assert.Equal(new[] { Sales, AllStaff, TeamSite }, transitive.ParentGroups.Keys.OrderBy(k => k));
            Assert.Equal("All Staff", transitive.ParentGroups[AllStaff]);

            // A group id works as the starting object too.
            var ofGroup = await AzureAdLibrary.GetParentGroupsForIdAsync(token, Sales, false, null);
            Assert.Equal(new[] { AllStaff }, ofGroup.ParentGroups.Keys);
        }

        [Fact]
        public async Task ObjectForSid_FindsUserOrGroup()
        {
            // A SID is matched against users and groups alike, and the response tells which kind
            // was found, with its id and name.
            var user = await AzureAdLibrary.GetObjectForSidAsync(token, "S-1-5-21-1000-1001", null);
            Assert.Equal((Alice, "alice@contoso.test", ObjectType.User), (user.Id, user.Name, user.Type));

            var group = await AzureAdLibrary.GetObjectForSidAsync(token, "S-1-5-21-1000-2001", null);
            Assert.Equal((Sales, "Sales", ObjectType.Group), (group.Id, group.Name, group.Type));
        }

        [Fact]
        public async Task SecurityGroup_IsOneWithoutGroupTypes()
        {
            // Sales answers true. Team Site, whose groupTypes contain Unified as the filter test
            // shows, and Newsletter both answer false without an error.
            Assert.True((await AzureAdLibrary.IsSecurityGroupAsync(token, Sales, null)).IsSecurityGroup);
            var unified = await AzureAdLibrary.IsSecurityGroupAsync(token, TeamSite, null);
            Assert.False(unified.IsError, unified.ErrorMessage);
            Assert.False(unified.IsSecurityGroup);
            var distributionList = await AzureAdLibrary.IsSecurityGroupAsync(token, Newsletter, null);
            Assert.False(distributionList.IsError, distributionList.ErrorMessage);
            Assert.False(distributionList.IsSecurityGroup);
        }

        [Fact]
        public async Task Attributes_OfUserAndOfGroup()
        {
            // The field list mixes spaces and case: MAIL comes back as mail, and noSuchField is
            // dropped without an error. In the key order, type and name come first and id and
            // userPrincipalName come last.
            var user = await AzureAdLibrary.GetAttributesForIdAsync(token, Bob, "department, MAIL, noSuchField", null);
            Assert.False(user.IsError, user.ErrorMessage);
            Assert.Equal(new[] { "type", "name", "mail", "department", "id", "userPrincipalName" }, user.Attributes.Keys);
            // type is returned as a string: 1 for this user and 2 for the group below.
            Assert.Equal("1", user.Attributes["type"]);
            Assert.Equal("bob@contoso.test", user.Attributes["name"]);
            Assert.Equal("Support", user.Attributes["department"]);

            var group = await AzureAdLibrary.GetAttributesForIdAsync(token, Sales, "securityEnabled", null);
            Assert.False(group.IsError, group.ErrorMessage);
            Assert.Equal("2", group.Attributes["type"]);
            Assert.Equal("Sales", group.Attributes["name"]);
            // Attribute values keep their JSON kind, so securityEnabled compares equal to the
            // boolean true rather than to a string.
            Assert.Equal(true, group.Attributes["securityEnabled"]);
        }

        [Fact]
        public async Task ListUsers_PagesOrdersAndListsMembers()
        {
            // With descending order the first page holds Carol and Bob and a NextLink carrying a
            // skiptoken.
            var criteria = new SearchCriteriaForUsersRequest { MaxItems = 10, Fields = "displayName", OrderDescending = true };
            var first = await AzureAdLibrary.ListUserAsync(token, criteria, null, null);
            Assert.False(first.IsError, first.ErrorMessage);
            Assert.Equal(new[] { "carol@contoso.test", "bob@contoso.test" }, first.Objects.Select(o => o["name"].ToString()));
            Assert.Contains("skiptoken", first.NextLink);

            // Following NextLink needs no criteria; the last page holds the remaining user and has
            // no NextLink, and the displayName asked for on the first call is still present.
            var second = await AzureAdLibrary.ListUserAsync(token, null, first.NextLink, null);
            Assert.False(second.IsError, second.ErrorMessage);
            Assert.Equal("Alice Adams", second.Objects.Single()["displayName"].ToString());
            Assert.Null(second.NextLink);

            // GroupId turns the listing into the members of that group, here ordered by user
            // principal name.
            var members = await AzureAdLibrary.ListUserAsync(token, new SearchCriteriaForUsersRequest { MaxItems = 10, GroupId = Sales, OrderByPrincipalName = true }, null, null);
            Assert.Equal(new[] { Alice, Carol }, members.Objects.Select(o => o["id"].ToString()));

            // A group listing started while the users are on their way leaves the users' names alone.
            var users = AzureAdLibrary.ListUserAsync(token, criteria, null, null);
            // The group listing is started before the user task is awaited, so the two requests
            // are in flight together.
            var groups = AzureAdLibrary.ListGroupAsync(token, new SearchCriteriaRequest { MaxItems = 10 }, null, null);
            Assert.Equal(first.Objects.Select(o => o["name"].ToString()), (await users).Objects.Select(o => o["name"].ToString()));
            Assert.False((await groups).IsError);

            // A MaxItems of 5 and an empty token are both reported as ParameterInvalid.
            var tooFew = await AzureAdLibrary.ListUserAsync(token, new SearchCriteriaForUsersRequest { MaxItems = 5 }, null, null);
            Assert.Equal(ErrorCode.ParameterInvalid, tooFew.ErrorCode);
            var noToken = await AzureAdLibrary.ListUserAsync("", criteria, null, null);
            Assert.Equal(ErrorCode.ParameterInvalid, noToken.ErrorCode);
            // A next link without a skiptoken is answered with TokenInvalid.
            var badLink = await AzureAdLibrary.ListUserAsync(token, null, standIn.BaseUrl + "/v1.0/users/?$top=2", null);
            Assert.Equal(ErrorCode.TokenInvalid, badLink.ErrorCode);
        }

        [Fact]
        public async Task ListGroups_WithFilter()
        {
            // Filter is passed as an expression on displayName. Fields adds groupTypes to the name
            // and id, which come back without being asked for.
            var criteria = new SearchCriteriaRequest { MaxItems = 10, Filter = "displayName eq 'Team Site'", Fields = "groupTypes" };
            var response = await AzureAdLibrary.ListGroupAsync(token, criteria, null, null);

            Assert.False(response.IsError, response.ErrorMessage);
            var group = response.Objects.Single();
            Assert.Equal("Team Site", group["name"].ToString());
            Assert.Equal(TeamSite, group["id"].ToString());
            Assert.Contains("Unified", group["groupTypes"].ToString());
        }

        [Fact]
        public async Task UserDelta_FirstRoundThenOnlyTheChanges()
        {
            // The first round has neither next link nor delta link. It is read page by page until
            // NextLink is empty, and the last page then carries the DeltaLink for later rounds.
            var page = await AzureAdLibrary.ListUserDeltaAsync(token, "", null, null, null);
            var seen = page.Objects.ToList();
            while (!string.IsNullOrEmpty(page.NextLink))
            {
                page = await AzureAdLibrary.ListUserDeltaAsync(token, "", page.NextLink, null, null);
                Assert.False(page.IsError, page.ErrorMessage);
                seen.AddRange(page.Objects);
            }
            Assert.Equal(new[] { Alice, Bob, Carol }, seen.Select(o => o["id"].ToString()));
            // Every object in the first round has operation 0; in the change round below 0 also
            // marks the added user and 1 marks the deleted one.
            Assert.All(seen, o => Assert.Equal(0, System.Convert.ToInt32(o["operation"])));
            Assert.Contains("deltatoken", page.DeltaLink);

            var directory = JsonNode.Parse(standIn.SampleDirectory);
            try
            {
                // Three changes to the sample: Bob's department is set, Carol at index 2 is
                // removed, and Dave is added.
                var users = directory["users"].AsArray();
                users[1]["department"] = "Sales";
                users.RemoveAt(2);
                users.Add(new JsonObject { ["id"] = "a0000000-0000-0000-0000-000000000004", ["userPrincipalName"] = "dave@contoso.test", ["displayName"] = "Dave Davis" });
                File.WriteAllText(standIn.DirectoryFile, directory.ToJsonString());

                // Passing the first round's DeltaLink asks only for changes since then; a second
                // page is read too if one is offered.
                var changes = await AzureAdLibrary.ListUserDeltaAsync(token, "", null, page.DeltaLink, null);
                Assert.False(changes.IsError, changes.ErrorMessage);
                var all = changes.Objects.ToList();
                if (!string.IsNullOrEmpty(changes.NextLink))
                    all.AddRange((await AzureAdLibrary.ListUserDeltaAsync(token, "", changes.NextLink, null, null)).Objects);

                // Exactly the three changed users come back; Alice, who did not change, is not
                // repeated.
                Assert.Equal(3, all.Count);
                Assert.Equal("Sales", all.Single(o => o["id"].ToString() == Bob)["department"]);
                Assert.Equal(0, System.Convert.ToInt32(all.Single(o => o["id"].ToString() == "a0000000-0000-0000-0000-000000000004")["operation"]));
                var deleted = all.Single(o => o["id"].ToString() == Carol);
                Assert.Equal(1, System.Convert.ToInt32(deleted["operation"]));
                // A deleted entry keeps its id and operation but has no userPrincipalName value.
                Assert.Null(deleted["userPrincipalName"]);
            }
            finally
            {
                File.WriteAllText(standIn.DirectoryFile, standIn.SampleDirectory);
            }

            // A delta link without a deltatoken is answered with TokenInvalid.
            var badLink = await AzureAdLibrary.ListUserDeltaAsync(token, "", null, standIn.BaseUrl + "/v1.0/users/delta", null);
            Assert.Equal(ErrorCode.TokenInvalid, badLink.ErrorCode);
        }
    }
}
