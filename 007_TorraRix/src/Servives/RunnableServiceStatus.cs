namespace TorraRix.Servives
{
  public enum RunnableServiceStatus
  {
    Created = 0,
    Started = 1,
    Stopped = 2,
    Paused = 4,
    Disposed = 8
  }
}
