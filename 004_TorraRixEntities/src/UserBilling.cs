/*
 * Entity linking a user to billing customer and product ids of up to 100 characters each, with
 * creation date, optional trial expiry and active flag; the User navigation is skipped in JSON.
 */
using TorraRix.Data;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace TorraRix.Entities;

public class UserBilling : BaseEntity, IUserBilling
{
    public Guid UserId { get; set; }

    [MaxLength(100), Required] public string CustomerId { get; set; }
    [MaxLength(100), Required] public string ProductId { get; set; }
    [Required] public DateTime CreateDate { get; set; }
    public DateTime? TrialExpirationDate { get; set; }
    [Required] public bool Active { get; set; }

    [JsonIgnore] public User User { get; set; }
}
