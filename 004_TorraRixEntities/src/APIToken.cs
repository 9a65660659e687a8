/*
 * Entity for an API token with title, token, optional encryption key and its flag, expiry date,
 * and a CreateDate stamped with UTC now when the object is built.
 */
using TorraRix.Data;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace TorraRix.Entities;

public class ApiToken : BaseEntity, IApiToken
{
    [MaxLength(255), Required] public string Title { get; set; }
    [MaxLength(100), Unicode(false), Required] public string Token { get; set; }
    [MaxLength(255), Unicode(false), DefaultValue("")] public string EncryptionKey { get; set; }
    [Required, DefaultValue(false)] public bool IsEncrypted { get; set; }
    /// <summary>
    /// The DefaultValue is metadata only, so a new object holds DateTime.MinValue here until the
    /// expiry is assigned.
    /// </summary>
    [Required, DefaultValue("2050-12-31")] public DateTime ExpirationDate { get; set; }
    [Required] public DateTime CreateDate { get; set; } = DateTime.UtcNow;
}
