/*
 * Asynchronous billing contract for users: it creates subscription links, cancels subscriptions,
 * reads current subscriptions and subscribes users to invites, connections, storage tiers and
 * Fastr. It also raises storage invoices. It extends the read and write bases for UserBilling.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TorraRix.Entities;
using TorraRix.Servives;

namespace TorraRix.Services.Management
{
    public interface IUserBillingService : IServiceBaseRead<UserBilling>, IServiceBaseWrite<UserBilling>
    {
        /// <summary>
        /// Returns a string built from the user, a price id and the given base address.
        /// </summary>
        Task<string> CreateSubscriptionUrl(Guid userId, string priceId, string baseAddress);
        /// <summary>
        /// Both cancel calls report their outcome as a bool, for account owners and invited users
        /// respectively.
        /// </summary>
        Task<bool> UnSubscribeAccount(Guid userId);
        Task<bool> UnSubscribeInvitedUser(Guid userId);
        Task<UserSubscription> GetSubscription(Guid userId);

        Task<UserSubscription> GetAppSubscription(Guid userId);
        Task<List<UserSubscription>> GetActiveSubscriptions(Guid userId);
        /// <summary>
        /// IsFree and hasFreeStorage are passed as flags on the subscribe calls.
        /// </summary>
        Task InvitedUsersSubscribe(Guid userId, UserType userType, AccountSubscriptionType accountSubscriptionType, bool IsFree);
        Task FastrSubscribe(Guid userId, Guid fastrId);
        Task ConnectionSubscribe(Guid userId, Guid cloudAccountId, AccountSubscriptionType accountSubscriptionType, bool IsFree);
        Task StorageSubscribe(Guid userId, StorageTier storageTier, bool hasFreeStorage);
        /// <summary>
        /// The yearly storage variant adds an explicit quantity that the monthly StorageSubscribe
        /// lacks.
        /// </summary>
        Task StorageYearlySubscribe(Guid userId, int quantity, StorageTier storageTier, bool hasFreeStorage);
        /// <summary>
        /// Takes the account, a storage usage figure and the price id to bill against.
        /// </summary>
        Task StorageCreateInvoice(Guid userId, Guid accountId, int storageUsage, bool hasFreeStorage, string priceId);
    }
}
