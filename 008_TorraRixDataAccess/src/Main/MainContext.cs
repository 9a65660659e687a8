/*
 * Entity Framework Core context for the main database: it exposes one set per entity, makes every
 * foreign key restrict deletes, and, when a security profile is present, turns tracked changes to
 * auditable entities into Audit rows. Options come either ready-made or from a connection string
 * provider through MainContextFactory, which picks SQL Server or PostgreSQL from the string's
 * form.
 */
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Security;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using TorraRix.Common;

namespace TorraRix.DataAccess.Main
{
	public class MainContext : ContextBase, ISecurityProvider
	{
		/// <summary>
		/// Leaves SecurityProfile null, so a context built this way writes no audit rows.
		/// </summary>
		public MainContext(DbContextOptions options)
			: base(options)
		{
		}

		/// <summary>
		/// Throws ArgumentException before any context is built when the provider is null or its
		/// connection string is null or empty.
		/// </summary>
		public MainContext(IConnectionStringProvider provider, ISecurityProfile profile)
			: this(CreateDefaultOptions(provider))
		{
			SecurityProfile = profile;
		}

		protected override void OnModelCreating(ModelBuilder modelBuilder)
		{
			base.OnModelCreating(modelBuilder);
			// Runs after the base configuration so it overrides any cascade set there; deleting a
			// principal that still has dependents then fails instead of removing them.
			foreach (var fk in modelBuilder.Model.GetEntityTypes().SelectMany(e => e.GetForeignKeys()))
			{
				fk.DeleteBehavior = DeleteBehavior.Restrict;
			}
		}

		public ISecurityProfile SecurityProfile { get; }

		#region DbSet

		public DbSet<Account> Accounts { get; set; }
		public DbSet<User> Users { get; set; }
		public DbSet<UserGroup> UserGroups { get; set; }
		public DbSet<UserUserGroup> UserUserGroups { get; set; }
		public DbSet<UserBilling> UserBillings { get; set; }
		public DbSet<UserEvent> UserEvents { get; set; }
		public DbSet<UserSession> UserSessions { get; set; }
		public DbSet<CloudAccount> CloudAccounts { get; set; }
		public DbSet<Transfer> Transfers { get; set; }
		public DbSet<SyncInfo> SyncInfos { get; set; }
		public DbSet<SyncCycle> SyncCycles { get; set; }
		public DbSet<SyncCycleStep> SyncCycleSteps { get; set; }
		public DbSet<Audit> Audits { get; set; }
		public DbSet<TransferCost> TransferCosts { get; set; }
		public DbSet<Project> Projects { get; set; }
		public DbSet<SharedCloudDrive> SharedCloudDrives { get; set; }
		public DbSet<ProjectSharedCloudDrive> ProjectSharedCloudDrives { get; set; }
		public DbSet<UserGroupProjectPermission> UserGroupProjectPermissions { get; set; }
		public DbSet<UserGroupSharedCloudDrivePermission> UserGroupSharedCloudDrivePermissions { get; set; }
		public DbSet<UserProjectPermission> UserProjectPermissions { get; set; }
		public DbSet<UserSharedCloudDrivePermission> UserSharedCloudDrivePermissions { get; set; }
		public DbSet<OktaSSO> OktaSSOs { get; set; }
		public DbSet<EntraIDSSO> EntraIDSSOs { get; set; }
		public DbSet<SamlSSO> SamlSSOs { get; set; }
		public DbSet<AccountLogSetting> AccountLogSettings { get; set; }
		public DbSet<ApiToken> ApiTokens { get; set; }
		public DbSet<StorageApiKey> StorageApiKeys { get; set; }
		public DbSet<FastrServer> FastrServers { get; set; }
		public DbSet<FastrConnectionLog> FastrConnectionLogs { get; set; }
		public DbSet<ProductPackage> ProductPackages { get; set; }
		public DbSet<ProductFeature> ProductFeatures { get; set; }
		public DbSet<ProductSubscription> ProductSubscriptions { get; set; }
		public DbSet<FastrLicense> FastrLicenses { get; set; }
		public DbSet<FastrSettings> FastrSettings { get; set; }
		public DbSet<TransferHistory> TransferHistories { get; set; }

		#endregion DbSet

		protected override void SaveLogs()
		{
			if (SecurityProfile == null) return;

			try
			{
				// Refreshes entry states first, so properties changed on tracked entities show as
				// Modified before the states are read.
				ChangeTracker.DetectChanges();
				var auditEntries = new List<Audit>();
				foreach (var item in ChangeTracker.Entries())
				{
					// Only the entity's own class is checked for Auditable, since inherited
					// attributes are not looked up.
					if (item.Entity is IBaseEntity entity && entity.GetType().GetCustomAttributes(typeof(AuditableAttribute), false).Any())
					{
						var operation = AuditOperation.Created;
						switch (item.State)
						{
							case EntityState.Added: operation = AuditOperation.Created; break;
							case EntityState.Modified: operation = AuditOperation.Modified; break;
							case EntityState.Deleted: operation = AuditOperation.Deleted; break;
							case EntityState.Detached:
							case EntityState.Unchanged:
							default:
								// Unchanged and Detached entries get no audit.
								continue;
						}

						// A soft delete arrives as an update, so a Modified entity whose Deleted
						// flag is true is logged as Deleted, while an Added one keeps Created.
						if ((item.Entity is ILogicalDeleteableEntity leEntity) && leEntity.Deleted)
						{
							if (operation == AuditOperation.Modified)
								operation = AuditOperation.Deleted;
						}

						// Value holds a JSON snapshot of the entity's current values.
						auditEntries.Add(new Audit
						{
							Id = Guid.NewGuid(),
							EntityId = entity.Id,
							UserId = SecurityProfile.UserId,
							Date = DateTime.UtcNow,
							Operation = operation,
							Value = entity.JsonSerialize()
						});
					}
				}
				// Entries are added after the loop, since adding to Audits while enumerating the
				// tracker would change it mid-iteration; any exception is swallowed and then no
				// audit rows are added.
				Audits.AddRange(auditEntries);
			}
			catch
			{ }
		}

		public static DbContextOptions CreateDefaultOptions(IConnectionStringProvider connectionStringProvider)
		{
			if (string.IsNullOrEmpty(connectionStringProvider?.ConnectionString))
				throw new ArgumentException("Connection string is not defined. Use 'TorraRix.DataAccess.Configuration' to define default connection string.");

			return MainContextFactory.CreateContextOptions(connectionStringProvider.ConnectionString).Options;
		}
	}
}
