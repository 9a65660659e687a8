namespace BrandInstaller.Services.Interfaces;

/// <summary>
/// Collects undo steps while a pipeline runs so a failure can reverse what was already done.
/// </summary>
public interface IRollbackJournal
{
    /// <summary>
    /// Records an action that can be undone if something fails later.
    /// </summary>
    /// <param name="description">Human-readable description for logging</param>
    /// <param name="rollbackAction">The async action to undo this step</param>
    void RecordAction(string description, Func<Task> rollbackAction);

    /// <summary>
    /// Executes all recorded rollback actions.
    /// </summary>
    Task<bool> RollbackAllAsync(CancellationToken ct = default);

    /// <summary>
    /// Number of recorded steps.
    /// </summary>
    int CompletedStepCount { get; }
}
