/*
 * Integration tests for the agent's account organisation endpoints, which take the user token as a
 * query parameter. AccountJobsFactory supplies the hosted agent, a fresh owner per test, mail
 * lookup and login. Json asserts 200 and returns the parsed root, Text returns the raw body, and
 * Names pulls one string field from each item of the "data" array. Each test walks through
 * creating records, listing them with filters, updating, linking, unlinking and deleting. Error
 * statuses are then checked. Because each test has its own owner, totals reflect only what that
 * test created.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using static TorraRix.Desktop.Agent.Tests.AccountJobsFactory;

namespace TorraRix.Desktop.Agent.Tests;

/// <summary>Account users, projects, shared cloud drives, user groups and permissions through the agent.</summary>
public class OrganisationJobsTests : IClassFixture<AccountJobsFactory>
{
    private readonly AccountJobsFactory _factory;

    public OrganisationJobsTests(AccountJobsFactory factory) => _factory = factory;

    /// <summary>
    /// Is comes from the static import of AccountJobsFactory. Clone gives an element that no longer
    /// depends on the parsed document's lifetime.
    /// </summary>
    private static async Task<JsonElement> Json(HttpResponseMessage res)
    {
        await Is(HttpStatusCode.OK, res);
        return JsonDocument.Parse(await res.Content.ReadAsStringAsync()).RootElement.Clone();
    }

    /// <summary>
    /// Is returns the response it checked, so its body can be read right after the 200 check.
    /// </summary>
    private static async Task<string> Text(HttpClient agent, string url) => await (await Is(HttpStatusCode.OK, await agent.GetAsync(url))).Content.ReadAsStringAsync();

    /// <summary>
    /// Expects a body shaped {"data":[...]}; a missing data or field property throws.
    /// </summary>
    private static List<string> Names(JsonElement list, string field) =>
        list.GetProperty("data").EnumerateArray().Select(x => x.GetProperty(field).GetString()!).ToList();

    /// <summary>
    /// The username mirrors the e-mail, the names are fixed, and userType is passed through as a
    /// number.
    /// </summary>
    private static object Person(string email, int userType) => new { email, username = email, firstname = "F", lastname = "L", userType };

    [Fact]
    public async Task Users_of_the_account()
    {
        using var agent = _factory.CreateClient();
        // NewOwner returns the new owner's e-mail and a token used on every call below.
        var (owner, token) = await _factory.NewOwner(agent, "users");
        var email = NewEmail("invited");

        var user = await Json(await agent.PostAsJsonAsync($"/User/insert_user?token={token}", new { email, username = email, firstname = "In", lastname = "Vited", userType = 64 }));
        var id = user.GetProperty("id").GetString();
        await Json(await agent.PostAsJsonAsync($"/User/insert_user?token={token}", Person(NewEmail("second"), 32)));

        // Filters, paging and sorting reach the backend.
        var all = await Json(await agent.GetAsync($"/User/get_all_users?token={token}&sortfield=Email&descending=false&pagesize=2"));
        // Three users are the owner plus the two inserted above; pagesize 2 limits the page, not
        // the total.
        Assert.Equal(3, all.GetProperty("total").GetInt32());
        var page1 = Names(all, "email");
        // Ascending sort by Email is checked case-insensitively, and the page must hold exactly
        // two entries.
        Assert.Equal(page1.Order(StringComparer.OrdinalIgnoreCase), page1);
        Assert.Equal(2, page1.Count);
        // The username filter must return only the first inserted user, and so must the type and
        // status filter.
        Assert.Equal([email], Names(await Json(await agent.GetAsync($"/User/get_all_users?token={token}&username=invited")), "email"));
        Assert.Equal([email], Names(await Json(await agent.GetAsync($"/User/get_all_users?token={token}&userType=DesktopStandardUser&userStatus=Pending")), "email"));
        Assert.Contains(email, Names(await Json(await agent.GetAsync($"/User/get_all_users_with_details?token={token}")), "email"));

        // The edit sends no userType; only the returned first name is checked.
        var edited = await Json(await agent.PutAsJsonAsync($"/User/edit_user?token={token}", new { id, email, username = email, firstname = "Edited", lastname = "Vited" }));
        Assert.Equal("Edited", edited.GetProperty("firstname").GetString());
        await Is(HttpStatusCode.OK, await agent.PostAsJsonAsync($"/User/resend_user_email?token={token}", edited));
        var mails = await _factory.MailsTo(email);
        // One mail comes from the insert and one from the resend, so mails[1] is the resent one.
        Assert.Equal(2, mails.Count);

        // The invited user logs in with the mailed temporary password.
        await Login(agent, email, Field(mails[1], "Temporary password"));

        await Is(HttpStatusCode.OK, await agent.DeleteAsync($"/User/delete_user?id={id}&token={token}"));
        Assert.DoesNotContain(email, Names(await Json(await agent.GetAsync($"/User/get_all_users?token={token}")), "email"));

        // Unpaid account: the package holds nothing.
        var package = await Json(await agent.GetAsync($"/User/package_inquiry?token={token}"));
        Assert.Equal(0, package.GetProperty("adminUsers").GetInt32());

        // Error paths: a taken e-mail (refused by the backend), an empty required field, no token.
        Assert.Equal(499, (int)(await agent.PostAsJsonAsync($"/User/insert_user?token={token}", Person(owner, 64))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await agent.PostAsJsonAsync($"/User/insert_user?token={token}", new { email = NewEmail("x") })).StatusCode);
        // Without a token the agent answers 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await agent.GetAsync("/User/get_all_users")).StatusCode);
    }

    [Fact]
    public async Task Projects_drives_groups_and_permissions()
    {
        using var agent = _factory.CreateClient();
        var (owner, token) = await _factory.NewOwner(agent, "org");
        // The member's id is reused for group membership and for every user permission below.
        var member = await Json(await agent.PostAsJsonAsync($"/User/insert_user?token={token}", Person(NewEmail("member"), 64)));
        var userId = member.GetProperty("id").GetString();

        // Projects: insert, list, update, delete.
        var project = await Json(await agent.PostAsJsonAsync($"/Projects/insert?token={token}", new { name = "Apollo", description = "d", active = true }));
        var projectId = project.GetProperty("id").GetString();
        var gone = await Json(await agent.PostAsJsonAsync($"/Projects/insert?token={token}", new { name = "Gemini", active = true }));
        // The update is sent through Json only to assert a 200 status.
        await Json(await agent.PutAsJsonAsync($"/Projects/update?token={token}", new { id = projectId, name = "Apollo 11", active = true }));
        await Is(HttpStatusCode.OK, await agent.DeleteAsync($"/Projects/delete?id={gone.GetProperty("id").GetString()}&token={token}"));
        // With Gemini deleted, only the renamed project remains.
        Assert.Equal(["Apollo 11"], Names(await Json(await agent.GetAsync($"/Projects/get_all?token={token}")), "name"));
        // A name filter holding '&' reaches the backend as one value.
        await Json(await agent.PostAsJsonAsync($"/Projects/insert?token={token}", new { name = "Apollo & Co", active = true }));
        // EscapeDataString turns "&" into %26 and the spaces into %20, so the query carries one
        // name value. The list returns that project and not "Apollo 11", which shows the backend
        // got the whole name.
        Assert.Equal(["Apollo & Co"], Names(await Json(await agent.GetAsync($"/Projects/get_all?token={token}&name={Uri.EscapeDataString("Apollo & Co")}")), "name"));
        // An empty name is answered with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await agent.PostAsJsonAsync($"/Projects/insert?token={token}", new { name = "" })).StatusCode);

        // A drive on a cloud account of the account.
        var cloud = await Json(await agent.PostAsJsonAsync($"/Cloud/insert_account?token={token}", new { name = "store", cloudProvider = 1, accessKey = "k", secretKey = "s" }));
        // The drive is tied to the cloud account just created through its id.
        var drive = await Json(await agent.PostAsJsonAsync($"/SharedCloudDrive/insert?token={token}", new { name = "Footage", storageName = "bucket", cloudAccountId = cloud.GetProperty("id").GetString(), active = true }));
        var driveId = drive.GetProperty("id").GetString();
        await Json(await agent.PutAsJsonAsync($"/SharedCloudDrive/update?token={token}", new { id = driveId, name = "Footage 2", storageName = "bucket", cloudAccountId = cloud.GetProperty("id").GetString(), active = true }));
        Assert.Equal(["Footage 2"], Names(await Json(await agent.GetAsync($"/SharedCloudDrive/get_all?token={token}")), "name"));

        // Drive to project.
        await Is(HttpStatusCode.OK, await agent.PostAsJsonAsync($"/Projects/assign_sharedclouddrive?token={token}", new[] { new { projectId, sharedCloudDriveId = driveId } }));
        // Kept so the link id at data[0].projectSharedCloudDrive.id can unassign the drive later.
        var drivesOfProject = await Json(await agent.GetAsync($"/Projects/get_assigned_sharedclouddrives?token={token}&projectId={projectId}"));
        Assert.Equal(1, drivesOfProject.GetProperty("total").GetInt32());
        Assert.Contains("Footage 2", await Text(agent, $"/Projects/get_all_with_details?token={token}"));
        Assert.Equal(1, (await Json(await agent.GetAsync($"/Projects/get_assigned_projects?token={token}&sharedCloudDriveId={driveId}"))).GetProperty("total").GetInt32());

        // Groups and members.
        var group = await Json(await agent.PostAsJsonAsync($"/UserGroup/insert?token={token}", new { name = "Editors", active = true }));
        var groupId = group.GetProperty("id").GetString();
        await Json(await agent.PutAsJsonAsync($"/UserGroup/update?token={token}", new { id = groupId, name = "Editors A", active = true }));
        await Is(HttpStatusCode.OK, await agent.PostAsJsonAsync($"/UserGroup/assign_users?token={token}", new[] { new { userId, userGroupId = groupId } }));
        // Kept so the membership id at data[0].userUserGroup.id can unassign the user later.
        var members = await Json(await agent.GetAsync($"/UserGroup/get_assigned_users?token={token}&userGroupId={groupId}"));
        Assert.Equal(1, members.GetProperty("total").GetInt32());
        Assert.Contains("Editors A", await Text(agent, $"/UserGroup/get_assigned_usergroups?token={token}&userId={userId}"));
        Assert.Contains("Editors A", await Text(agent, $"/UserGroup/get_all_with_details?token={token}"));
        Assert.Equal(["Editors A"], Names(await Json(await agent.GetAsync($"/UserGroup/get_all?token={token}")), "name"));

        // Who may use what.
        await Is(HttpStatusCode.OK, await agent.PostAsJsonAsync($"/UsersPermission/users_project_permission?token={token}", new[] { new { userId, projectId, permissionType = 1 } }));
        await Is(HttpStatusCode.OK, await agent.PostAsJsonAsync($"/UsersPermission/users_sharedclouddrive_permision?token={token}", new[] { new { userId, sharedCloudDriveId = driveId, permissionType = 1 } }));
        await Is(HttpStatusCode.OK, await agent.PostAsJsonAsync($"/UsersPermission/usergroups_project_permission?token={token}", new[] { new { userGroupId = groupId, projectId, permissionType = 1 } }));
        await Is(HttpStatusCode.OK, await agent.PostAsJsonAsync($"/UsersPermission/usergroup_sharedclouddrive_permission?token={token}", new[] { new { userGroupId = groupId, sharedCloudDriveId = driveId, permissionType = 1 } }));
        Assert.Contains("Apollo 11", await Text(agent, $"/UsersPermission/get_projects_assigned_to_user?token={token}&userId={userId}"));
        // A second drive sorts first by name in the default listing of the user's drives; PUT changes a grant.
        var second = await Json(await agent.PostAsJsonAsync($"/SharedCloudDrive/insert?token={token}", new { name = "Archive", storageName = "bucket", cloudAccountId = cloud.GetProperty("id").GetString(), active = true }));
        await Is(HttpStatusCode.OK, await agent.PostAsJsonAsync($"/UsersPermission/users_sharedclouddrive_permision?token={token}", new[] { new { userId, sharedCloudDriveId = second.GetProperty("id").GetString(), permissionType = 1 } }));
        await Is(HttpStatusCode.OK, await agent.PutAsJsonAsync($"/UsersPermission/users_sharedclouddrive_permision?token={token}", new[] { new { userId, sharedCloudDriveId = second.GetProperty("id").GetString(), permissionType = 2 } }));
        var userDrives = (await Json(await agent.GetAsync($"/UsersPermission/get_sharedclouddrive_assigned_to_user?token={token}&userId={userId}"))).GetProperty("data");
        Assert.Equal(["Archive", "Footage 2"], userDrives.EnumerateArray().Select(x => x.GetProperty("sharedCloudDrive").GetProperty("name").GetString()).ToArray());
        Assert.Equal(2, userDrives[0].GetProperty("permission").GetProperty("permissionType").GetInt32());
        Assert.Contains("Apollo 11", await Text(agent, $"/UsersPermission/get_projects_assigned_to_usergroup?token={token}&userGroupId={groupId}"));
        Assert.Contains("Footage 2", await Text(agent, $"/UsersPermission/get_sharedclouddrive_assigned_to_usergroup?token={token}&userGroupId={groupId}"));
        Assert.Contains("Editors A", await Text(agent, $"/UsersPermission/get_usergroups_assigned_to_project?token={token}&projectId={projectId}"));
        Assert.Contains("Editors A", await Text(agent, $"/UsersPermission/get_usergroups_assigned_to_sharedclouddrive?token={token}&sharedCloudDrive={driveId}"));
        // Kept so the grant id at data[0].permission.id can be deleted later.
        var users = await Json(await agent.GetAsync($"/UsersPermission/get_users_assigned_to_project?token={token}&projectId={projectId}"));
        Assert.Equal(1, users.GetProperty("total").GetInt32());
        var driveUsers = await Json(await agent.GetAsync($"/UsersPermission/get_users_assigned_to_sharedclouddrive?token={token}&sharedCloudDriveId={driveId}"));
        Assert.Equal(1, driveUsers.GetProperty("total").GetInt32());
        Assert.Contains("Footage 2", await Text(agent, $"/SharedCloudDrive/get_all_with_details?token={token}"));

        // Unassign and delete: gone from the lists.
        var permissionId = users.GetProperty("data")[0].GetProperty("permission").GetProperty("id").GetString();
        await Is(HttpStatusCode.OK, await agent.DeleteAsync($"/UsersPermission/users_project_permission?id={permissionId}&token={token}"));
        // Deleting the only user grant on the project leaves a total of zero.
        Assert.Equal(0, (await Json(await agent.GetAsync($"/UsersPermission/get_users_assigned_to_project?token={token}&projectId={projectId}"))).GetProperty("total").GetInt32());
        var memberId = members.GetProperty("data")[0].GetProperty("userUserGroup").GetProperty("id").GetString();
        await Is(HttpStatusCode.OK, await agent.DeleteAsync($"/UserGroup/unassign_user?id={memberId}&token={token}"));
        Assert.Equal(0, (await Json(await agent.GetAsync($"/UserGroup/get_assigned_users?token={token}&userGroupId={groupId}"))).GetProperty("total").GetInt32());
        var linkId = drivesOfProject.GetProperty("data")[0].GetProperty("projectSharedCloudDrive").GetProperty("id").GetString();
        await Is(HttpStatusCode.OK, await agent.DeleteAsync($"/Projects/unassign_sharedclouddrive?id={linkId}&token={token}"));
        Assert.Equal(0, (await Json(await agent.GetAsync($"/Projects/get_assigned_sharedclouddrives?token={token}&projectId={projectId}"))).GetProperty("total").GetInt32());
        // The group and first drive are deleted only after their links and grants are removed
        // above.
        await Is(HttpStatusCode.OK, await agent.DeleteAsync($"/UserGroup/delete?id={groupId}&token={token}"));
        await Is(HttpStatusCode.OK, await agent.DeleteAsync($"/SharedCloudDrive/delete?id={driveId}&token={token}"));
        Assert.Empty(Names(await Json(await agent.GetAsync($"/UserGroup/get_all?token={token}")), "name"));
        // Only the second drive, "Archive", is left.
        Assert.Equal(["Archive"], Names(await Json(await agent.GetAsync($"/SharedCloudDrive/get_all?token={token}")), "name"));
        // Import: a new user by e-mail joins a group made on the way.
        var imported = NewEmail("imported");
        // Each import item pairs a user with group names; the "Imported" group is created on the
        // way.
        await Is(HttpStatusCode.OK, await agent.PostAsJsonAsync($"/UserGroup/import_users?token={token}", new[] { new { user = new { email = imported, username = imported, firstname = "I", lastname = "M" }, userGroups = new[] { new { name = "Imported" } } } }));
        // data[0] is the imported group because "Editors A" was deleted and the group list was
        // checked empty just before.
        var importedGroup = (await Json(await agent.GetAsync($"/UserGroup/get_all?token={token}"))).GetProperty("data")[0];
        Assert.Equal("Imported", importedGroup.GetProperty("name").GetString());
        Assert.Contains(imported, await Text(agent, $"/UserGroup/get_assigned_users?token={token}&userGroupId={importedGroup.GetProperty("id").GetString()}"));
        // Without a token the agent answers 401 here too.
        Assert.Equal(HttpStatusCode.Unauthorized, (await agent.GetAsync("/Projects/get_all")).StatusCode);
    }
}
