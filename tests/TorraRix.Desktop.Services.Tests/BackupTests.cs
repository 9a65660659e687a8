/*
 * Runs one cloud backup against a real local folder through Engine and checks its upload and
 * state-keeping rules. Files and a subfolder are written before StartAsync, and the test then
 * polls with Engine.Until until the cloud copy and the FileStateManager entry match.
 * BackupReportService is checked against the stored states. Deleting a local file must not remove
 * the cloud copy.
 */
using TorraRix.Desktop.Services.Core;

namespace TorraRix.Desktop.Services.Tests;

public class BackupTests
{
    [Fact]
    public async Task Backup_uploads_new_and_changed_files_and_never_deletes_in_the_cloud()
    {
        // Engine makes a temporary local folder and this test's own cloud folder, and removes both
        // when the using scope ends.
        using var engine = new Engine();
        // Written before the backup starts, so the first sync cycle has to find it rather than the
        // watcher.
        var existing = Path.Combine(engine.Local, "kept.txt");
        await File.WriteAllTextAsync(existing, "v1");
        var folder = Directory.CreateDirectory(Path.Combine(engine.Local, "sub")).FullName;
        await File.WriteAllTextAsync(Path.Combine(folder, "inner.txt"), "inner");
        // StartAsync launches the background work; the finally block disposes the backup even when
        // an assertion fails.
        var backup = engine.Backup();
        await backup.StartAsync();
        try
        {
            var cloud = Path.Combine(engine.Cloud, "kept.txt");
            // Until polls every 200 ms and throws a TimeoutException after 30 s, naming the
            // awaited condition.
            await Engine.Until(() => Engine.Read(cloud) == "v1", "the new file is uploaded");
            await Engine.Until(() => backup.FileStateManager.Get(existing)?.State == FileState.Normal, "kept.txt is Normal");
            // The folder's entry stays across sync cycles (2 s apart).
            await Engine.Until(() => backup.FileStateManager.Get(folder) != null, "sub is tracked");
            // 50 checks 100 ms apart cover 5 s, at least two 2-second sync cycles, and the entry
            // must be present at every check.
            for (var i = 0; i < 50; i++)
            {
                Assert.NotNull(backup.FileStateManager.Get(folder));
                await Task.Delay(100);
            }

            await File.WriteAllTextAsync(existing, "v2 changed");
            await Engine.Until(() => Engine.Read(cloud) == "v2 changed", "the changed file is uploaded");
            await Engine.Until(() => backup.FileStateManager.Get(existing)?.State == FileState.Normal, "kept.txt is Normal again");

            // The report counts only non-directory states, so its total and the summed sizes of
            // its state groups must match the stored file states.
            var report = new BackupReportService().GetFileStates(backup);
            var stored = backup.FileStateManager.GetAll(t => !t.IsDirectory);
            Assert.Equal(stored.Length, report.Total);
            Assert.Equal(stored.Sum(t => t.Size), report.StateCounts.Sum(c => c.TotalSize));
            Assert.Contains(report.Files, f => f.FileName == "kept.txt");
            // An Error state for a file that does not exist locally, added straight to the store
            // with invokeEvent: false; it is the one error the health check counts.
            backup.FileStateManager.Add(new FileStateModel { Path = Path.Combine(engine.Local, "failed.txt"), State = FileState.Error, Size = 1, LastModifiedDateUtc = DateTime.UtcNow, LastReadWriteDateUtc = DateTime.UtcNow }, invokeEvent: false);
            // Only the row whose CloudBackupId equals this backup's CloudInfo.Id counts as an
            // active upload, so the total is 1 and not 2.
            var transfers = new Dictionary<string, TorraRix.Entities.TransferHistory>
            {
                ["mine"] = new() { CloudBackupId = backup.CloudInfo.Id, Direction = TorraRix.Entities.TransferHistoryDirection.Upload },
                ["other"] = new() { CloudBackupId = "another backup", Direction = TorraRix.Entities.TransferHistoryDirection.Upload }
            };
            var health = new BackupReportService().GetSyncHealth(backup, transfers);
            Assert.Equal(1, health.FilesWithErrors);
            Assert.Equal(1, health.ActiveUploadCount);

            File.Delete(existing);
            // The watcher marks it Deleting, or a sync cycle drops the record of the vanished file first.
            await Engine.Until(() => backup.FileStateManager.Get(existing)?.State is null or FileState.Deleting, "the delete is seen");
            // Waits 3 s, longer than one 2-second sync interval, before checking the cloud copy
            // still holds the last upload.
            await Task.Delay(3000);
            Assert.Equal("v2 changed", Engine.Read(cloud));
        }
        finally
        {
            // Runs before the using scope disposes Engine, so the backup stops before its folders
            // are deleted.
            await backup.DisposeAsync();
        }
    }
}
