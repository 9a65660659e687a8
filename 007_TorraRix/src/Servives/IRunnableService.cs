/*
 * Service with async start, stop and pause, a status and async disposal.
 */
namespace TorraRix.Servives
{
  public interface IRunnableService : IAsyncDisposable
  {
    RunnableServiceStatus Status { get; }
    Task StartAsync();
    Task StopAsync();
    Task PauseAsync();
  }
}
