/*
 * Settable contract for an account's log-forwarding settings; the Account navigation is read-only
 * here, though AccountLogSetting also gives it a setter.
 */
using TorraRix.Data;

namespace TorraRix.Entities;

public interface IAccountLogSetting : IBaseEntity
{
    Guid AccountId { get; set; }
    string Token { get; set; }
    string ServerAddress { get; set; }
    string ServicePort { get; set; }
    bool Active { get; set; }
    LogProvider Provider { get; set; }

    Account Account { get; }
}
