/*
 * Wraps an EF Core DbContext with save methods, where callers can ask to also commit an open
 * transaction, plus an AfterSave event and disposal.
 */
using TorraRix.Common.Proxy;
using TorraRix.Log;
using Microsoft.EntityFrameworkCore;

namespace TorraRix.Data
{
  public interface IContextProvider : IDisposable
  {
    [NotInterceptable]
    DbContext Context { [NotLoggable, NotInterceptable] get; }
    [NotInterceptable]
    void SaveChanges(bool commitOpenTransaction = false);
    [NotInterceptable]
    Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default, bool commitOpenTransaction = false);
    event EventHandler? AfterSave;
  }
}
