/*
 * Logs an IMethodInvokeResult with an optional message defaulting to empty.
 */
using TorraRix.Common.Proxy;

namespace TorraRix.Log
{
  public interface IMethodLogger
  {
    void Log(IMethodInvokeResult val, string message = "");
  }
}
