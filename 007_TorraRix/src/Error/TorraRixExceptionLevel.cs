/*
 * Exception severity levels, where Error and Warning alias GenericError and ValidationError.
 */
namespace TorraRix.Error
{
  public enum TorraRixExceptionLevel
  {
    GenericError = 1,
    ValidationError = 2,
    Fatal = 4,
    Error = GenericError,
    Warning = ValidationError,
    Medium = 8,
    System = 16,
  }
}
