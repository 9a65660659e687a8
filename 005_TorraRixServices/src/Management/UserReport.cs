/*
 * Implements IUser as a report row. It holds a user's identity, account, type, status, MFA, owner
 * and migration flags, dates and last month's usage.
 */
using TorraRix.Entities;
using System;

namespace TorraRix.Services.Management
{
    public class UserReport : IUser 
    {
        public Guid Id { get ; set; }
        public string Username { get; set; }
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        public bool MFA { get; set; }
        public string AccountName { get; set; }
        public Guid AccountId { get ; set; }
        public UserType UserType { get; set; }
        public UserStatus Status { get; set; }
        public long LastMonthUsage { get ; set; }
        public string Email { get; set ; }
        public bool Deleted { get ; set ; }
        public DateTime CreateDate { get ; set ; }
        /// <summary>
        /// Nullable while CreateDate is not, so a user can exist without a signup date.
        /// </summary>
        public DateTime? SignupDate { get ; set; }
        public bool Owner { get ; set; }
        public bool Migration { get; set; }
    }


}
