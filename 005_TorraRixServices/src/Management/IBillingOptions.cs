/*
 * Settings contract for billing: an API key, a base address, a WHKey, two redirect URLs and plan
 * ids. Most members are read-only, and plan ids come in monthly and yearly pairs per user type and
 * storage tier.
 */
using TorraRix.Common;

namespace TorraRix.Services.Management
{
    public interface IBillingOptions : IOptionBase
    {
        string ApiKey { get; }
        /// <summary>
        /// Address of the billing provider's API; null keeps the provider's own (api.stripe.com).
        /// </summary>
        string ApiBase => null;
        string WHKey { get; }
        string SuccessUrl { get; }
        string CancelUrl { get; }
        /// <summary>
        /// Monthly and yearly plan ids come in pairs for each of the three user types and each of
        /// the four storage tiers.
        /// </summary>
        string AdminUserMonthlyPlanId { get; }
        string AdminUserYearlyPlanId { get; }
        string CreativeUserMonthlyPlanId { get; }
        string CreativeUserYearlyPlanId { get; }
        string StandardUserMonthlyPlanId { get; }
        string StandardUserYearlyPlanId { get; }
        string PerformStorageMonthlyPlanId { get; }
        string PerformStorageYearlyPlanId { get; }
        string GlobalStorageMonthlyPlanId { get; }
        string GlobalStorageYearlyPlanId { get; }
        string ScaleStorageMonthlyPlanId { get; }
        string ScaleStorageYearlyPlanId { get; }
        string ArchiveStorageMonthlyPlanId { get; }
        string ArchiveStorageYearlyPlanId { get; }
        /// <summary>
        /// The free user plan has a single id with no monthly or yearly split.
        /// </summary>
        string FreeUserPlanId { get; }
        /// <summary>
        /// This and the next two ids have setters, unlike the read-only members above, so they can
        /// be assigned after the options object is built.
        /// </summary>
        string ConnectionPlanId { get; set; }
        string FreeConnectionPlanId { get; set; }
        string FastrServerPlanId { get; set; }

    }
}
