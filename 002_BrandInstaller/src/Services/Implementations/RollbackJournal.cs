using BrandInstaller.Configuration;
using BrandInstaller.Services.Interfaces;
using Microsoft.Extensions.Logging;

namespace BrandInstaller.Services.Implementations;

/// <summary>
/// Ordered list of undo actions for a running installation: each completed step
/// pushes its inverse operation, and a failure replays them newest-first so the
/// machine is left as before the attempt. Rollback of a single failing step
/// never propagates — partial cleanup is always better than aborting cleanup.
/// </summary>
public class RollbackJournal : IRollbackJournal
{
    private readonly BrandConfig _config;
    private readonly ILogger<RollbackJournal> _logger;
    /// <summary>
    /// Stack order gives newest-first replay in RollbackAllAsync.
    /// </summary>
    private readonly Stack<(string Description, Func<Task> Action)> _actions = new();

    public RollbackJournal(BrandConfig config, ILogger<RollbackJournal> logger)
    {
        _config = config;
        _logger = logger;
    }

    public int CompletedStepCount => _actions.Count;

    public void RecordAction(string description, Func<Task> rollbackAction)
    {
        _actions.Push((description, rollbackAction));
        _logger.LogDebug("Recorded rollback action: {Description} (total: {Count})",
            description, _actions.Count);
    }

    /// <summary>
    /// Returns true when every action succeeded, including when none were recorded. A failing
    /// action is logged and the rest still run; each action is popped before it runs, so a second
    /// call never repeats one.
    /// </summary>
    public async Task<bool> RollbackAllAsync(CancellationToken ct = default)
    {
        _logger.LogWarning("Starting rollback of {Count} action(s).", _actions.Count);
        var complete = true;

        while (_actions.Count > 0)
        {
            var (description, action) = _actions.Pop();
            try
            {
                _logger.LogInformation("Rolling back: {Description}", description);
                await action();
                _logger.LogInformation("Rollback succeeded: {Description}", description);
            }
            catch (Exception ex)
            {
                complete = false;
                _logger.LogError(ex, "Rollback failed for: {Description}", description);
            }
        }

        if (complete)
            _logger.LogWarning("Rollback complete.");
        else
            _logger.LogError("Rollback finished with failures; the installation is inconsistent.");

        return complete;
    }
}
