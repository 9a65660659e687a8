/*
 * Implements IProductSubscription as a report row. It holds a user's subscription with package and
 * feature ids, dates, type, payment details, status, and package and feature names.
 */
using TorraRix.Common;
using TorraRix.Data;
using TorraRix.Entities;
using System;

namespace TorraRix.Services.Management
{
    public class SubscriptionReport : IProductSubscription
    {
        public Guid UserId { get; set; }
        /// <summary>
        /// Both ids are nullable, so a subscription may reference a package, a feature, both or
        /// neither.
        /// </summary>
        public Guid? ProductPackageId { get; set; }
        public Guid? ProductFeatureId { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public SubscriptionType SubscriptionType { get; set; }
        public PaymentMethod PaymentMethod { get; set; }
        public string PaymentReference { get; set; }
        public string FeatureReference { get; set; }
        public SubscriptionStatus Status { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime? ModifiedDate { get; set; }
        public Guid Id { get; set; }
        public string? PackageName { get; set; }
        public string? FeatureName { get; set; }
    }
}
