/*
 * Drives the management services against the shared ServiceDatabase fixture, acting as its admin
 * user. Account names must be unique regardless of case, and each insert raises an account.create
 * event. Users go from sign-up by token, through confirmation, to a Cognito sign-in. Admin
 * sign-ups are checked for duplicate usernames and for the caller's rights. Group member listings
 * leave deleted users out, while the raw count still includes them.
 */
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Error;
using TorraRix.Security.Authentication;
using TorraRix.Services.DTO;
using TorraRix.Services.Management;

namespace TorraRix.Services.Tests;

/// <summary>Accounts, users (sign-up through 009 on the Cognito stand-in), user groups and members.</summary>
public class AccountAndUserTests(ServiceDatabase db) : IClassFixture<ServiceDatabase>
{
    /// <summary>
    /// Random suffixes give each test run its own client and pool names.
    /// </summary>
    static readonly string ClientId = "client-" + Guid.NewGuid().ToString("N"), PoolId = "eu-west-1_" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Each call builds a new authenticator that keeps sessions in the fixture's database and
    /// allows five per user.
    /// </summary>
    AwsCognitoAuthenticator Cognito() => new(
        new AuthenticatorOptions { AuthenticationType = AuthenticationType.AwsCognito, MaxUserSessionCount = 5, ConnectionString = db.ConnectionString },
        new AwsCognitoOptions { AccessKey = "test", SecretKey = "test", Region = "eu-west-1", ClientId = ClientId, UserPoolId = PoolId });

    [Fact]
    public void AccountsAreCreatedOnceByNameAndReported()
    {
        IAccountService accounts = new AccountService(db.Connection, db.AdminUser, db.Logs);
        var created = new List<string>();
        ((AccountService)accounts).EventPool += (_, e) => created.Add(e.Name);

        // Active=false is passed on purpose. The assertions below expect Insert to store the
        // account as active and to raise exactly one event.
        accounts.Insert(new Account { Name = "Beta", Active = false });
        Assert.Equal(["account.create"], created);
        var beta = accounts.GetAll(t => t.Name == "Beta").Data.Single();
        Assert.True(beta.Active);
        // A name that differs only in case counts as a duplicate.
        Assert.Throws<TorraRixValidationException>(() => accounts.Insert(new Account { Name = "BETA" }));

        var report = accounts.GetAccountReport(new DTOFilterOption(), t => t.Id == db.Account.Id).Data.Single();
        Assert.Equal("Acme", report.Name);
        // The count is only bounded from below, because other tests in this class add users to the
        // same shared fixture.
        Assert.True(report.UsersCount >= 1);
    }

    [Fact]
    public async Task SignUpConfirmAndSignIn()
    {
        var cognito = Cognito();
        IUserService users = new UserService(cognito, null, db.AdminUser, db.Logs);
        var email = $"bo{Guid.NewGuid():N}@example.test";

        // SignUp returns the token used to look up and later confirm the pending sign-up; "Bo
        // Brown" is split into first and last name.
        var token = await users.SignUp("Bo Brown", email, "Secret-123");

        var pending = users.GetSignupInfo(token);
        Assert.Equal((email, "Bo", "Brown", UserStatus.Created), (pending.Email, pending.Firstname, pending.Lastname, pending.Status));
        // Extending the token while the sign-up is still pending returns the same token, not a new
        // one.
        Assert.Equal(token, await users.ExtendToken(email));
        // The new account stays inactive until confirmation. This line reads the row directly
        // instead of going through the service.
        using (var ctx = db.Context())
            Assert.False(ctx.Accounts.Single(a => a.Id == pending.AccountId).Active);
        var confirmed = await users.ConfirmSignUp(token);
        Assert.Equal(UserStatus.Confirmed, confirmed.Status);
        Assert.True(confirmed.Account.Active);
        // A token that has already confirmed a sign-up confirms nothing a second time and yields
        // null.
        Assert.Null(await users.ConfirmSignUp(token));
        // Once the email has signed up, a repeat sign-up with it is a validation error.
        await Assert.ThrowsAsync<TorraRixValidationException>(() => users.SignUp("Bo Brown", email, "Secret-123"));

        // Signing in through the authenticator must resolve to the same user id that ConfirmSignUp
        // returned.
        var signedIn = await cognito.InitiateAuthAsync(new AuthRequest(email, "Secret-123"));
        Assert.Equal(confirmed.Id, signedIn.UserId);
    }

    [Fact]
    public async Task AdminAddsAndDeletesUsersWithinTheirRights()
    {
        IUserService users = new UserService(Cognito(), null, db.AdminUser, db.Logs);
        var editor = new User { Username = $"ed{Guid.NewGuid():N}@example.test", AccountId = db.Account.Id, UserType = UserType.Editor, Firstname = "E", Lastname = "D", Email = "e@example.test" };

        // AdminUserSignup sets editor.Token, which GetSignupInfo then resolves on the next line.
        await users.AdminUserSignup(editor);
        var stored = users.GetSignupInfo(editor.Token);
        Assert.Equal(UserStatus.Created, stored.Status);
        // An upper-cased copy of the username still collides with the stored one.
        await Assert.ThrowsAsync<TorraRixValidationException>(() => users.AdminUserSignup(new User { Username = editor.Username.ToUpper(), UserType = UserType.Editor, AccountId = db.Account.Id }));
        // A StandardUser with no AccountId is refused with a security error, not a validation
        // error.
        await Assert.ThrowsAsync<TorraRixSecurityException>(() => users.AdminUserSignup(new User { Username = "x@example.test", UserType = UserType.StandardUser }));

        await users.AdminUserDelete(stored);
        // Deletion is soft: the row stays and only Deleted is set.
        Assert.True(users.GetAll(t => t.Id == stored.Id).Data.Single().Deleted);
    }

    [Fact]
    public void GroupsListTheirMembers()
    {
        var ann = db.AddUser($"ann{Guid.NewGuid():N}@example.test");
        var gone = db.AddUser($"gone{Guid.NewGuid():N}@example.test");
        IUserGroupService groups = new UserGroupService(db.Connection, db.AdminUser, db.Logs);
        IUserUserGroupService members = new UserUserGroupService(db.Connection, db.AdminUser, db.Logs);
        var group = new UserGroup { AccountId = db.Account.Id, Name = "Editors", Description = "", Active = true };
        groups.Insert(group);

        // Insert takes several rows in one call; the next call repeats Ann's membership.
        members.Insert(new UserUserGroup { UserId = ann.Id, UserGroupId = group.Id }, new UserUserGroup { UserId = gone.Id, UserGroupId = group.Id });
        members.Insert(new UserUserGroup { UserId = ann.Id, UserGroupId = group.Id });
        gone.Deleted = true;
        using (var ctx = db.Context()) { ctx.Users.Update(gone); ctx.SaveChanges(); }

        // The expected count is two, not three. The repeated membership is not stored again, while
        // the deleted user's row stays and is counted.
        Assert.Equal(2, members.Count(t => t.UserGroupId == group.Id));
        // The member listing leaves out users marked Deleted, so only Ann remains.
        Assert.Equal([ann.Id], members.GetUsersAssignedToUserGroup(group.Id, new DTOFilterOption()).Data.Select(d => d.User.Id));
        Assert.Equal("Editors", members.GetUserGroupsAssignedToUser(ann.Id, new DTOFilterOption()).Data.Single().UserGroup.Name);
        var details = groups.GetAllWithDetails(t => t.Id == group.Id, new DTOFilterOption()).Data.Single();
        Assert.Equal([ann.Id], details.UsersData.Select(u => u.User.Id));
    }
}
