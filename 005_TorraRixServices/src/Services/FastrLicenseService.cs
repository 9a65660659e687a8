/*
 * Manages Fastr license records: it issues random keys, binds a key to one machine by storing a
 * hash of the machine id, checks a key against a machine, unbinds it, and links a license to a
 * LocalHttp cloud account. A license starts Pending from GenerateLicense and becomes Active
 * through ActivateLicense. Only then can ValidateLicense succeed, and RevokeLicense sends it back
 * to Pending with no machine. Lookups skip soft-deleted rows, and each method opens and disposes
 * its own repository.
 */
using TorraRix.Cloud.Providers.LocalHttp;
using TorraRix.Data;
using TorraRix.DataAccess.Main;
using TorraRix.Entities;
using TorraRix.Error;
using TorraRix.Security;
using TorraRix.Security.Cryptography;
using TorraRix.Servives;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Text.Json;

// ReSharper disable CheckNamespace

namespace TorraRix.Services.Services
{
    public partial class FastrLicenseService : ServiceBase<FastrLicense>, IFastrLicenseService
	{
		/// <summary>
		/// Built directly in the constructor rather than injected; HashMachineId uses it, so stored
		/// and compared machine ids are produced the same way.
		/// </summary>
		private readonly IHashCryptography _hashCrypto;
		private readonly IEncryptionKeyProvider _keyProvider;
		private readonly ICloudAccountService _cloudAccountService;

		#region Constructors

		public FastrLicenseService(IConnectionStringProvider connection, IUserProvider user, ILoggerFactory loggerFactory, IEncryptionKeyProvider keyProvider, ICloudAccountService cloudAccountService) : base(connection, user, loggerFactory)
		{
			_hashCrypto = new HashCryptography();
			_keyProvider = keyProvider;
			_cloudAccountService = cloudAccountService;
		}

		#endregion

		#region Events

		/// <summary>
		/// Forces every inserted license to Active and not Deleted, whatever the caller set.
		/// </summary>
		protected override void BeforeInsert(object sender, CancelableOperationEventArgs<FastrLicense> e)
		{
			using (CreateRepository())
			{
				foreach (var i in e.Entities)
				{
					i.Active = true;
					i.Deleted = false;
				}
			}
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Creates and saves a Pending license that expires validityDays after the current UTC time
		/// (365 by default, one year ahead); ValidateLicense rejects it until ActivateLicense has
		/// run. A null maxConnections is stored as is.
		/// </summary>
		public FastrLicense GenerateLicense(Guid userId, Guid? accountId, LicenseType licenseType = LicenseType.Standard, int validityDays = 365, int? maxConnections = null)
        {
            var license = new FastrLicense
            {
                Id = Guid.NewGuid(),
                UserId = userId,
                AccountId = accountId,
                LicenseKey = GenerateLicenseKey(),
                LicenseType = licenseType,
                Status = LicenseStatus.Pending,
                CreatedAt = DateTime.UtcNow,
                ExpiredAt = DateTime.UtcNow.AddDays(validityDays),
                MaxConnections = maxConnections,
                Active = true,
                Deleted = false
            };
            using (var repository = CreateRepository())
            {
                repository.Insert(license);
                repository.SaveChanges(false);
                return license;
            }
        }

        /// <summary>
        /// Binds a Pending, unexpired license to the hashed machineId and marks it Active. It
        /// returns null when the key is unknown, expired, not Pending, or already holds a different
        /// machine hash. A second call on an Active license also returns null, even from the same
        /// machine.
        /// </summary>
        public FastrLicense? ActivateLicense(string licenseKey, string machineId, string? machineName = null)
        {
            // Buscar la licencia
            var license = GetByLicenseKey(licenseKey);
            // Expiry uses <=, so a license whose ExpiredAt equals the current time already counts
            // as expired.
            if (license == null || license.ExpiredAt <= DateTime.UtcNow)
                return null;
            
            // Verificar si puede ser activada
            if (license.Status != LicenseStatus.Pending)
                return null;

            // Verificar si ya está activada en otra máquina
            if (!string.IsNullOrEmpty(license.MachineId) && license.MachineId != HashMachineId(machineId))
                return null;

            // Actualizar la licencia
            license.MachineId = HashMachineId(machineId);
            // A missing name is stored as a fixed placeholder, so the field is not left null after
            // activation.
            license.MachineName = machineName ?? "Unknown Machine";
            license.Status = LicenseStatus.Active;
            license.ActivatedAt = DateTime.UtcNow;

            using (var repository = CreateRepository())
            {
                repository.Update(license);
                repository.SaveChanges(false);
                return license;
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure wins. Revoked and suspended are
        /// reported before expiry, and expiry before activation, so an expired Pending license
        /// reports "License has expired" rather than "License is not activated". The raw machineId
        /// is hashed before it is compared with the stored hash.
        /// </summary>
        public LicenseValidationResult ValidateLicense(string licenseKey, string machineId)
        {
            var license = GetByLicenseKey(licenseKey);
            if (license == null)
            {
                return new LicenseValidationResult { IsValid = false, Error = "License not found" };
            }

            if (license.Status == LicenseStatus.Revoked)
            {
                return new LicenseValidationResult { IsValid = false, Error = "License has been revoked" };
            }

            if (license.Status == LicenseStatus.Suspended)
            {
                return new LicenseValidationResult { IsValid = false, Error = "License is suspended" };
            }

            if (license.ExpiredAt <= DateTime.UtcNow)
            {
                return new LicenseValidationResult { IsValid = false, Error = "License has expired" };
            }

            if (license.Status != LicenseStatus.Active)
            {
                return new LicenseValidationResult { IsValid = false, Error = "License is not activated" };
            }

            string _machineId = HashMachineId(machineId);
            if (license.MachineId != _machineId)
            {
                return new LicenseValidationResult { IsValid = false, Error = "License is not valid for this machine" };
            }

            // On success the result repeats the expiry, type and connection limit next to the
            // entity itself.
            return new LicenseValidationResult
            {
                IsValid = true,
                License = license,
                ExpiresAt = license.ExpiredAt,
                LicenseType = license.LicenseType,
                MaxConnections = license.MaxConnections
            };
        }

        /// <summary>
        /// Matches the key exactly and ignores soft-deleted rows; if several rows share the key,
        /// the first one the repository returns is used.
        /// </summary>
        public FastrLicense? GetByLicenseKey(string licenseKey)
        {
            using (var repository = CreateRepository())
            {
                return repository.GetAll(l => l.LicenseKey == licenseKey && !l.Deleted).FirstOrDefault();
            }
        }

        public FastrLicense? GetById(Guid licenseId)
        {
            using (var repository = CreateRepository())
            {
                return repository.GetAll(l => l.Id == licenseId && !l.Deleted).FirstOrDefault();
            }
        }

        /// <summary>
        /// Returns the license to Pending, keeps it Active, and clears the machine binding and
        /// activation time. ValidateLicense then reports it as not activated, and ActivateLicense
        /// can bind it to any machine. Returns false for an unknown or soft-deleted id.
        /// </summary>
        public bool RevokeLicense(Guid licenseId)
        {
            using (var repository = CreateRepository())
            {
                var license = repository.GetById(licenseId);
                if (license == null || license.Deleted) 
                    return false;

                license.Status = LicenseStatus.Pending;
                license.Active = true;
                license.MachineId = null;   // Limpiar la activación de máquina
                license.MachineName = null;
                license.ActivatedAt = null;

                repository.Update(license);
                repository.SaveChanges(false);
                return true;
            }
        }

        /// <summary>
        /// Returns every non-deleted license of the user, whatever its status or expiry.
        /// </summary>
        public DTOCollection<FastrLicense> GetUserLicenses(Guid userId)
        {
            using (var repository = CreateRepository())
            {
                return repository.GetAll(l => l.UserId == userId && !l.Deleted)
                               .ToDTOCollection();
            }
        }

        /// <summary>
        /// Lists every license not marked Deleted, across all users.
        /// </summary>
        public DTOCollection<FastrLicense> GetAllLicenses()
        {
            using (var repository = CreateRepository())
            {
                return repository.GetAll(l => !l.Deleted)
                               .ToDTOCollection();
            }
        }

        /// <summary>
        /// Ensures there is a cloud account linked to the license (create if needed).
        /// Returns the CloudAccount Id to store on LocalHttpServer.CredentialsAccountId.
        /// </summary>
        public Guid EnsureCloudAccountForLicense(FastrLicense license, string machineId)
        {
            // A license without an account cannot be linked, so a validation exception is thrown
            // before any lookup.
            if (!license.AccountId.HasValue)
                throw new TorraRixValidationException("License is not associated with an account", "DEFAULT");

            var jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // Candidates are the account's active, non-deleted LocalHttp cloud accounts; the
            // provider enums are compared as integers.
            var linked = _cloudAccountService.GetAll(t =>
                t.AccountId == license.AccountId.Value &&
                (int)t.CloudType == (int)CloudProvider.LocalHttp &&
                t.Active && !t.Deleted, 0, 0).Data.ToList();

            // Reuses an existing cloud account whose credentials JSON names this license's Id.
            // Entries with empty or unparsable credentials are skipped, so a malformed record does
            // not stop the search.
            foreach (var candidate in linked)
            {
                try
                {
                    if (string.IsNullOrEmpty(candidate.CredentialsData)) continue;
                    var wrapper = JsonSerializer.Deserialize<LocalHttpCredentialsWrapper>(candidate.CredentialsData, jsonOptions);
                    if (wrapper?.LicenseId != null && wrapper.LicenseId == license.Id)
                        return candidate.Id;
                }
                catch { /* ignore */ }
            }

            // With no match, the new credentials store the license Id and key plus the machineId
            // exactly as passed, not hashed, so later calls find this account by LicenseId.
            var credentialsWrapper = new LocalHttpCredentialsWrapper
            {
                LicenseId = license.Id,
                LicenseKey = license.LicenseKey,
                P2P = new LocalHttpP2PData { MachineId = machineId }
            };
            var credentialsJson = JsonSerializer.Serialize(credentialsWrapper, jsonOptions);

            // Access and secret keys are empty; the license link lives only in CredentialsData.
            var newAccount = new CloudAccount
            {
                AccountId = license.AccountId.Value,
                UserId = license.UserId,
                CloudType = CloudProvider.LocalHttp,
                Name = "Fastr Server",
                Active = true,
                Shared = false,
                InternalStorage = false,
                StorageTier = StorageTier.Hot,
                CredentialsData = credentialsJson,
                AccessKey = "",
                SecretKey = ""
            };

            _cloudAccountService.Insert(newAccount);
            // The Id is read from newAccount after Insert, so it is whatever value the entity
            // holds once the insert has run.
            return newAccount.Id;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Builds four segments of four characters, each drawn from the 36 upper-case letters and
        /// digits with RandomNumberGenerator.GetInt32(36). The segments are joined by hyphens into
        /// a 19-character key of the form XXXX-XXXX-XXXX-XXXX.
        /// </summary>
        private string GenerateLicenseKey()
        {
            var segments = new string[4];
            for (var i = 0; i < 4; i++)
            {
                segments[i] = new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 4)
                    .Select(s => s[System.Security.Cryptography.RandomNumberGenerator.GetInt32(s.Length)]).ToArray());
            }
            return string.Join("-", segments);
        }

        /// <summary>
        /// Only the Base64 hash of the machine id is stored or compared; ActivateLicense and
        /// ValidateLicense both go through here, so their values match.
        /// </summary>
        private string HashMachineId(string machineId)
        {
            return _hashCrypto.Hash(machineId).ToBase64String();
        }

        #endregion
    }
}
