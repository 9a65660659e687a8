/*
 * Implements IAccount as a report row. It holds account details and billing flags, plus a user
 * count, last month's usage as a long and last month's cost as a decimal.
 */
using TorraRix.Common;
using TorraRix.Data;
using TorraRix.Entities;
using System;

namespace TorraRix.Services.Management
{
    public class AccountReport : IAccount
    {
        public int UsersCount { get; set; }
        public long LastMonthUsage { get; set;}
        public decimal LastMonthCost { get; set; }
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Active { get; set; }
        public DateTime CreateDate { get; set; }
        public bool Deleted { get; set; }
        public AccountSubscriptionType SubscriptionType { get; set; }
        public bool SkipBilling { get; set; }
        /// <summary>
        /// Not nullable, so an unset date reads as DateTime.MinValue.
        /// </summary>
        public DateTime SkipBillingDate { get; set; }
    }
}
