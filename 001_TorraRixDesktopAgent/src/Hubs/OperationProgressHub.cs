using Microsoft.AspNetCore.SignalR;

namespace TorraRix.Desktop.Agent.Hubs;

/// <summary>
/// SignalR hub for receiving operation progress updates.
/// </summary>
public class OperationProgressHub : Hub
{
}
