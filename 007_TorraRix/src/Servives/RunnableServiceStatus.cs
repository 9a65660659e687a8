/*
 * Service lifecycle states. Running aliases Started; Idle, New and NotStarted alias Created, which
 * is the default value 0.
 */
namespace TorraRix.Servives
{
  public enum RunnableServiceStatus
  {
    Created = 0,
    Started = 1,
    Stopped = 2,
    Paused = 4,
    Disposed = 8,
    Running = Started,
    Idle = Created,
    New = Created,
    NotStarted = Created,
    Canceled = 16,
    Orphaned = 32,
    Unknown = 64
  }
}
