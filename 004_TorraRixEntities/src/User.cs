using TorraRix.Data;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace TorraRix.Entities;

/// <summary>
/// String columns default to empty and are required, so they are never null in the database.
/// </summary>
public class User : BaseEntity, IUser
{
    [Required, DefaultValue(UserType.Standard)] public UserType UserType { get; set; }
    [MaxLength(255), Required, DefaultValue("")] public string Firstname { get; set; }
    [MaxLength(255), Required, DefaultValue("")] public string Lastname { get; set; }
    [MaxLength(255), Required, DefaultValue("")] public string Username { get; set; }
    [MaxLength(255), Required, DefaultValue("")] public string Email { get; set; }
    [Required, DefaultValue(UserStatus.Active)] public UserStatus Status { get; set; }
    [Required, DefaultValue(false)] public bool Owner { get; set; }
    [Required, DefaultValue(false)] public bool Migration { get; set; }
    [Required] public DateTime CreateDate { get; set; }
    /// <summary>
    /// Null until the user completes signup.
    /// </summary>
    public DateTime? SignupDate { get; set; }
    [Required, DefaultValue(false)] public bool MFA { get; set; }
}
