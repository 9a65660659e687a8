/*
 * Carries seven dashboard counts: users in total, active and pending, accounts in total and
 * active, and replications active and in total.
 */
namespace TorraRix.Services.DTO;

using TorraRix.Data;
    using TorraRix.Entities;

public class DashboardReport : IDTO
{
    public int TotalUsers { get; set; }
    public int ActiveUsers { get; set; }
    public int PendingUsers { get; set; }
    public int TotalAccounts { get; set; }
    public int ActiveAccounts { get; set; }
    public int ActiveReplications { get; set; }
    public int TotalReplications { get; set; }
}
