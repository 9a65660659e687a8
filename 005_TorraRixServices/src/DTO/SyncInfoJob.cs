/*
 * Bundles a SyncInfo with its last SyncCycle and its last error text.
 */
namespace TorraRix.Services.DTO;

using TorraRix.Data;
using TorraRix.Entities;

public class SyncInfoJob : IDTO
{
    SyncCycle _cycle;
    /// <summary>
    /// Starts as an empty string rather than null.
    /// </summary>
    string _error = "";
    SyncInfo _info;

    public SyncCycle LastCycle { get => _cycle; set => _cycle = value; }
    public string LastError { get => _error; set => _error = value; }
    public SyncInfo Info { get => _info; set => _info = value; }
}
