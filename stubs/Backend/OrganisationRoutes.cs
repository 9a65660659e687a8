// Stand-in for the TorraRix backend's project, shared-cloud-drive, user-group, permission, SSO,
// API-token and log-setting routes, as called by 006's ProjectService, SharedCloudDriveService,
// UserGroupService, UserPermissionService, SSOService, ApiTokenService and AccountLogSettingService
// (and DesktopAgentApp's get_shared_cloud_drive). Everything is scoped to the caller's account and
// linked as posted. SSO runs as the backend runs it, through 009's OktaAuthenticator (Okta) and
// SamlAuthenticator (the SAML link); Entra ID codes are refused (redeemed at Microsoft's own addresses).
using TorraRix.Desktop.Services.Backend;
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;
using TorraRix.Error;
using TorraRix.Security.Authentication;

namespace TorraRix.Backend.Stub;

public static class OrganisationRoutes
{
    public static void Map(WebApplication app, Store db)
    {
        // ---- projects
        app.MapPost("/api/project/insert", (HttpContext context, Project value) =>
        {
            var me = db.Me(context);
            if (string.IsNullOrWhiteSpace(value.Name)) throw new HttpError(400, "A name is required.");
            if (value.Id == Guid.Empty || db.Projects.Any(p => p.Id == value.Id)) value.Id = Guid.NewGuid();
            value.AccountId = me.AccountId;
            value.Deleted = false;
            value.ProjectSharedCloudDrives = null;
            db.Projects.Add(value);
            return value;
        });
        app.MapGet("/api/project/get_all", (HttpContext context, int page = 1, string name = null, int pagesize = 50, string sortfield = null, bool descending = false) =>
            Store.Page(Projects(db, db.Me(context)).Where(p => Store.Contains(p.Name, name)), page, pagesize, sortfield, descending));
        app.MapGet("/api/project/get_all_with_details", (HttpContext context, int page = 1, int pagesize = 50, bool descending = false, string name = null, string sortfield = null) =>
        {
            var projects = Store.Page(Projects(db, db.Me(context)).Where(p => Store.Contains(p.Name, name)), page, pagesize, sortfield, descending);
            return new DTOResDesktopObject<ProjectWithDetailsDTO>
            {
                Total = projects.Total, Options = projects.Options,
                Data = projects.Data.Select(p => new ProjectWithDetailsDTO
                {
                    Id = p.Id, Name = p.Name, Description = p.Description, UsersData = Links.UserProjects(db, x => x.ProjectId == p.Id),
                    GroupsData = Links.GroupProjects(db, x => x.ProjectId == p.Id), DrivesData = Links.ProjectDrives(db, x => x.ProjectId == p.Id),
                }).ToList(),
            };
        });
        app.MapPut("/api/project/update", (HttpContext context, Project value) =>
        {
            var project = Project(db, db.Me(context), value.Id);
            project.Name = value.Name ?? project.Name;
            project.Description = value.Description;
            project.Active = value.Active;
            return project;
        });
        app.MapDelete("/api/project/delete", (HttpContext context, Guid id) =>
        {
            Project(db, db.Me(context), id).Deleted = true;
            db.ProjectDrives.RemoveAll(x => x.ProjectId == id);
            db.UserProjectPermissions.RemoveAll(x => x.ProjectId == id);
            db.GroupProjectPermissions.RemoveAll(x => x.ProjectId == id);
            return Results.Ok();
        });
        app.MapGet("/api/project/get_assigned_sharedclouddrives", (HttpContext context, Guid projectId, int page = 1, int pagesize = 50, string sortfield = null, bool descending = false) =>
        {
            Project(db, db.Me(context), projectId);
            return Store.Page(Links.ProjectDrives(db, x => x.ProjectId == projectId), page, pagesize, sortfield, descending);
        });
        app.MapGet("/api/project/get_assigned_projects", (HttpContext context, Guid sharedCloudDriveId, int page = 1, int pagesize = 50, string sortfield = null, bool descending = false) =>
        {
            Drive(db, db.Me(context), sharedCloudDriveId);
            return Store.Page(Links.ProjectDrives(db, x => x.SharedCloudDriveId == sharedCloudDriveId), page, pagesize, sortfield, descending);
        });
        app.MapPost("/api/project/assign_sharedclouddrive", (HttpContext context, ProjectSharedCloudDrive[] values) =>
        {
            var me = db.Me(context);
            foreach (var value in values)
            {
                Project(db, me, value.ProjectId);
                Drive(db, me, value.SharedCloudDriveId);
                if (db.ProjectDrives.Any(x => x.ProjectId == value.ProjectId && x.SharedCloudDriveId == value.SharedCloudDriveId)) continue;
                db.ProjectDrives.Add(new ProjectSharedCloudDrive { Id = NewId(value.Id, db.ProjectDrives), ProjectId = value.ProjectId, SharedCloudDriveId = value.SharedCloudDriveId });
            }
            return Results.Ok();
        });
        app.MapDelete("/api/project/unassign_sharedclouddrive", (HttpContext context, Guid id) =>
        {
            var me = db.Me(context);
            var link = Store.Found(db.ProjectDrives.FirstOrDefault(x => x.Id == id && Projects(db, me).Any(p => p.Id == x.ProjectId)), "Assignment");
            db.ProjectDrives.Remove(link);
            return Results.Ok();
        });

        // ---- shared cloud drives
        app.MapPost("/api/sharedclouddrive/insert", (HttpContext context, SharedCloudDrive value) =>
        {
            var me = db.Me(context);
            if (string.IsNullOrWhiteSpace(value.Name)) throw new HttpError(400, "A name is required.");
            CloudRoutes.Own(db, me, value.CloudAccountId);
            value.Id = NewId(value.Id, db.Drives);
            value.AccountId = me.AccountId;
            value.CreatorUserId = me.Id;
            value.Deleted = false;
            value.ProjectSharedCloudDrives = null;
            db.Drives.Add(value);
            return Links.WithAccount(db, value);
        });
        app.MapGet("/api/sharedclouddrive/get_all", (HttpContext context, int page = 1, string name = null, int pagesize = 50, string sortfield = null, bool descending = false) =>
            Store.Page(Drives(db, db.Me(context)).Where(d => Store.Contains(d.Name, name)).Select(d => Links.WithAccount(db, d)), page, pagesize, sortfield, descending));
        app.MapPut("/api/sharedclouddrive/update", (HttpContext context, SharedCloudDrive value) =>
        {
            var me = db.Me(context);
            var drive = Drive(db, me, value.Id);
            CloudRoutes.Own(db, me, value.CloudAccountId);
            value.AccountId = drive.AccountId;
            value.CreatorUserId = drive.CreatorUserId;
            value.Deleted = false;
            value.ProjectSharedCloudDrives = null;
            db.Drives[db.Drives.IndexOf(drive)] = value;
            return Links.WithAccount(db, value);
        });
        app.MapDelete("/api/sharedclouddrive/delete", (HttpContext context, Guid id) =>
        {
            Drive(db, db.Me(context), id).Deleted = true;
            db.ProjectDrives.RemoveAll(x => x.SharedCloudDriveId == id);
            db.UserDrivePermissions.RemoveAll(x => x.SharedCloudDriveId == id);
            db.GroupDrivePermissions.RemoveAll(x => x.SharedCloudDriveId == id);
            return Results.Ok();
        });
        app.MapGet("/api/sharedclouddrive/get_all_with_details", (HttpContext context, int page = 1, int pagesize = 50, bool descending = false, string name = null, string sortfield = null) =>
        {
            var drives = Store.Page(Drives(db, db.Me(context)).Where(d => Store.Contains(d.Name, name)), page, pagesize, sortfield, descending);
            return new DTOResDesktopObject<SharedCloudDriveWithDetailsDTO>
            {
                Total = drives.Total, Options = drives.Options,
                Data = drives.Data.Select(d => new SharedCloudDriveWithDetailsDTO
                {
                    Id = d.Id, AccountId = d.AccountId, CreatorUserId = d.CreatorUserId, CloudAccountId = d.CloudAccountId, Active = d.Active, Name = d.Name,
                    Prefix = d.Prefix, PrefixId = d.PrefixId, StorageId = d.StorageId, StorageName = d.StorageName, ObjectsPerFolder = d.ObjectsPerFolder,
                    AllowDelete = d.AllowDelete, LocalCacheEncrypted = d.LocalCacheEncrypted, CloudObjectsEncrypted = d.CloudObjectsEncrypted,
                    DriveType = d.DriveType, SyncType = d.SyncType, Deleted = d.Deleted, CloudAccount = Links.WithAccount(db, d).CloudAccount,
                    ProjectsData = Links.ProjectDrives(db, x => x.SharedCloudDriveId == d.Id), UsersData = Links.UserDrives(db, x => x.SharedCloudDriveId == d.Id),
                    GroupsData = Links.GroupDrives(db, x => x.SharedCloudDriveId == d.Id),
                }).ToList(),
            };
        });
        // The drives the caller may mount: granted to them or to one of their groups.
        app.MapGet("/api/sharedclouddrive/get_shared_cloud_drive", (HttpContext context) =>
        {
            var me = db.Me(context);
            var groups = db.GroupMembers.Where(m => m.UserId == me.Id).Select(m => m.UserGroupId).ToHashSet();
            var grants = db.UserDrivePermissions.Where(p => p.UserId == me.Id)
                .Select(p => (p.Id, p.SharedCloudDriveId, p.PermissionType))
                .Concat(db.GroupDrivePermissions.Where(p => groups.Contains(p.UserGroupId)).Select(p => (p.Id, p.SharedCloudDriveId, p.PermissionType)));
            return grants.GroupBy(g => g.SharedCloudDriveId)
                .Select(g => (Grant: g.OrderByDescending(x => x.PermissionType).First(), Drive: db.Drives.FirstOrDefault(d => d.Id == g.Key && !d.Deleted)))
                .Where(x => x.Drive != null)
                .Select(x => new UserSharedCloudDrivePermission
                {
                    Id = x.Grant.Id, UserId = me.Id, SharedCloudDriveId = x.Drive.Id, PermissionType = x.Grant.PermissionType, SharedCloudDrive = Links.WithAccount(db, x.Drive),
                }).ToList();
        });

        // ---- user groups
        app.MapPost("/api/usergroup/insert", (HttpContext context, UserGroup value) =>
        {
            var me = db.Me(context);
            if (string.IsNullOrWhiteSpace(value.Name)) throw new HttpError(400, "A name is required.");
            return AddGroup(db, me, value);
        });
        app.MapGet("/api/usergroup/get_all", (HttpContext context, int page = 1, string name = null, int pagesize = 50, string sortfield = null, bool descending = false) =>
            Store.Page(Groups(db, db.Me(context)).Where(g => Store.Contains(g.Name, name)), page, pagesize, sortfield, descending));
        app.MapGet("/api/usergroup/get_all_with_details", (HttpContext context, int page = 1, int pagesize = 50, bool descending = false, string name = null, string sortfield = null) =>
        {
            var groups = Store.Page(Groups(db, db.Me(context)).Where(g => Store.Contains(g.Name, name)), page, pagesize, sortfield, descending);
            return new DTOResDesktopObject<UserGroupWithDetailsDTO>
            {
                Total = groups.Total, Options = groups.Options,
                Data = groups.Data.Select(g => new UserGroupWithDetailsDTO
                {
                    Id = g.Id, Name = g.Name, Description = g.Description, ProjectsData = Links.GroupProjects(db, x => x.UserGroupId == g.Id),
                    UsersData = Links.Members(db, x => x.UserGroupId == g.Id), DrivesData = Links.GroupDrives(db, x => x.UserGroupId == g.Id),
                }).ToList(),
            };
        });
        app.MapPut("/api/usergroup/update", (HttpContext context, UserGroup value) =>
        {
            var group = Group(db, db.Me(context), value.Id);
            group.Name = value.Name ?? group.Name;
            group.Description = value.Description;
            group.Active = value.Active;
            return group;
        });
        app.MapDelete("/api/usergroup/delete", (HttpContext context, Guid id) =>
        {
            Group(db, db.Me(context), id).Deleted = true;
            db.GroupMembers.RemoveAll(x => x.UserGroupId == id);
            db.GroupProjectPermissions.RemoveAll(x => x.UserGroupId == id);
            db.GroupDrivePermissions.RemoveAll(x => x.UserGroupId == id);
            return Results.Ok();
        });
        app.MapGet("/api/usergroup/get_assigned_users", (HttpContext context, Guid userGroupId, int page = 1, string username = null, int pagesize = 50, string sortfield = null, bool descending = false) =>
        {
            Group(db, db.Me(context), userGroupId);
            return Store.Page(Links.Members(db, x => x.UserGroupId == userGroupId).Where(x => Store.Contains(x.User.Username, username)), page, pagesize, sortfield, descending);
        });
        app.MapGet("/api/usergroup/get_assigned_usergroups", (HttpContext context, Guid userId, int page = 1, string name = null, int pagesize = 50, string sortfield = null, bool descending = false) =>
        {
            User(db, db.Me(context), userId);
            return Store.Page(Links.Members(db, x => x.UserId == userId).Where(x => Store.Contains(x.UserGroup.Name, name)), page, pagesize, sortfield, descending);
        });
        app.MapPost("/api/usergroup/assign_users", (HttpContext context, UserUserGroup[] values) =>
        {
            var me = db.Me(context);
            foreach (var value in values) AddMember(db, User(db, me, value.UserId), Group(db, me, value.UserGroupId), value.Id);
            return Results.Ok();
        });
        app.MapDelete("/api/usergroup/unassign_user", (HttpContext context, Guid id) =>
        {
            var me = db.Me(context);
            db.GroupMembers.Remove(Store.Found(db.GroupMembers.FirstOrDefault(x => x.Id == id && Groups(db, me).Any(g => g.Id == x.UserGroupId)), "Assignment"));
            return Results.Ok();
        });
        // Users named by email join the account (as invited users) if new; groups named are made if missing.
        app.MapPost("/api/usergroup/import_users", (HttpContext context, List<UserUserGroupRelation> values) =>
        {
            var me = db.Me(context);
            foreach (var relation in values)
            {
                var email = relation.User?.Email ?? relation.User?.Username;
                if (string.IsNullOrWhiteSpace(email)) throw new HttpError(400, "Each user needs an email.");
                var user = db.FindUser(email);
                if (user != null && user.AccountId != me.AccountId) throw new HttpError(400, $"{email} belongs to another account.");
                if (user == null)
                {
                    user = new User
                    {
                        AccountId = me.AccountId, Email = email, Username = relation.User.Username ?? email, Firstname = relation.User.Firstname ?? "", Lastname = relation.User.Lastname ?? "",
                        UserType = relation.User.UserType == 0 ? UserType.DesktopStandardUser : relation.User.UserType, Status = UserStatus.Active,
                        CreateDate = DateTime.UtcNow, AuthProvider = relation.User.AuthProvider,
                    };
                    db.Users.Add(user);
                }
                foreach (var named in relation.UserGroups ?? [])
                {
                    var group = Groups(db, me).FirstOrDefault(g => string.Equals(g.Name, named.Name, StringComparison.OrdinalIgnoreCase))
                        ?? AddGroup(db, me, new UserGroup { Name = named.Name, Description = named.Description, Active = true });
                    AddMember(db, user, group, Guid.Empty);
                }
            }
            return Results.Ok();
        });

        // ---- permissions
        MapPermissions(app, db, "users_project_permission", db.UserProjectPermissions, (me, p) => { User(db, me, p.UserId); Project(db, me, p.ProjectId); },
            (a, b) => a.UserId == b.UserId && a.ProjectId == b.ProjectId, p => p.PermissionType, (p, t) => p.PermissionType = t);
        MapPermissions(app, db, "users_sharedclouddrive_permision", db.UserDrivePermissions, (me, p) => { User(db, me, p.UserId); Drive(db, me, p.SharedCloudDriveId); p.SharedCloudDrive = null; },
            (a, b) => a.UserId == b.UserId && a.SharedCloudDriveId == b.SharedCloudDriveId, p => p.PermissionType, (p, t) => p.PermissionType = t);
        MapPermissions(app, db, "usergroups_project_permission", db.GroupProjectPermissions, (me, p) => { Group(db, me, p.UserGroupId); Project(db, me, p.ProjectId); },
            (a, b) => a.UserGroupId == b.UserGroupId && a.ProjectId == b.ProjectId, p => p.PermissionType, (p, t) => p.PermissionType = t);
        MapPermissions(app, db, "usergroup_sharedclouddrive_permission", db.GroupDrivePermissions, (me, p) => { Group(db, me, p.UserGroupId); Drive(db, me, p.SharedCloudDriveId); },
            (a, b) => a.UserGroupId == b.UserGroupId && a.SharedCloudDriveId == b.SharedCloudDriveId, p => p.PermissionType, (p, t) => p.PermissionType = t);

        app.MapGet("/api/permission/get_projects_assigned_to_user", (HttpContext context, Guid userId, int page = 1, string name = null, int pagesize = 50, string sortfield = null, bool descending = false) =>
        {
            User(db, db.Me(context), userId);
            return Store.Page(Links.UserProjects(db, x => x.UserId == userId).Where(x => Store.Contains(x.Project.Name, name)), page, pagesize, sortfield, descending);
        });
        app.MapGet("/api/permission/get_projects_assigned_to_usergroup", (HttpContext context, Guid userGroupId, int page = 1, string name = null, int pagesize = 50, string sortfield = null, bool descending = false) =>
        {
            Group(db, db.Me(context), userGroupId);
            return Store.Page(Links.GroupProjects(db, x => x.UserGroupId == userGroupId).Where(x => Store.Contains(x.Project.Name, name)), page, pagesize, sortfield, descending);
        });
        app.MapGet("/api/permission/get_sharedclouddrive_assigned_to_user", (HttpContext context, Guid userId, int page = 1, string name = null, int pagesize = 50, string sortfield = null, bool descending = false) =>
        {
            User(db, db.Me(context), userId);
            return Store.Page(Links.UserDrives(db, x => x.UserId == userId).Where(x => Store.Contains(x.SharedClouDrive.Name, name)), page, pagesize, sortfield, descending);
        });
        app.MapGet("/api/permission/get_sharedclouddrive_assigned_to_usergroup", (HttpContext context, Guid userGroupId, int page = 1, string name = null, int pagesize = 50, string sortfield = null, bool descending = false) =>
        {
            Group(db, db.Me(context), userGroupId);
            return Store.Page(Links.GroupDrives(db, x => x.UserGroupId == userGroupId).Where(x => Store.Contains(x.SharedCloudDrive.Name, name)), page, pagesize, sortfield, descending);
        });
        app.MapGet("/api/permission/get_usergroups_assigned_to_project", (HttpContext context, Guid projectId, int page = 1, string name = null, int pagesize = 50, string sortfield = null, bool descending = false) =>
        {
            Project(db, db.Me(context), projectId);
            return Store.Page(Links.GroupProjects(db, x => x.ProjectId == projectId).Where(x => Store.Contains(x.UserGroup.Name, name)), page, pagesize, sortfield, descending);
        });
        app.MapGet("/api/permission/get_usergroups_assigned_to_sharedclouddrive", (HttpContext context, Guid sharedCloudDrive, int page = 1, string name = null, int pagesize = 50, string sortfield = null, bool descending = false) =>
        {
            Drive(db, db.Me(context), sharedCloudDrive);
            return Store.Page(Links.GroupDrives(db, x => x.SharedCloudDriveId == sharedCloudDrive).Where(x => Store.Contains(x.UserGroup.Name, name)), page, pagesize, sortfield, descending);
        });
        app.MapGet("/api/permission/get_users_assigned_to_project", (HttpContext context, Guid projectId, int page = 1, string username = null, int pagesize = 50, string sortfield = null, bool descending = false) =>
        {
            Project(db, db.Me(context), projectId);
            return Store.Page(Links.UserProjects(db, x => x.ProjectId == projectId).Where(x => Store.Contains(x.User.Username, username)), page, pagesize, sortfield, descending);
        });
        app.MapGet("/api/permission/get_users_assigned_to_sharedclouddrive", (HttpContext context, Guid sharedCloudDriveId, int page = 1, string username = null, int pagesize = 50, string sortfield = null, bool descending = false) =>
        {
            Drive(db, db.Me(context), sharedCloudDriveId);
            return Store.Page(Links.UserDrives(db, x => x.SharedCloudDriveId == sharedCloudDriveId).Where(x => Store.Contains(x.User.Username, username)), page, pagesize, sortfield, descending);
        });

        // ---- SSO
        app.MapPost("/api/sso/sso_url", (SSOUrlRequest request) =>
            SsoUrl(db, Store.Found(db.FindUser(request.Username), "User").AccountId, request.CallbackUrl, request.Username, false));
        app.MapPost("/api/sso/sso_url_import_user", (HttpContext context, SSOUrlRequest request) =>
            SsoUrl(db, db.Me(context).AccountId, request.CallbackUrl, request.Username, true));
        // The identifier finds the account; Okta's user of the code signs in as login signs in, if that e-mail is a user of the account.
        app.MapPost("/api/sso/authenticate", async (SSOAuthenticateRequest request) =>
        {
            if (request.Identifier == null || !db.SsoIdentifiers.Remove(request.Identifier, out var accountId))
                throw new HttpError(401, "Unknown or used sign-in identifier.");
            var details = await Provider(OktaAuth.Authenticate(request.AuthorizationCode, ActiveOkta(db, accountId), request.CallbackUrl), 401);
            var user = db.Users.FirstOrDefault(u => u.AccountId == accountId && !u.Deleted && string.Equals(u.Email, details.Email, StringComparison.OrdinalIgnoreCase))
                ?? throw new HttpError(401, "The signed-in e-mail is no user of the account.");
            db.Admit(user);
            return Results.Text(db.StartSession(user));
        });
        app.MapGet("/api/sso/get_user_usergroups", async (HttpContext context, string authorizationCode, string callbackUrl) =>
            await Provider(OktaAuth.GetUserUserGroupsAsync(ActiveOkta(db, db.Me(context).AccountId), authorizationCode, callbackUrl), 400));
        MapSso(app, db, "okta", db.Okta, s => s.AccountId, (s, id) => s.AccountId = id);
        MapSso(app, db, "saml", db.Saml, s => s.AccountId, (s, id) => s.AccountId = id);
        MapSso(app, db, "entraId", db.EntraId, s => s.AccountId, (s, id) => s.AccountId = id);

        // ---- API tokens
        app.MapGet("/api/apitoken/get_all", (HttpContext context) =>
        {
            var me = db.Me(context);
            return db.ApiTokens.Where(t => db.ApiTokenAccounts[t.Id] == me.AccountId).ToArray();
        });
        app.MapPost("/api/apitoken/insert", (HttpContext context, ApiToken value) =>
        {
            var me = db.Me(context);
            if (string.IsNullOrWhiteSpace(value.Title)) throw new HttpError(400, "A title is required.");
            value.Id = NewId(value.Id, db.ApiTokens);
            value.Token = Store.NewSecret();
            value.CreateDate = DateTime.UtcNow;
            if (value.ExpirationDate == default) value.ExpirationDate = new DateTime(2050, 12, 31);
            db.ApiTokens.Add(value);
            db.ApiTokenAccounts[value.Id] = me.AccountId;
            return value;
        });
        app.MapDelete("/api/apitoken/delete", (HttpContext context, Guid id) =>
        {
            var me = db.Me(context);
            db.ApiTokens.Remove(Store.Found(db.ApiTokens.FirstOrDefault(t => t.Id == id && db.ApiTokenAccounts[t.Id] == me.AccountId), "API token"));
            return Results.Ok();
        });

        // ---- account log settings (one per account)
        app.MapPost("/api/desktop/setup_accountlogsetting", (HttpContext context, AccountLogSetting value) =>
        {
            var me = db.Me(context);
            if (db.LogSettings.Any(s => s.AccountId == me.AccountId)) throw new HttpError(400, "The account has a log setting already.");
            value.Id = NewId(value.Id, db.LogSettings);
            value.AccountId = me.AccountId;
            db.LogSettings.Add(value);
            return value;
        });
        app.MapGet("/api/desktop/get_accountlogsetting", (HttpContext context) =>
        {
            var me = db.Me(context);
            var setting = db.LogSettings.FirstOrDefault(s => s.AccountId == me.AccountId);
            return setting == null ? Results.NoContent() : Results.Ok(setting);
        });
        app.MapPut("/api/desktop/update_accountlogsetting", (HttpContext context, AccountLogSetting value) =>
        {
            var me = db.Me(context);
            var setting = Store.Found(db.LogSettings.FirstOrDefault(s => s.AccountId == me.AccountId), "Log setting");
            setting.Token = value.Token;
            setting.ServerAddress = value.ServerAddress;
            setting.ServicePort = value.ServicePort;
            setting.Active = value.Active;
            setting.Provider = value.Provider;
            return setting;
        });
        app.MapDelete("/api/desktop/delete_accountlogsetting", (HttpContext context) =>
        {
            var me = db.Me(context);
            db.LogSettings.Remove(Store.Found(db.LogSettings.FirstOrDefault(s => s.AccountId == me.AccountId), "Log setting"));
            return Results.Ok();
        });
    }

    private static Guid NewId<T>(Guid id, List<T> list) where T : BaseEntity =>
        id == Guid.Empty || list.Any(x => x.Id == id) ? Guid.NewGuid() : id;

    private static IEnumerable<Project> Projects(Store db, User me) => db.Projects.Where(p => p.AccountId == me.AccountId && !p.Deleted);
    private static IEnumerable<SharedCloudDrive> Drives(Store db, User me) => db.Drives.Where(d => d.AccountId == me.AccountId && !d.Deleted);
    private static IEnumerable<UserGroup> Groups(Store db, User me) => db.Groups.Where(g => g.AccountId == me.AccountId && !g.Deleted);

    private static Project Project(Store db, User me, Guid id) => Store.Found(Projects(db, me).FirstOrDefault(p => p.Id == id), "Project");
    private static SharedCloudDrive Drive(Store db, User me, Guid id) => Store.Found(Drives(db, me).FirstOrDefault(d => d.Id == id), "Shared cloud drive");
    private static UserGroup Group(Store db, User me, Guid id) => Store.Found(Groups(db, me).FirstOrDefault(g => g.Id == id), "User group");
    private static User User(Store db, User me, Guid id) => Store.Found(db.Users.FirstOrDefault(u => u.Id == id && u.AccountId == me.AccountId && !u.Deleted), "User");

    private static UserGroup AddGroup(Store db, User me, UserGroup value)
    {
        value.Id = NewId(value.Id, db.Groups);
        value.AccountId = me.AccountId;
        value.Deleted = false;
        db.Groups.Add(value);
        return value;
    }

    private static void AddMember(Store db, User user, UserGroup group, Guid id)
    {
        if (db.GroupMembers.Any(m => m.UserId == user.Id && m.UserGroupId == group.Id)) return;
        db.GroupMembers.Add(new UserUserGroup { Id = NewId(id, db.GroupMembers), UserId = user.Id, UserGroupId = group.Id });
    }

    /// <summary>POST adds (a pair given twice keeps one row, with the newer type), PUT changes the type, DELETE ?id removes.</summary>
    private static void MapPermissions<T>(WebApplication app, Store db, string path, List<T> list, Action<User, T> check,
        Func<T, T, bool> samePair, Func<T, ResourcePermissionType> type, Action<T, ResourcePermissionType> setType) where T : BaseEntity
    {
        app.MapPost($"/api/permission/{path}", (HttpContext context, T[] values) =>
        {
            var me = db.Me(context);
            foreach (var value in values)
            {
                check(me, value);
                var existing = list.FirstOrDefault(x => samePair(x, value));
                if (existing != null) { setType(existing, type(value)); continue; }
                value.Id = NewId(value.Id, list);
                list.Add(value);
            }
            return Results.Ok();
        });
        app.MapPut($"/api/permission/{path}", (HttpContext context, T[] values) =>
        {
            var me = db.Me(context);
            foreach (var value in values)
            {
                var existing = Store.Found(list.FirstOrDefault(x => x.Id == value.Id) ?? list.FirstOrDefault(x => samePair(x, value)), "Permission");
                check(me, existing);
                setType(existing, type(value));
            }
            return Results.Ok();
        });
        app.MapDelete($"/api/permission/{path}", (HttpContext context, Guid id) =>
        {
            var me = db.Me(context);
            var existing = Store.Found(list.FirstOrDefault(x => x.Id == id), "Permission");
            check(me, existing);
            list.Remove(existing);
            return Results.Ok();
        });
    }

    private static void MapSso<T>(WebApplication app, Store db, string name, List<T> list, Func<T, Guid> accountOf, Action<T, Guid> setAccount) where T : BaseEntity
    {
        app.MapPost($"/api/sso/setup_{name}", (HttpContext context, T value) =>
        {
            var me = db.Me(context);
            if (list.Any(s => accountOf(s) == me.AccountId)) throw new HttpError(400, $"The account has {name} set up already.");
            value.Id = NewId(value.Id, list);
            setAccount(value, me.AccountId);
            list.Add(value);
            return value;
        });
        app.MapGet($"/api/sso/get_{name}", (HttpContext context) =>
        {
            var me = db.Me(context);
            var setting = list.FirstOrDefault(s => accountOf(s) == me.AccountId);
            return setting == null ? Results.NoContent() : Results.Ok(setting);
        });
        app.MapPut($"/api/sso/update_{name}", (HttpContext context, T value) =>
        {
            var me = db.Me(context);
            var setting = Store.Found(list.FirstOrDefault(s => accountOf(s) == me.AccountId), $"{name} setting");
            value.Id = setting.Id;
            setAccount(value, me.AccountId);
            list[list.IndexOf(setting)] = value;
            return value;
        });
        app.MapDelete($"/api/sso/delete_{name}", (HttpContext context) =>
        {
            var me = db.Me(context);
            list.Remove(Store.Found(list.FirstOrDefault(s => accountOf(s) == me.AccountId), $"{name} setting"));
            return Results.Ok();
        });
    }

    // 009's authenticators need a connection string; the SSO calls made here open no database.
    private static readonly AuthenticatorOptions NoDatabase = new() { AuthenticationType = AuthenticationType.Okta, ConnectionString = "none" };
    private static readonly OktaAuthenticator OktaAuth = new(NoDatabase);
    private static readonly SamlAuthenticator SamlAuth = new(NoDatabase);

    /// <summary>
    /// The sign-in URL of the account's active SSO setting: Okta's from OktaAuthenticator (for an import, the link asking
    /// for the users and groups scopes), Entra ID's authorize link, SAML's from SamlAuthenticator. The state of a
    /// sign-in link is a one-time identifier by which authenticate finds the account again.
    /// </summary>
    private static async Task<SSOUrlResponse> SsoUrl(Store db, Guid accountId, string callbackUrl, string username, bool import)
    {
        var identifier = Store.NewSecret(16);
        SSOUrlResponse link;
        if (db.Okta.FirstOrDefault(s => s.AccountId == accountId && s.Active) is { } okta)
        {
            var url = import ? OktaAuth.GenerateSsoUrlForImportUsers(callbackUrl, identifier, okta) : OktaAuth.GenerateSsoUrl(callbackUrl, identifier, username, okta);
            link = new SSOUrlResponse { Provider = AuthProvider.Okta, Url = await Provider(url, 400) };
        }
        else if (db.EntraId.FirstOrDefault(s => s.AccountId == accountId && s.Active) is { } entra)
            link = new SSOUrlResponse
            {
                Provider = AuthProvider.EntraID,
                Url = $"{entra.OpenIdURL.TrimEnd('/')}/authorize?client_id={Uri.EscapeDataString(entra.ClientId)}&response_type=code&scope=openid%20email%20profile" +
                    $"&redirect_uri={Uri.EscapeDataString(callbackUrl ?? "")}&state={identifier}&login_hint={Uri.EscapeDataString(username ?? "")}",
            };
        else if (db.Saml.FirstOrDefault(s => s.AccountId == accountId && s.Active) is { } saml)
            return new SSOUrlResponse { Provider = AuthProvider.Saml, Url = SamlAuth.GenerateSsoUrl(callbackUrl, username, saml) };
        else
            throw new HttpError(400, "The account has no active SSO setting.");
        if (!import) db.SsoIdentifiers[identifier] = accountId;
        return link;
    }

    /// <summary>The account's active Okta setting; codes of Entra ID are refused with the reason.</summary>
    private static OktaSSO ActiveOkta(Store db, Guid accountId) =>
        db.Okta.FirstOrDefault(s => s.AccountId == accountId && s.Active)
        ?? throw new HttpError(400, db.EntraId.Any(s => s.AccountId == accountId && s.Active)
            ? "Entra ID codes are redeemed at Microsoft's fixed addresses, which this stand-in does not reach."
            : "The account has no active Okta setting.");

    /// <summary>Awaits a call of OktaAuthenticator; what it refuses (a validation error) ends the request with this status.</summary>
    private static async Task<T> Provider<T>(Task<T> call, int status)
    {
        try
        {
            return await call;
        }
        catch (TorraRixValidationException error)
        {
            throw new HttpError(status, $"{error.Message}: {error.GetBaseException().Message}");
        }
    }
}

/// <summary>Builds the linked views (DTOs of 006) of what the store holds; rows whose ends were deleted are left out.</summary>
public static class Links
{
    public static SharedCloudDrive WithAccount(Store db, SharedCloudDrive drive)
    {
        drive.CloudAccount = db.CloudAccounts.FirstOrDefault(a => a.Id == drive.CloudAccountId);
        return drive;
    }

    private static User User(Store db, Guid id) => db.Users.FirstOrDefault(u => u.Id == id && !u.Deleted);
    private static Project Project(Store db, Guid id) => db.Projects.FirstOrDefault(p => p.Id == id && !p.Deleted);
    private static UserGroup Group(Store db, Guid id) => db.Groups.FirstOrDefault(g => g.Id == id && !g.Deleted);
    private static SharedCloudDrive Drive(Store db, Guid id) => db.Drives.FirstOrDefault(d => d.Id == id && !d.Deleted) is { } d ? WithAccount(db, d) : null;

    public static List<UserProjectPermissionDTO> UserProjects(Store db, Func<UserProjectPermission, bool> where) =>
        db.UserProjectPermissions.Where(where).Select(p => new UserProjectPermissionDTO { Permission = p, User = User(db, p.UserId), Project = Project(db, p.ProjectId) })
            .Where(x => x.User != null && x.Project != null).ToList();

    public static List<UserSharedCloudDrivePermissionDTO> UserDrives(Store db, Func<UserSharedCloudDrivePermission, bool> where) =>
        db.UserDrivePermissions.Where(where).Select(p => new UserSharedCloudDrivePermissionDTO { Permission = p, User = User(db, p.UserId), SharedClouDrive = Drive(db, p.SharedCloudDriveId) })
            .Where(x => x.User != null && x.SharedClouDrive != null).ToList();

    public static List<UserGroupProjectPermissionDTO> GroupProjects(Store db, Func<UserGroupProjectPermission, bool> where) =>
        db.GroupProjectPermissions.Where(where).Select(p => new UserGroupProjectPermissionDTO { Permission = p, UserGroup = Group(db, p.UserGroupId), Project = Project(db, p.ProjectId) })
            .Where(x => x.UserGroup != null && x.Project != null).ToList();

    public static List<UserGroupSharedCloudDrivePermissionDTO> GroupDrives(Store db, Func<UserGroupSharedCloudDrivePermission, bool> where) =>
        db.GroupDrivePermissions.Where(where).Select(p => new UserGroupSharedCloudDrivePermissionDTO { Permission = p, UserGroup = Group(db, p.UserGroupId), SharedCloudDrive = Drive(db, p.SharedCloudDriveId) })
            .Where(x => x.UserGroup != null && x.SharedCloudDrive != null).ToList();

    public static List<UserUserGroupDTO> Members(Store db, Func<UserUserGroup, bool> where) =>
        db.GroupMembers.Where(where).Select(m => new UserUserGroupDTO { UserUserGroup = m, User = User(db, m.UserId), UserGroup = Group(db, m.UserGroupId) })
            .Where(x => x.User != null && x.UserGroup != null).ToList();

    public static List<SharedCloudDriveProjectDTO> ProjectDrives(Store db, Func<ProjectSharedCloudDrive, bool> where) =>
        db.ProjectDrives.Where(where).Select(l => new SharedCloudDriveProjectDTO { ProjectSharedCloudDrive = l, Project = Project(db, l.ProjectId), SharedCloudDrive = Drive(db, l.SharedCloudDriveId) })
            .Where(x => x.Project != null && x.SharedCloudDrive != null).ToList();

    public static List<UserUserGroupDTO> UserGroupsOf(Store db, Guid userId) => Members(db, m => m.UserId == userId);
    public static List<UserProjectPermissionDTO> ProjectsOfUser(Store db, Guid userId) => UserProjects(db, p => p.UserId == userId);
    public static List<UserSharedCloudDrivePermissionDTO> DrivesOfUser(Store db, Guid userId) => UserDrives(db, p => p.UserId == userId);
}
