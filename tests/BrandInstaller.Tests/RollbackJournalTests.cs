/*
 * Tests the rollback journal, which undoes recorded actions newest first, runs each action at most
 * once, and keeps going past a failing action.
 */
namespace BrandInstaller.Tests;

public class RollbackJournalTests
{
    [Fact]
    public async Task RollbackAll_runs_newest_first_once()
    {
        var journal = TestSupport.Journal(TestSupport.Config());
        var order = new List<string>();
        journal.RecordAction("first", () => { order.Add("first"); return Task.CompletedTask; });
        journal.RecordAction("second", () => { order.Add("second"); return Task.CompletedTask; });

        Assert.True(await journal.RollbackAllAsync());
        // A second rollback finds nothing left to run and still returns true, so each action runs
        // exactly once.
        Assert.True(await journal.RollbackAllAsync());

        Assert.Equal(new[] { "second", "first" }, order);
        Assert.Equal(0, journal.CompletedStepCount);
    }

    [Fact]
    public async Task RollbackAll_continues_after_a_failing_action_and_reports_it()
    {
        var journal = TestSupport.Journal(TestSupport.Config());
        var ran = false;
        journal.RecordAction("older", () => { ran = true; return Task.CompletedTask; });
        // The broken action is newest, so it runs first. Its exception must not stop the older
        // action, and the overall result becomes false.
        journal.RecordAction("broken", () => throw new IOException("locked"));

        Assert.False(await journal.RollbackAllAsync());
        Assert.True(ran);
    }
}
