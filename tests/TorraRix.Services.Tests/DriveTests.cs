/*
 * Builds a small permission graph in the shared database and checks which shared drives
 * GetSharedCloudDriveAssignedToUser returns for a user. A drive can reach a user directly, through
 * a user group, through a project, or through a group's project, and duplicate routes are merged.
 * The test then checks each link service's lookups in both directions and the detail views of
 * projects and drives. ServiceCast.As is a plain cast that lets interface members be called on
 * services built inline.
 */
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Security.Cryptography;
using TorraRix.Cloud;
using TorraRix.Services.CloudDrive;
using TorraRix.Services.Management;

namespace TorraRix.Services.Tests;

/// <summary>Projects and shared drives with the permission services: who may see which drive.</summary>
public class DriveTests(ServiceDatabase db) : IClassFixture<ServiceDatabase>
{
    [Fact]
    public void PermissionsDecideWhoSeesWhichDrive()
    {
        var keys = new EncryptionKeyProvider("drive-test-key");
        // The drive service gets this cloud account service so that it can return drives whose
        // account keys are readable.
        var cloudAccounts = new CloudAccountService(new CloudProviderFactory(), keys, db.Connection, db.AdminUser, db.Logs);
        // A Google account is stored without asking the provider.
        var cloud = new CloudAccount { AccountId = db.Account.Id, UserId = db.Admin.Id, CloudType = CloudProvider.Google, Name = "gcs", AccessKey = "ak", SecretKey = "sk" };
        ((ICloudAccountService)cloudAccounts).Insert(cloud);

        // Every service acts as the fixture's admin.
        ISharedCloudDriveService drives = new SharedCloudDriveService(db.Connection, db.AdminUser, db.Logs, cloudAccounts);
        IProjectService projects = new ProjectService(db.Connection, db.AdminUser, db.Logs);
        IProjectSharedCloudDriveService projectDrives = new ProjectSharedCloudDriveService(db.Connection, db.AdminUser, db.Logs);
        IUserSharedCloudDrivePermissionService userDrives = new UserSharedCloudDrivePermissionService(db.Connection, db.AdminUser, db.Logs);
        IUserProjectPermissionService userProjects = new UserProjectPermissionService(db.Connection, db.AdminUser, db.Logs);
        IUserGroupSharedCloudDrivePermissionService groupDrives = new UserGroupSharedCloudDrivePermissionService(db.Connection, db.AdminUser, db.Logs);
        IUserGroupProjectPermissionService groupProjects = new UserGroupProjectPermissionService(db.Connection, db.AdminUser, db.Logs);

        // Each drive points at the Google account and uses its own name for prefix and ids, so
        // names alone tell the drives apart in the assertions.
        SharedCloudDrive Drive(string name) => new() { AccountId = db.Account.Id, CreatorUserId = db.Admin.Id, CloudAccountId = cloud.Id, Name = name, Prefix = name, PrefixId = name, StorageId = "b", StorageName = "b", Active = true };
        var direct = Drive("direct"); var viaGroup = Drive("via-group"); var viaProject = Drive("via-project"); var viaGroupProject = Drive("via-group-project"); var hidden = Drive("hidden");
        // Of the five drives, four are reachable by Ann in different ways and hidden is granted to
        // no one.
        drives.Insert(direct, viaGroup, viaProject, viaGroupProject, hidden);
        var film = new Project { AccountId = db.Account.Id, Name = "Film", Description = "", Active = true };
        var promo = new Project { AccountId = db.Account.Id, Name = "Promo", Description = "", Active = true };
        projects.Insert(film, promo);
        // Film links to via-project and Promo links to via-group-project; these are the project
        // routes that Ann is given below.
        projectDrives.Insert(new ProjectSharedCloudDrive { ProjectId = film.Id, SharedCloudDriveId = viaProject.Id },
                             new ProjectSharedCloudDrive { ProjectId = promo.Id, SharedCloudDriveId = viaGroupProject.Id });

        var ann = db.AddUser($"ann{Guid.NewGuid():N}@example.test");
        var bob = db.AddUser($"bob{Guid.NewGuid():N}@example.test");
        var group = new UserGroup { AccountId = db.Account.Id, Name = "Crew", Description = "", Active = true };
        new UserGroupService(db.Connection, db.AdminUser, db.Logs).As<IUserGroupService>().Insert(group);
        // Only Ann joins Crew. Bob gets no grant of any kind, so his list must be empty.
        new UserUserGroupService(db.Connection, db.AdminUser, db.Logs).As<IUserUserGroupService>().Insert(new UserUserGroup { UserId = ann.Id, UserGroupId = group.Id });

        // Each of the four grants opens exactly one route: Ann to direct, Crew to via-group, Ann
        // to Film, and Crew to Promo.
        userDrives.Insert(new UserSharedCloudDrivePermission { UserId = ann.Id, SharedCloudDriveId = direct.Id, PermissionType = ResourcePermissionType.Read });
        groupDrives.Insert(new UserGroupSharedCloudDrivePermission { UserGroupId = group.Id, SharedCloudDriveId = viaGroup.Id, PermissionType = ResourcePermissionType.ReadWrite });
        userProjects.Insert(new UserProjectPermission { UserId = ann.Id, ProjectId = film.Id, PermissionType = ResourcePermissionType.Read });
        groupProjects.Insert(new UserGroupProjectPermission { UserGroupId = group.Id, ProjectId = promo.Id, PermissionType = ResourcePermissionType.Read });

        var seen = drives.GetSharedCloudDriveAssignedToUser(ann.Id);
        // The expected order follows the routes: direct, group, project, then group project.
        // Hidden is absent.
        Assert.Equal(["direct", "via-group", "via-project", "via-group-project"], seen.Select(p => p.SharedCloudDrive.Name));
        // Index 1 is via-group, and its ReadWrite comes from the Crew grant.
        Assert.Equal(ResourcePermissionType.ReadWrite, seen[1].PermissionType);
        // The drive's cloud account comes back with its keys readable.
        Assert.Equal(("ak", "sk"), (seen[0].SharedCloudDrive.CloudAccount.AccessKey, seen[0].SharedCloudDrive.CloudAccount.SecretKey));
        Assert.Empty(drives.GetSharedCloudDriveAssignedToUser(bob.Id));

        // One default filter option is reused by every lookup below.
        var opt = new DTOFilterOption();
        Assert.Equal("Film", projectDrives.GetProjectsAssignedToSharedCloudDrive(viaProject.Id, opt).Data.Single().Project.Name);
        Assert.Equal("via-project", projectDrives.GetSharedCloudDrivesAssignedToProject(film.Id, opt).Data.Single().SharedCloudDrive.Name);
        // The direct grant shows from both sides: the drive lists Ann, and Ann's list holds only
        // direct.
        Assert.Equal(ann.Id, userDrives.GetUsersAssignedToSharedClouDrive(direct.Id, opt).Data.Single().User.Id);
        Assert.Equal("direct", userDrives.GetSharedCloudDrivesAssignedToUser(ann.Id, opt).Data.Single().SharedClouDrive.Name);
        Assert.Equal("Film", userProjects.GetProjectsAssignedToUser(ann.Id, opt).Data.Single().Project.Name);
        Assert.Equal(ann.Id, userProjects.GetUsersAssingedToProject(film.Id, opt).Data.Single().User.Id);
        // The group grants show from both sides: Crew and via-group, then Crew and Promo, each
        // find the other.
        Assert.Equal("Crew", groupDrives.GetUserGroupsAssignedToSharedCloudDrive(viaGroup.Id, opt).Data.Single().UserGroup.Name);
        Assert.Equal("via-group", groupDrives.GetSharedCloudDrivesAssignedToUserGroup(group.Id, opt).Data.Single().SharedCloudDrive.Name);
        Assert.Equal("Promo", groupProjects.GetProjectsAssignedToUserGroup(group.Id, opt).Data.Single().Project.Name);
        Assert.Equal("Crew", groupProjects.GetUserGroupsAssignedToProject(promo.Id, opt).Data.Single().UserGroup.Name);

        // Film's details hold Ann through her project permission and via-project through the
        // project link.
        var details = projects.GetAllWithDetails(t => t.Id == film.Id, opt).Data.Single();
        Assert.Equal((ann.Id, "via-project"), (details.UsersData.Single().User.Id, details.DrivesData.Single().SharedCloudDrive.Name));
        var driveDetails = drives.GetAllWithDetails(t => t.Id == viaGroup.Id, opt).Data.Single();
        // The drive's details list Crew as its only group.
        Assert.Equal("Crew", driveDetails.GroupsData.Single().UserGroup.Name);

        // A second group of Ann's grants the same drive: she still sees it once.
        var editors = new UserGroup { AccountId = db.Account.Id, Name = "Editors", Description = "", Active = true };
        new UserGroupService(db.Connection, db.AdminUser, db.Logs).As<IUserGroupService>().Insert(editors);
        new UserUserGroupService(db.Connection, db.AdminUser, db.Logs).As<IUserUserGroupService>().Insert(new UserUserGroup { UserId = ann.Id, UserGroupId = editors.Id });
        groupDrives.Insert(new UserGroupSharedCloudDrivePermission { UserGroupId = editors.Id, SharedCloudDriveId = viaGroup.Id, PermissionType = ResourcePermissionType.ReadWrite });
        // The same four names come back in the same order, so the two group routes to via-group
        // merge into one entry.
        Assert.Equal(["direct", "via-group", "via-project", "via-group-project"], drives.GetSharedCloudDriveAssignedToUser(ann.Id).Select(p => p.SharedCloudDrive.Name));
    }
}

/// <summary>
/// Casts an object to T with a plain cast. A wrong type throws InvalidCastException, and null
/// passes through unchanged for reference types.
/// </summary>
static class ServiceCast
{
    public static T As<T>(this object service) => (T)service;
}
