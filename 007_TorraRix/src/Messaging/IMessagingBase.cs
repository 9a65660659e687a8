namespace TorraRix.Messaging
{
  /// <summary>
  /// Common base of the messaging clients (mail and the like).
  /// </summary>
  public interface IMessagingBase
  {
  }
}
