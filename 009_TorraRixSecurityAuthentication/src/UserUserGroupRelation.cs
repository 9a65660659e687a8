/*
 * Pairs one user with its groups, as built by Okta import.
 */
using TorraRix.Entities;
using System.Collections.Generic;

namespace TorraRix.Security.Authentication;

public class UserUserGroupRelation
{
	public User User { get; set; }
	public List<UserGroup> UserGroups { get; set; }
}
