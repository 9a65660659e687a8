/*
 * Runnable service that also reports progress of type TProgress.
 */
namespace TorraRix.Servives
{
  public interface IProgressibleRunnableService<TProgress> : IRunnableService, IAsyncDisposable
  {
    IProgress<TProgress> Progress { get; }
  }
}
