/*
 * Entity for a server endpoint owned by an account and a user: name, service URL, port kept as
 * text, username and password, plus active, shared and dedicated flags.
 */
using TorraRix.Data;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace TorraRix.Entities;

public class FastrServer : BaseEntity, IFastrServer
{
    [Required] public Guid AccountId { get; set; }
    [Required] public Guid UserId { get; set; }
    [MaxLength(255), Required] public string Name { get; set; }
    [MaxLength(255), Required] public string ServiceUrl { get; set; }
    [MaxLength(255), Required] public string Port { get; set; }
    [MaxLength(255), Required] public string Username { get; set; }
    [MaxLength(255), Required] public string Password { get; set; }
    /// <summary>
    /// DefaultValue(true) only annotates, so a new object has Active false until it is set.
    /// </summary>
    [Required, DefaultValue(true)] public bool Active { get; set; }
    [Required, DefaultValue(false)] public bool Shared { get; set; }
    [Required, DefaultValue(false)] public bool Dedicated { get; set; }
}
