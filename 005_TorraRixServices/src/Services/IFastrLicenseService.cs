using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Servives;

namespace TorraRix.Services.Services
{
    /// <summary>
    /// Service interface for Fastr Local Server license management.
    /// </summary>
    public interface IFastrLicenseService : IServiceBaseRead<FastrLicense>, IServiceBaseWrite<FastrLicense>
    {
        /// <summary>
        /// Generates a new license for a user.
        /// </summary>
        FastrLicense GenerateLicense(Guid userId, Guid? accountId, LicenseType licenseType = LicenseType.Standard, int validityDays = 365, int? maxConnections = null);

        /// <summary>
        /// Activates a license by binding it to a machine.
        /// </summary>
        FastrLicense ActivateLicense(string licenseKey, string machineId, string machineName = null);

        /// <summary>
        /// Validates a license key and machine ID.
        /// </summary>
        LicenseValidationResult ValidateLicense(string licenseKey, string machineId);

        /// <summary>
        /// Gets a license by key.
        /// </summary>
        FastrLicense GetByLicenseKey(string licenseKey);

        /// <summary>
        /// Gets a license by ID.
        /// </summary>
        FastrLicense GetById(Guid licenseId);

        /// <summary>
        /// Revokes a license.
        /// </summary>
        bool RevokeLicense(Guid licenseId);

        /// <summary>
        /// Gets all licenses for a user.
        /// </summary>
        DTOCollection<FastrLicense> GetUserLicenses(Guid userId);

        /// <summary>
        /// Gets all licenses.
        /// </summary>
        DTOCollection<FastrLicense> GetAllLicenses();

        /// <summary>
        /// Ensures a cloud account exists for an activated license. Returns the CloudAccountId.
        /// </summary>
        Guid EnsureCloudAccountForLicense(FastrLicense license, string machineId);
    }
}
