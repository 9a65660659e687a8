/*
 * Entity for a user in an account, holding identity, status and flags, the sign-in provider with
 * the provider's user id, and a one-time token with its expiry; the Account and Transfers
 * navigations are skipped in JSON output.
 */
using TorraRix.Data;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace TorraRix.Entities;

public class User : BaseEntity, IUser
{
    [Required] public Guid AccountId { get; set; }
    [Required, DefaultValue(UserType.Standard)] public UserType UserType { get; set; }
    [MaxLength(255), Required, DefaultValue("")] public string Firstname { get; set; }
    [MaxLength(255), Required, DefaultValue("")] public string Lastname { get; set; }
    [MaxLength(255), Required, DefaultValue("")] public string Username { get; set; }
    [MaxLength(255), Required, DefaultValue("")] public string Email { get; set; }
    [Required, DefaultValue(UserStatus.Active)] public UserStatus Status { get; set; }
    [Required, DefaultValue(false)] public bool Owner { get; set; }
    [Required, DefaultValue(false)] public bool Migration { get; set; }
    /// <summary>
    /// There is no initializer, so CreateDate is DateTime.MinValue unless it is set, unlike
    /// entities here that stamp UTC now.
    /// </summary>
    [Required] public DateTime CreateDate { get; set; }
    public DateTime? SignupDate { get; set; }
    [Required, DefaultValue(false)] public bool MFA { get; set; }
    [Required, DefaultValue(false)] public bool Deleted { get; set; }
    /// <summary>
    /// AWSCognito is 0, the same value as AuthProvider.None.
    /// </summary>
    [Required, DefaultValue(AuthProvider.AWSCognito)] public AuthProvider AuthProvider { get; set; }
    /// <summary>
    /// The user's id at the identity provider.
    /// </summary>
    [MaxLength(255)] public string ProviderUserId { get; set; }
    /// <summary>
    /// One-time token for sign-up confirmation and password reset, valid until TokenExpirationTime.
    /// </summary>
    [MaxLength(255)] public string Token { get; set; }
    public DateTime? TokenExpirationTime { get; set; }

    [JsonIgnore] public Account Account { get; set; }
    /// <summary>
    /// There is no initializer, so Transfers is null on a newly built User until it is assigned or
    /// loaded.
    /// </summary>
    [JsonIgnore] public ICollection<TransferHistory> Transfers { get; set; }
}
