/*
 * Log forwarding targets; only Splunk exists, valued 1, so 0 is unnamed.
 */
namespace TorraRix.Entities;

public enum LogProvider
{
    Splunk = 1
}
