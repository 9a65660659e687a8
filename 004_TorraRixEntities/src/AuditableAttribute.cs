using System;

namespace TorraRix.Entities; 

/// <summary>
/// Indicates that an entity should be audited, typically for tracking changes such as create, update, or delete operations.
/// </summary>
public class AuditableAttribute : Attribute {
}
