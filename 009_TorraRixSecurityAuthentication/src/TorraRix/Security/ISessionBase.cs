/*
 * Minimal session view: the signed-in username and the session's Guid.
 */
using System;
using TorraRix.Data;

namespace TorraRix.Security;

public interface ISessionBase
{
    string Username { get; }
    Guid SessionId { get; }
}
