/*
 * An immutable event record with a name and optional data and identity.
 */
using TorraRix.Security;

namespace TorraRix.Messaging;

public record EventSource(string Name, object Data = null, ISecurityProfile Identity = null) : IEventSource;
