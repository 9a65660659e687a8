/*
 * Exposes the desktop agent's local HTTP API: endpoints that list, add, edit, open and remove
 * cloud backups, cloud drives and SMB/NFS clients, change the agent's run-state, act on single
 * files inside mounted cloud drives, and check for or apply application updates. Most object
 * endpoints first pass the caller's path through SanitizePath, which maps a drive-name form onto
 * the drive's local folder. They then call FindCloudDriveByPath to pick the owning drive service
 * and answer 404 when no drive contains the path. Most state changes are requests recorded on the
 * drive service (SetObjectState or FileStateManager records) that the drive acts on later, while
 * copy, move and rename go through the drive operation service. The list endpoints wait for the
 * agent to finish loading before they read its service collections.
 */
using System.Runtime.InteropServices;
using TorraRix.Cloud.Storage;
using TorraRix.Cloud.Transfer;
using TorraRix.Desktop.Agent.Services.Backend;
using TorraRix.Desktop.Services;
using TorraRix.Desktop.Services.Core;
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;
using TorraRix.Error;
using TorraRix.Servives;
using TorraRix.Web;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace TorraRix.Desktop.Agent.Controllers;

/// <summary>
/// The "[controller]" token becomes the class name without its Controller suffix, so every action
/// here is routed under "Management/". Every action hands its work to the agent app, its drive
/// services or the injected cloud, update and notification services. Apart from the readonly fields
/// and the shared echo window, the controller keeps no state between requests.
/// </summary>
[Route("[controller]")]
[ApiController]
public class ManagementController : AgentControllerBase
{
    // A delete for a path without a record that this agent itself removed within this window is
    // treated as the echo of that removal, so no new Deleting record is registered for it.
    private static readonly TimeSpan RecentLocalDeleteEchoWindow = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Holds every configured drive, backup and client service that the endpoints look up. The list
    /// endpoints call its WaitForLoadAsync before they read those services.
    /// </summary>
    private readonly IDesktopAgentApp _desktopAgentApp;
    private readonly IUserService _userService;
    private readonly ICloudService _cloudService;
    private readonly IAppSettings _appSettings;
    private readonly IAppUpdaterService _appUpdaterService;
    /// <summary>
    /// This is the same socket group that is passed to the base class. Notify broadcasts through
    /// it.
    /// </summary>
    private readonly IWebSocketGroup<Notification> _notificationWebSocketGroup;
    /// <summary>
    /// Only the copy, move and rename endpoints use this service.
    /// </summary>
    private readonly IDriveOperationService _driveOperationService;
    private readonly ILogger<ManagementController> _logger;

    public ManagementController(
        IDesktopAgentApp desktopAgentApp,
        IUserService userService,
        ICloudService cloudService,
        IAppSettings appSettings,
        IAppUpdaterService appUpdaterService,
        IWebSocketGroup<Notification> notificationWebSocketGroup,
        IDriveOperationService driveOperationService,
        ILogger<ManagementController>? logger = null) :  base(notificationWebSocketGroup)
    {
        _desktopAgentApp = desktopAgentApp;
        _userService = userService;
        _cloudService = cloudService;
        _appSettings = appSettings;
        _appUpdaterService = appUpdaterService;
        _notificationWebSocketGroup = notificationWebSocketGroup;
        _driveOperationService = driveOperationService;
        // The logger is optional, so this field can be null despite the null-forgiving operator.
        // Every use goes through "_logger?.", so a missing logger only silences log output.
        _logger = logger!;
    }

    #region Management APIs

    [HttpGet("agent_status")]
    public ActionResult<RunnableServiceStatus> Get()
    {
        // Reports the agent's current run-state straight away, without waiting for it to load.
        return Ok(_desktopAgentApp.Status);
    }

    /// <summary>
    /// Lightweight liveness probe. Returns 503 while the agent is exiting, otherwise 200 with the
    /// current run-state.
    /// </summary>
    [HttpGet("health")]
    public ActionResult Health()
    {
        if (_desktopAgentApp.IsExiting)
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new { status = "exiting" });
        }
        return Ok(new { status = "ok", runState = _desktopAgentApp.Status.ToString() });
    }

    [HttpGet("cloudbackup")]
    public async Task<ActionResult<CloudBackupModel[]>> GetCloudBackup(CancellationToken cancellationToken)
    {
        // Waits until the agent has finished loading, or until the request is cancelled, before
        // its backup services are read.
        await _desktopAgentApp.WaitForLoadAsync(cancellationToken);
        // OfType keeps only CloudInfo values that are CloudBackupModel instances, which drops
        // nulls and other model types.
        var result = _desktopAgentApp.CloudBackupServices.Select(t => t.CloudInfo)
            .OfType<CloudBackupModel>().ToArray();
        return Ok(result);
    }

    [HttpPost("cloudbackup")]
    public async Task<ActionResult<ICloudBackupModel>> PostCloudBackup([FromBody] CloudBackupModel model)
    {
        // A ConcurrentFiles of zero is treated as "no transfer options supplied". The whole
        // options object is then replaced, so any other field the caller did set is dropped. The
        // defaults are 5 MiB chunks (5 * 1024 * 1024 = 5,242,880 bytes), 5 retries, 5 concurrent
        // chunks and 5 concurrent files.
        if (model.TransferOptions.ConcurrentFiles == 0)
        {
            model.TransferOptions = new TransferOptions() { ChunkSize = 5 * 1024 * 1024, RetryCount = 5, ConcurrentChunks = 5, ConcurrentFiles = 5 };
        }
        // A CloudBackup keeps every object locally after uploading.
        model.KeepFileAfterUpload = true;
        // The model is changed before it is handed to the agent and echoed back, so the response
        // shows the defaults and the forced flag.
        await _desktopAgentApp.AddCloudBackup(model);
        return Ok(model);
    }

    [HttpPut("cloudbackup/{id}")]
    public async Task<ActionResult<ICloudBackupModel>> PutCloudBackup(string id,
        [FromBody] CloudBackupModel model)
    {
        // The response echoes the request body as sent. It is not the state read back from the
        // agent after the edit.
        await _desktopAgentApp.EditCloudBackup(id, model);
        return Ok(model);
    }

    [HttpPost("cloudbackup_open/{id}")]
    public async Task<ActionResult<CloudDriveModel>> OpenCloudBackup(string id)
    {
        // Answers an empty 200 once the agent has finished opening the backup. Any exception from
        // the agent propagates.
        await _desktopAgentApp.OpenCloudBackup(id);
        return Ok();
    }

    [HttpDelete("cloudbackup/{id}")]
    public async Task<ActionResult> DeleteCloudBackup(string id)
    {
        // The removal is awaited, so a failure surfaces as an error on this call instead of a 200.
        await _desktopAgentApp.RemoveCloudBackup(id);

        return Ok();
    }

    [HttpGet("clouddrive")]
    public async Task<ActionResult<CloudDriveModel[]>> GetCloudDrives(string? path = null, CancellationToken cancellationToken = default)
    {
        // Waits for the load before drives are read, so that either the filtered answer or the
        // unfiltered answer reflects the loaded drives.
        await _desktopAgentApp.WaitForLoadAsync(cancellationToken);
        if (path is null)
        {
            // No path given: return every configured drive.
            var all = _desktopAgentApp.CloudDriveServices.Select(t => t.CloudInfo)
                .OfType<CloudDriveModel>().ToArray();
            return Ok(all);
        }

        // Return only the drive containing the supplied path; a path outside every drive returns
        // an empty array.
        path = SanitizePath(path);
        var match = FindCloudDriveByPath(path);
        // Wraps the single match in a one-element array. OfType still drops a CloudInfo that is
        // not a CloudDriveModel, which leaves the array empty.
        return Ok(match is not null ? new[] { match.CloudInfo }.OfType<CloudDriveModel>().ToArray() : Array.Empty<CloudDriveModel>());
    }

    // Returns "1" when some configured drive contains the path and "0" otherwise.
    [HttpGet("exist_clouddrive")]
    public ActionResult<string> ExistCloudDrive(string path)
    {
        // Unlike GetCloudDrives, this does not wait for the agent to load. It checks whatever
        // drive services exist at the moment of the call.
        path = SanitizePath(path);
        var match = FindCloudDriveByPath(path);
        return Ok(match is not null ? "1" : "0");
    }

    [HttpPost("clouddrive")]
    public async Task<ActionResult<CloudDriveModel>> PostCloudDrive([FromBody] CloudDriveModel model)
    {
        // Each drive's cache folder is derived from the drive id, with a separate temporary folder
        // used when the local cache is encrypted.
        if (System.Environment.OSVersion.Platform == PlatformID.Unix)
        {
            var userProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var localOsxStorageCacheTempRootPath = Path.Combine(userProfilePath, $"Library/Containers/com.dalsavan.groundcontrol.driveextension.ext/Data/Library/Application Support/Cache/tmp/{model.Id}");
            var localStorageCachePermanentPath = Path.Combine(userProfilePath, $"Library/Containers/com.dalsavan.groundcontrol.driveextension.ext/Data/Library/Application Support/Cache/{model.Id}");

            // The permanent folder is always created. The temporary folder below is created only
            // when the local cache is encrypted.
            if (!Directory.Exists(localStorageCachePermanentPath))
            {
                Directory.CreateDirectory(localStorageCachePermanentPath);
            }

            model.PermanentLocalPath = localStorageCachePermanentPath;
            if (!Directory.Exists(localOsxStorageCacheTempRootPath) && model.LocalCacheEncrypted)
            {
                Directory.CreateDirectory(localOsxStorageCacheTempRootPath);
            }

            // Example for drive id "d1": when encrypted, LocalPath is ".../Cache/tmp/d1" while
            // PermanentLocalPath is ".../Cache/d1". When not encrypted, both point at
            // ".../Cache/d1".
            model.LocalPath = model.LocalCacheEncrypted ? localOsxStorageCacheTempRootPath : localStorageCachePermanentPath;
        }
        else if (System.Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            // When the incoming PermanentLocalPath is exactly the literal "$$$", it is replaced by
            // "cache/<id>" under the process's current directory, and that folder is created if
            // missing. Any other value is kept as the caller sent it.
            if (model.PermanentLocalPath == "$$$")
            {
                var localStorageCachePath = Path.Combine(Path.Combine(Environment.CurrentDirectory, "cache"), model.Id);
                if (!Directory.Exists(localStorageCachePath))
                {
                    Directory.CreateDirectory(localStorageCachePath);
                }
                model.PermanentLocalPath = localStorageCachePath;
            }
            // The temporary folder is "cache/tmp/<id>" under the current directory. Like on Unix,
            // it is created only for an encrypted cache.
            var localWindowsStorageCacheTempRootPath = Path.Combine(Path.Combine(Path.Combine(Environment.CurrentDirectory, "cache"), "tmp"), model.Id);
            if (!Directory.Exists(localWindowsStorageCacheTempRootPath) && model.LocalCacheEncrypted)
            {
                Directory.CreateDirectory(localWindowsStorageCacheTempRootPath);
            }

            // Example on Windows with id "d1" and an encrypted cache: LocalPath becomes
            // "<cwd>\cache\tmp\d1". On platforms matching neither branch, both paths stay as sent.
            model.LocalPath = model.LocalCacheEncrypted ? localWindowsStorageCacheTempRootPath : model.PermanentLocalPath;
        }

        // Like a CloudBackup, a CloudDrive keeps every object locally after upload.
        model.KeepFileAfterUpload = true;

        // Default the transfer options when the caller omits them.
        if (model.TransferOptions.ConcurrentFiles == 0)
        {
            // Same defaults as PostCloudBackup, and the same rule applies: when ConcurrentFiles is
            // zero, the whole options object is replaced.
            model.TransferOptions = new TransferOptions() { ChunkSize = 5 * 1024 * 1024, RetryCount = 5, ConcurrentChunks = 5, ConcurrentFiles = 5 };
        }

        // The drive is registered only after its folders exist and its paths have been rewritten,
        // and the rewritten model is echoed back.
        await _desktopAgentApp.AddCloudDrive(model);
        return Ok(model);
    }

    [HttpPut("clouddrive/{id}")]
    public async Task<ActionResult<CloudDriveModel>> PutCloudDrive(string id, [FromBody] CloudDriveModel model)
    {
        // Forwards the id and body unchanged. The response is the request body, not re-read state.
        await _desktopAgentApp.EditCloudDrive(id, model);
        return Ok(model);
    }

	[HttpPut("clouddrive_change_cache/{id}")]
	public async Task<ActionResult<CloudDriveModel>> ChangeCloudDriveCache(string id, [FromBody] CloudDriveModel model)
	{
		// Forwards to the agent's cache change for this drive id and echoes the body.
		await _desktopAgentApp.ChangeCloudDriveCache(id, model);
		return Ok(model);
	}

    [HttpPost("clouddrive_open/{id}")]
    public async Task<ActionResult<CloudDriveModel>> OpenCloudDrive(string id)
    {
        await _desktopAgentApp.OpenCloudDrive(id);
        return Ok();
    }

    [HttpDelete("clouddrive/{id}")]
    public async Task<ActionResult> DeleteCloudDrive(string id)
    {
        await _desktopAgentApp.RemoveCloudDrive(id);

        return Ok();
    }

	[HttpPost("sync_shareddrive")]
    public async Task<ActionResult> SyncSharedDrive()
    {
        // Asks the agent to synchronise shared drives. It answers 200 once that call completes.
        await _desktopAgentApp.SyncSharedCloudDrive();
        return Ok();
    }

    [HttpGet("smbclient")]
    public async Task<ActionResult<SMBClientModel[]>> GetSMBClients(CancellationToken cancellationToken)
    {
        await _desktopAgentApp.WaitForLoadAsync(cancellationToken);
        // OfType drops null models before the array is built.
        var result = _desktopAgentApp.SMBClientServices.Select(t => t.SMBClientModel)
            .OfType<SMBClientModel>().ToArray();
        return Ok(result);
    }
    [HttpPost("smbclient")]
    public async Task<ActionResult<SMBClientModel>> PostSMBClient([FromBody] SMBClientModel model)
    {
        // The model is echoed back after the agent has added the client.
        await _desktopAgentApp.AddSMBClient(model);
        return Ok(model);
    }

    [HttpPut("smbclient/{id}")]
    public async Task<ActionResult<SMBClientModel>> PutSMBClient(string id,
        [FromBody] SMBClientModel model)
    {
        // Forwards the id and body. The response echoes the request body.
        await _desktopAgentApp.EditSMBClient(id, model);
        return Ok(model);
    }

    [HttpDelete("smbclient/{id}")]
    public async Task<ActionResult> DeleteSMBClient(string id)
    {
        // Removal is awaited before the 200 is sent.
        await _desktopAgentApp.RemoveSMBClient(id);
        return Ok();
    }


    [HttpPut("nfsclient/{id}")]
    public async Task<ActionResult<NFSClientModel>> PutNFSClient(string id,
        [FromBody] NFSClientModel model)
    {
        // Forwards the id and body. The response echoes the request body.
        await _desktopAgentApp.EditNFSClient(id, model);
        return Ok(model);
    }

    [HttpDelete("nfsclient/{id}")]
    public async Task<ActionResult> DeleteNFSClient(string id)
    {
        // Removal is awaited before the 200 is sent.
        await _desktopAgentApp.RemoveNFSClient(id);
        return Ok();
    }

    [HttpGet("nfsclient")]
    public async Task<ActionResult<NFSClientModel[]>> GetNFSClients(CancellationToken cancellationToken)
    {
        // Waits for the agent to load before its NFS client services are read.
        await _desktopAgentApp.WaitForLoadAsync(cancellationToken);
        var result = _desktopAgentApp.NFSClientServices.Select(t => t.NFSClientModel)
            .OfType<NFSClientModel>().ToArray();
        return Ok(result);
    }
    [HttpPost("nfsclient")]
    public async Task<ActionResult<NFSClientModel>> PostNFSClient([FromBody] NFSClientModel model)
    {
        // The model is echoed back after the agent has added the client.
        await _desktopAgentApp.AddNFSClient(model);
        return Ok(model);
    }

    [HttpGet("clouddrive/sync/{id}")]
    public ActionResult SyncObjectsAsync(string id, string path = "/")
    {
        // The drive is matched by id, ignoring case. An unknown id gives 404.
        var drive = _desktopAgentApp.CloudDriveServices.FirstOrDefault(t => t.CloudInfo.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        if (drive != null)
        {
            var storageId = drive.CloudInfo.StorageId;

            if (!string.IsNullOrEmpty(drive.CloudInfo.Prefix))
            {
                // When the drive has a Prefix, the caller's path is ignored. The sync is scoped to
                // the prefix with exactly one trailing slash (e.g. "team/media//" becomes
                // "team/media/"), and the storage id switches to PrefixId.
                path = $"{drive.CloudInfo.Prefix.TrimEnd('/')}/";
                storageId = drive.CloudInfo.PrefixId;
            }
            // Whatever RequestSynchronizeObjects returns is reported to the caller as its string
            // form.
            var result = drive.RequestSynchronizeObjects(path, storageId);
            return Ok(new { result = result.ToString() });
        }
        return NotFound();
    }

    #endregion

    #region Desktop Agent APIs
    [HttpPost("command/{cmd}")]
    public async Task<ActionResult> SendCommand(DesktopAgentCommand cmd, [FromQuery] string? token = null)
    {
        // Every command answers 200 unless the awaited agent call throws. Commands without an
        // agent call are accepted and do nothing.
        switch (cmd)
        {
            case DesktopAgentCommand.Start:
                // Start resolves the user from the query token and starts the agent as that user.
                var user = await _userService.GetUser(token);
                await _desktopAgentApp.StartAsync(user);
                break;
            case DesktopAgentCommand.Resume:
                // Resume reuses the agent's current User, so it relies on a user having been set
                // by an earlier Start.
                await _desktopAgentApp.StartAsync(_desktopAgentApp.User!);
                break;
            case DesktopAgentCommand.Pause:
                await _desktopAgentApp.PauseAsync();
                break;
            case DesktopAgentCommand.Stop:
                // Stop disposes the agent app, while Exit runs the agent's own exit path.
                await _desktopAgentApp.DisposeAsync();
                break;
            case DesktopAgentCommand.Exit:
                await _desktopAgentApp.ExitAsync();
                break;
            case DesktopAgentCommand.ExitForced:
                // ExitForced only sends an Exiting notification through the agent. It does not
                // call ExitAsync.
                await _desktopAgentApp.SendExitNotification(OperationType.Exiting);
                break;
            case DesktopAgentCommand.None:
                break;
            case DesktopAgentCommand.SignOut:
                break;
            case DesktopAgentCommand.SignIn:
                break;
            case DesktopAgentCommand.AttachStorage:
                break;
            case DesktopAgentCommand.DettachStorage:
                break;
            default:
                break;
        }
        return Ok();
    }

    [HttpPost("make_directory")]
    public async Task<ActionResult> MakeDirectory([FromBody] MakeDirectoryRequest request)
    {
        // Combining and normalising the path before the prefix check catches "..", rooted names
        // and an empty name. Example: with Path "/u/Drive" and DirectoryName "../x", the result
        // "/u/x" does not start with "/u/Drive/", so the request is rejected. An empty name yields
        // "/u/Drive" without a trailing separator and is rejected too.
        var directoryPath = Path.GetFullPath(Path.Combine(request.Path, request.DirectoryName));
        var drivePath = Path.GetFullPath(request.Path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!directoryPath.StartsWith(drivePath, StringComparison.OrdinalIgnoreCase))
        {
            throw new TorraRixValidationException("Access denied: directory name contains invalid path characters", "SECURITY");
        }

        // The drive is looked up from the new directory's path. A directory outside every drive is
        // still created locally, and the method then returns 200 without any cloud call.
        var drive = _desktopAgentApp.FindDriveByLocalPath(directoryPath);

        // Create the local directory first. If the cloud folder creation fails the local
        // directory is removed again, so a retry is possible.
        if (!Directory.Exists(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }

        if (drive is null)
        {
            return Ok();
        }

        try
        {
            // Cloud folder creation is cancelled when the HTTP request is aborted. The
            // cancellation exception then goes through the same rollback.
            await drive.CreateCloudFolderAsync(directoryPath, HttpContext.RequestAborted);
        }
        catch (Exception)
        {
            // Roll back the empty local directory so a retry is possible. Only when it is still empty.
            try
            {
                // The folder is deleted only when it is empty and only non-recursively, so content
                // added by anything else in the meantime is never removed.
                if (Directory.Exists(directoryPath) && !Directory.EnumerateFileSystemEntries(directoryPath).Any())
                {
                    Directory.Delete(directoryPath, recursive: false);
                }
            }
            catch
            {
                // Best-effort rollback; surface the original failure below.
            }
            // A bare throw keeps the original exception and stack.
            throw;
        }

        return Ok();
    }

	[HttpGet("list_drives")]
    public ActionResult<string[]> GetLocalDrives()
	{
		// Returns the OS's logical drive roots with no filtering.
		return Ok(Environment.GetLogicalDrives());
	}

    [HttpGet("list_available_drives")]
    public async Task<ActionResult<string[]>> GetAvailableLocalDrives(CancellationToken cancellationToken)
    {
        await _desktopAgentApp.WaitForLoadAsync(cancellationToken);

        // Collects letters already claimed by LocalDrive-type cloud drives, using the first
        // character of DriveName. Drives with a null or empty name are skipped.
        var systemUsedLetters = _desktopAgentApp.CloudDriveServices
            .Where(t => t.CloudInfo.DriveType == CloudDriveType.LocalDrive && t.CloudInfo.DriveName?.Length > 0)
            .Select(t => t.CloudInfo.DriveName![0]);

        // Candidates are C through Z, so A and B are never offered. Except removes the claimed
        // letters and the first character of each existing logical drive (e.g. "C:\" gives 'C'),
        // comparing characters exactly. Example: with logical drives C:\ and D:\ and a LocalDrive
        // named "E", the result begins "F", "G".
        var result = "CDEFGHIJKLMNOPQRSTUVWXYZ".ToCharArray()
            .Except(systemUsedLetters)
            .Except(Environment.GetLogicalDrives().Select(t => t.FirstOrDefault()))
            .Select(t => t.ToString())
            .ToArray();
        return Ok(result);
    }

    [HttpGet("list_directories")]
    public ActionResult<string[]> GetLocalDirectories([FromQuery] string path)
    {
        // A blank path or "/" falls back to the user profile folder.
        if (string.IsNullOrWhiteSpace(path) || path == "/")
        {
            path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }
        var result = Directory.EnumerateDirectories(path).ToList();
        // Entries of /Volumes are added only when the profile itself is listed and that folder
        // exists.
        if (path == Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) && Directory.Exists("/Volumes"))
        {
            var volumes = Directory.EnumerateDirectories("/Volumes");
            result.AddRange(volumes);
        }
        // The array converts implicitly to the ActionResult, giving a 200.
        return result.ToArray();
    }

	[HttpGet("list_files_directories")]
	public ActionResult<List<FileSystemObject>> GetLocalFilesAndDirectories([FromQuery] string path)
	{
		// Only null, empty or "/" fall back to the user profile here. A whitespace-only path is
		// passed on as given.
		if (string.IsNullOrEmpty(path)|| path == "/")
		{
			path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		}

        // A path that is not an existing directory yields an empty list rather than an error.
        return GetFilesAndFolders(path);
	}

    // State of one object, by full path.
    [HttpGet("object_status")]
    public ActionResult<int> GetObjectStatus([FromQuery] string path)
    {
        path = SanitizePath(path);
        var drive = FindCloudDriveByPath(path);
        if (drive is not null)
        {
            // The state comes from the drive's own records for the sanitised path.
            var state = drive.GetObjectState(path);
            return Ok(state);
        }
        return NotFound();
    }

    // Object-state rows merged across every drive: a row for each deletion recorded past the
    // bookmark plus the current state of every object, ordered by sequence.
    [HttpGet("object_states")]
    public ActionResult GetObjectStates([FromQuery] long sinceSeq = 0)
    {
        // Each drive contributes one Removed row per deletion recorded after sinceSeq, carrying
        // that deletion's own sequence number.
        var rows = _desktopAgentApp.CloudDriveServices
            .SelectMany(drive => drive.FileStateManager.GetDeletionsSince(sinceSeq)
                .Select(t => new { Path = t.Item1, State = (int)FileState.Removed, Sequence = t.Item2 }))
            .ToList();

        // The sequence is read once before the current states are collected, so every
        // current-state row carries this same value.
        var currentSeq = FileStateManager.CurrentStateSeq;
        var stateRecords = _desktopAgentApp.CloudDriveServices
            .SelectMany(drive => drive.GetAllObjectStates()
                .Select(t => new { Path = t.Item1, State = (int)t.Item2, Sequence = currentSeq }));

        // OrderBy is a stable sort, so rows with equal sequences keep their concatenation order,
        // with deletions ahead of current states. Example: with sinceSeq 10, deletions at 11 and
        // 14, and a current sequence of 15, the result is the two Removed rows and then every
        // current state at 15.
        return Ok(rows.Concat(stateRecords).OrderBy(row => row.Sequence).ToList());
    }

    [HttpPost("object_remove_from_cache")]
    public ActionResult RemoveObjectFromCache([FromQuery] string path)
    {
        path = SanitizePath(path);
        var drive = FindCloudDriveByPath(path);
        if (drive is not null)
        {
            // Only an Archived object whose local file exists has that file deleted. Any other
            // state is left untouched, and the caller still gets 200.
            if (drive.GetObjectInfo(path).State == FileState.Archived && System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);
            }
            return Ok();
        }

        return NotFound();
    }

	[HttpPost("object_remove_offline")]
	public async Task<ActionResult> RemoveObjectOfflineMode([FromQuery] string path)
	{
        path = SanitizePath(path);
        var drive = FindCloudDriveByPath(path);
        if (drive is not null)
        {
            // The record decides whether this is treated as a directory. The check does not use
            // the file system.
            var fileState = drive.GetObjectInfo(path);
            if (fileState.IsDirectory)
            {
                // The directory itself is marked Archived whatever its current state is, before
                // its contents are examined.
                drive.SetObjectState(path, FileState.Archived);
                var internalObjects = drive.GetAllNestedObjectsInfo(path);
                foreach (var internalObject in internalObjects)
                {
                    // Only nested objects in the Local state are evicted. Nested objects in any
                    // other state keep their state and their files.
                    if (internalObject.State == FileState.Local)
                    {
                        if (System.IO.File.Exists(internalObject.Path))
                        {
                            System.IO.File.Delete(internalObject.Path);
                        }

                        if (drive.CloudInfo.LocalCacheEncrypted)
                        {
                            // For an encrypted cache, the drive's encrypted copy of the object is
                            // removed as well as the plain local file.
                            await drive.DeletecEncryptedObjectFromCache(internalObject.Path);
                        }

                        drive.SetObjectState(internalObject.Path, FileState.Archived);
                    }
                }
            }
            else
            {
                // A single file is evicted only when it is Local. Otherwise nothing changes and
                // 200 is still returned.
                if (fileState.State == FileState.Local)
                {
                    if (System.IO.File.Exists(path))
                    {
                        System.IO.File.Delete(path);
                    }

                    if (drive.CloudInfo.LocalCacheEncrypted)
                    {
                        await drive.DeletecEncryptedObjectFromCache(path);
                    }

                    drive.SetObjectState(path, FileState.Archived);
                }
            }
            return Ok();
        }

	    return NotFound();
	}

	[HttpGet("object_download")]
    public ActionResult DownloadObject([FromQuery] string path)
    {
        path = SanitizePath(path);
        var drive = FindCloudDriveByPath(path);
        if (drive is not null)
        {
            var fileState = drive.GetObjectInfo(path);
            // An object already queued for either kind of download is left as it is, so it is not
            // requested again.
            if (fileState.State == FileState.ReadDownloadRequested || fileState.State == FileState.DownloadRequested)
            {
                return Ok();
            }
            // A directory, or a path whose last segment ends in one of the listed bundle or
            // project extensions, has its whole content marked DownloadRequested. Example:
            // "/d/Edit.prproj/" is trimmed to "/d/Edit.prproj" and matches here.
            if (fileState.IsDirectory || path.TrimEnd('/').EndsWith(".postlabteam") || fileState.IsDirectory || path.TrimEnd('/').EndsWith(".fcpbundle") || fileState.IsDirectory || path.TrimEnd('/').EndsWith(".aep") || fileState.IsDirectory || path.TrimEnd('/').EndsWith(".aepx") || fileState.IsDirectory || path.TrimEnd('/').EndsWith(".prproj"))
            {
                drive.SetDirectoryObjectsState(path, FileState.DownloadRequested);
            }
            else if (path.Contains(".postlabteam") || path.Contains(".fcpbundle") || path.Contains(".aep") || path.Contains(".aepx") || path.Contains(".prproj"))
            {
                drive.SetObjectState(path, FileState.DownloadRequested);
            }
            else
            {
                // Any other file, e.g. "/d/a.mov", gets ReadDownloadRequested instead.
                drive.SetObjectState(path, FileState.ReadDownloadRequested);
            }
            return Ok();
        }

        return NotFound();
    }

	[HttpGet("object_make_offline")]
	public ActionResult MakeObjectOffline([FromQuery] string path)
	{
        path = SanitizePath(path);
        var drive = FindCloudDriveByPath(path);
        if (drive is not null)
        {
            var fileState = drive.GetObjectInfo(path);
            // Only a pending DownloadRequested short-circuits here. A ReadDownloadRequested object
            // is requested again below.
            if (fileState.State == FileState.DownloadRequested)
            {
                return Ok();
            }
            if (fileState.IsDirectory || path.TrimEnd('/').EndsWith(".postlabteam") || fileState.IsDirectory || path.TrimEnd('/').EndsWith(".fcpbundle") || fileState.IsDirectory || path.TrimEnd('/').EndsWith(".aep") || fileState.IsDirectory || path.TrimEnd('/').EndsWith(".aepx") || fileState.IsDirectory || path.TrimEnd('/').EndsWith(".prproj"))
            {
                // A directory-like object is marked Local itself, and all of its contents are
                // queued for download.
                drive.SetObjectState(path, FileState.Local);
                drive.SetDirectoryObjectsState(path, FileState.DownloadRequested);
            }
            else
            {
                // A plain file is queued with DownloadRequested whatever its current state is,
                // apart from the pending case above.
                drive.SetObjectState(path, FileState.DownloadRequested);
            }

            return Ok();
        }

        return NotFound();
    }

    [HttpPost("object_delete")]
    public ActionResult DeleteObject([FromQuery] string path)
    {
        path = SanitizePath(path);
        var drive = FindCloudDriveByPath(path);
        if (drive is null)
        {
            return NotFound();
        }

        // A null record means the drive keeps no state for this path.
        var record = drive.GetObjectInfoModel(path);
        // A path with no record: when its parent is known, remove the local copy and register the
        // deletion against the parent so the cloud object is deleted too.
        if (record is null)
        {
            // The permission check is done before anything is touched. 403 is returned when the
            // drive is read-only or does not allow deletes.
            if (drive.CloudInfo.PermissionType == ResourcePermissionType.Read || !drive.CloudInfo.AllowDelete)
            {
                return StatusCode(StatusCodes.Status403Forbidden); // the agent has no authentication scheme for Forbid()
            }

            // The parent is taken from the path with its trailing separators trimmed. Example:
            // "/d/docs/a.txt/" gives "/d/docs". A path with no parent yields no parent record.
            var parentPath = Path.GetDirectoryName(path?.TrimEnd(Path.DirectorySeparatorChar, '/'))!;
            var parentRecord = string.IsNullOrEmpty(parentPath) ? null : drive.FileStateManager.Get(parentPath);
            // The deletion can only be registered against a parent that has a cloud Id. Otherwise
            // nothing is removed and 200 is returned.
            if (parentRecord is not null && !string.IsNullOrEmpty(parentRecord.Id))
            {
                // This is captured before the local removal, because Directory.Exists is false
                // afterwards, and it decides the IsDirectory flag of the new record.
                var wasDirectory = Directory.Exists(path);
                // Stop the uploads for this path and its children before removing the local copy.
                drive.CancelInFlightUpload(path);
                // A file is deleted directly. A directory is deleted recursively with all of its
                // contents.
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }
                else if (wasDirectory)
                {
                    Directory.Delete(path, recursive: true);
                }
                if (drive.CloudInfo.LocalCacheEncrypted)
                {
                    // The stash folder sits at the same relative place under PermanentLocalPath
                    // and is named after the object without its extension. Example: with LocalPath
                    // "/t/d1", the path "/t/d1/docs/a.txt" gives the relative path "docs/a.txt",
                    // so the stash is "<PermanentLocalPath>/docs/a".
                    var localPath = Path.GetRelativePath(drive.CloudInfo.LocalPath, path);
                    var parentDirectoryPath = Path.Combine(drive.CloudInfo.PermanentLocalPath, Path.GetDirectoryName(localPath)!);
                    var mountName = Path.GetFileNameWithoutExtension(localPath);
                    var stashPath = Path.Combine(parentDirectoryPath, mountName);
                    if (Directory.Exists(stashPath))
                    {
                        Directory.Delete(stashPath, recursive: true);
                    }
                }
                // A delete for a path this agent removed itself only moments ago is the echo of that
                // removal, so no Deleting record is registered for it.
                if (drive.FileStateManager.WasRecentlyLocallyDeleted(path, RecentLocalDeleteEchoWindow))
                {
                    // The local copy has already been removed at this point. Only the registration
                    // of a new record is skipped.
                    _logger?.LogInformation("Delete for '{Path}' has no record and this agent deleted the same path within the last {Window}; the cloud object is already gone, so no Deleting record is registered.",
                        path, RecentLocalDeleteEchoWindow);
                    return Ok();
                }
                // Registers a DeleteRequested record linked to the parent's cloud Id, with size
                // zero and both timestamps set to the current UTC time. The drive then carries out
                // the cloud deletion from this record.
                drive.FileStateManager.Add(new FileStateModel
                {
                    Path = path,
                    State = FileState.DeleteRequested,
                    IsDirectory = wasDirectory,
                    Size = 0,
                    ParentId = parentRecord.Id,
                    ObjectName = Path.GetFileName(path?.TrimEnd(Path.DirectorySeparatorChar, '/')),
                    LastModifiedDateUtc = DateTime.UtcNow.ToUniversalTime(),
                    LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime()
                }, true);
                return Ok();
            }
            // A record-less path whose parent has no record or no Id is answered with 200 and left
            // alone.
            return Ok();
        }

        var state = record.State;
        // A delete that is already in progress or finished is answered with 200 before the
        // permission check. Repeated calls are therefore harmless even on a read-only drive.
        if (state == FileState.Deleting || state == FileState.Deleted)
        {
            return Ok();
        }

        if (drive.CloudInfo.PermissionType == ResourcePermissionType.Read || !drive.CloudInfo.AllowDelete)
        {
            return StatusCode(StatusCodes.Status403Forbidden);
        }

        // Stop any background upload for this path and its children before removing the local copy.
        drive.CancelInFlightUpload(path);
        // A file is removed directly. A folder is removed only when the record says it is a
        // directory and it exists on disk.
        if (System.IO.File.Exists(path))
        {
            System.IO.File.Delete(path);
        }
        else if (record.IsDirectory && Directory.Exists(path))
        {
            // A recursive delete, so leftover content does not hold the folder back; a failure here
            // is logged and the cloud delete still goes ahead.
            try
            {
                Directory.Delete(path, recursive: true);
            }
            catch (Exception deleteError)
            {
                // This warning uses a logger resolved from the request's services instead of the
                // injected field.
                HttpContext.RequestServices.GetService<ILoggerFactory>()
                    ?.CreateLogger("ManagementController")
                    ?.LogWarning(deleteError, "Could not remove cache directory for deleted folder '{Path}'; proceeding with cloud delete.",
                        path);
            }
        }
        // The same stash derivation as in the record-less branch is used here, so the encrypted
        // cache's folder for this object is removed as well.
        if (drive.CloudInfo.LocalCacheEncrypted)
        {
            var localPath = Path.GetRelativePath(drive.CloudInfo.LocalPath, path);
            var parentDirectoryPath = Path.Combine(drive.CloudInfo.PermanentLocalPath, Path.GetDirectoryName(localPath)!);
            var mountName = Path.GetFileNameWithoutExtension(localPath);
            var stashPath = Path.Combine(parentDirectoryPath, mountName);
            if (Directory.Exists(stashPath))
            {
                Directory.Delete(stashPath, recursive: true);
            }
        }

        // The state change comes last, after the uploads have been cancelled and the local copies
        // removed.
        drive.SetObjectState(path, FileState.DeleteRequested);
        return Ok();
    }

	[HttpPost("object_copy")]
	public async Task<ActionResult<string>> CopyObject([FromQuery] string source, [FromQuery] string dest, CancellationToken cancellationToken = default)
	{
        // Both ends are sanitised, so either one may be given in drive-name form.
        source = SanitizePath(source);
        dest = SanitizePath(dest);
        var sourceDrive = FindCloudDriveByPath(source);
        var destDrive = FindCloudDriveByPath(dest);
        if (sourceDrive is null || destDrive is null)
        {
            return NotFound();
        }

        // The drive services are compared as instances. Past this check, source and destination
        // share one drive, so testing destDrive for read-only is the same as testing the source.
        if (sourceDrive != destDrive)
        {
            throw new TorraRixValidationException("Cross-drive copy/move is not supported.", "CROSS_DRIVE_NOT_SUPPORTED");
        }

        if (destDrive.CloudInfo.PermissionType == ResourcePermissionType.Read)
        {
            return StatusCode(StatusCodes.Status403Forbidden);
        }

        // The operation service does the copy and its string result is returned in the 200.
        var result = await _driveOperationService.CopyObjectAsync(source, dest, cancellationToken);
        return Ok(result);
    }

    [HttpPost("object_move")]
    public async Task<ActionResult<string>> MoveObject([FromQuery] string source, [FromQuery] string dest, CancellationToken cancellationToken = default)
    {
        source = SanitizePath(source);
        dest = SanitizePath(dest);
        var sourceDrive = FindCloudDriveByPath(source);
        var destDrive = FindCloudDriveByPath(dest);
        if (sourceDrive is null || destDrive is null)
        {
            return NotFound();
        }

        // As with copy, only moves within one drive are allowed, so the source drive's permission
        // stands for both ends.
        if (sourceDrive != destDrive)
        {
            throw new TorraRixValidationException("Cross-drive copy/move is not supported.", "CROSS_DRIVE_NOT_SUPPORTED");
        }

        if (sourceDrive.CloudInfo.PermissionType == ResourcePermissionType.Read)
        {
            return StatusCode(StatusCodes.Status403Forbidden);
        }

        // The operation service does the move and its string result is returned in the 200.
        var result = await _driveOperationService.MoveObjectAsync(source, dest, cancellationToken);
        return Ok(result);
    }

    [HttpPost("object_rename")]
    public async Task<ActionResult<string>> RenameObject([FromQuery] string source, [FromQuery] string newName, CancellationToken cancellationToken = default)
    {
        source = SanitizePath(source);
        var sourceDrive = FindCloudDriveByPath(source);
        if (sourceDrive is null)
        {
            return NotFound();
        }

        // A read-only drive refuses renames with 403.
        if (sourceDrive.CloudInfo.PermissionType == ResourcePermissionType.Read)
        {
            return StatusCode(StatusCodes.Status403Forbidden);
        }

        // The new name is passed to the operation service as the caller gave it.
        var result = await _driveOperationService.RenameObjectAsync(source, newName, cancellationToken);
        return Ok(result);
    }

	[HttpPost("read_object")]
    public async Task<ActionResult> ReadObject([FromQuery] string path)
    {
        path = SanitizePath(path);
        var drive = FindCloudDriveByPath(path);
        if (drive is not null)
        {
            var state = drive.GetObjectState(path);
            // A Local object is read in the background. Anything else is queued for download
            // unless a download is already pending.
            if (state == FileState.Local)
            {
                // The read is fire-and-forget, so the 200 is sent before it finishes. Its
                // exceptions are caught and written to standard error with a local timestamp
                // rather than reaching the caller.
                _ = Task.Run(async () => {
                    try { await drive.ReadObject(path); }
                    catch (Exception ex) { Console.Error.WriteLine($"[{DateTime.Now}] Error reading object: {ex}"); }
                });
            }
            else if (state != FileState.DownloadRequested && state != FileState.ReadDownloadRequested)
            {
                drive.SetObjectState(path, FileState.DownloadRequested);
            }

            return Ok();
        }

        return NotFound();
    }

    [HttpGet("get_object_stream")]
    public async Task<IActionResult> GetObjectStream([FromQuery] string path, [FromQuery] long start, [FromQuery] long end, CancellationToken cancellationToken = default)
    {
        path = SanitizePath(path);
        var drive = FindCloudDriveByPath(path);
        if (drive is not null)
        {
            // The object key comes from the drive's mapping of the local path. The id comes from
            // the drive's record for the path.
            var key = drive.CloudInfo.PathToKey(path);
            var id = drive.GetObjectInfo(path).Id;
            // The start and end values are passed straight to the cloud service, together with the
            // request's cancellation token.
            var stream = await _cloudService.GetObjectStreamAsync(drive.CloudInfo.Account, drive.CloudInfo.StorageName, key, start, end, id, cancellationToken);
            // The stream is returned as raw bytes with a generic binary content type.
            return new FileStreamResult(stream, "application/octet-stream");
        }

        return NotFound();
    }

    [HttpPost("generate_presigned_urls")]
    public async Task<ActionResult<GeneratePresignedURLsResponse>> GeneratePresignedUrls([FromBody] GeneratePresignedURLsRequest request, CancellationToken cancellationToken = default)
    {
        // The drive is matched by its Name, ignoring case. This endpoint does not use the drive
        // id.
        var drive = _desktopAgentApp.CloudDriveServices.FirstOrDefault(t => t.CloudInfo.Name.Equals(request.DriveName, StringComparison.OrdinalIgnoreCase));
        if (drive is null)
        {
            return NotFound();
        }

        // The relative path is resolved against the drive's LocalPath, and the result must stay
        // inside it, though the root itself is allowed. Example: with LocalPath "/c/d1" and
        // RelativePath "../d2/x", the result "/c/d2/x" is rejected.
        var filePath = Path.GetFullPath(Path.Combine(drive.CloudInfo.LocalPath, request.RelativePath));
        var driveRoot = Path.GetFullPath(drive.CloudInfo.LocalPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!filePath.StartsWith(driveRoot, StringComparison.OrdinalIgnoreCase) && !filePath.Equals(driveRoot.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
        {
            throw new TorraRixValidationException("Access denied: path is outside the drive boundary", "SECURITY");
        }
        var key = drive.CloudInfo.PathToKey(filePath);

        var fileState = drive.GetObjectInfo(filePath);
        // The drive's Account is cast to the entity type that the URL requests need. A different
        // runtime type throws InvalidCastException.
        var cloudAccount = (Entities.CloudAccount)drive.CloudInfo.Account;

        // The download URL is for the resolved file's key and id, lasts 24 hours, and is not
        // forced to download.
        var generateDownloadUrlRequest = new GenerateDownloadURLRequest
        {
            CloudAccount = cloudAccount,
            StorageName = drive.CloudInfo.StorageName,
            Key = key,
            Id = fileState.Id,
            ExpireHours = 24,
            ForceToDownload = false
        };
        var downloadUrl = await _cloudService.GenerateDownloadURL(generateDownloadUrlRequest, cancellationToken);

        // The upload URL uses the caller's UploadKey as given, with an empty id, and also lasts 24
        // hours.
        var generateUploadUrlRequest = new GenerateUploadURLRequest
        {
            CloudAccount = cloudAccount,
            StorageName = drive.CloudInfo.StorageName,
            Key = request.UploadKey,
            Id = string.Empty,
            ExpireHours = 24
        };
        // Both URLs are generated one after the other and returned together.
        var uploadUrl = await _cloudService.GenerateUploadURL(generateUploadUrlRequest, cancellationToken);

        var response = new GeneratePresignedURLsResponse
        {
            DownloadUrl = downloadUrl,
            UploadUrl = uploadUrl
        };

        return Ok(response);
    }

    [HttpGet("get_directory_rename_status")]
    public async Task<ActionResult<bool>> GetDirectoryStatus([FromQuery] string path, CancellationToken cancellationToken = default)
    {
        path = SanitizePath(path);
        var drive = FindCloudDriveByPath(path);
        if (drive is not null)
        {
            var key = drive.CloudInfo.PathToKey(path);
            // A trailing slash is forced on the key, so the listing treats it as a folder prefix.
            // Example: "a/b" becomes "a/b/", and "a/b/" stays unchanged.
            key = key.TrimEnd('/') + "/";
            try
            {
                var fileState = drive.GetObjectInfo(path);
                var request = new ListObjectsRequestModel()
                {
                    BucketName = drive.CloudInfo.StorageName,
                    Count = 1,
                    Path = key,
                    Id = fileState.Id ?? ""
                };

                var objects = await _cloudService.ListObjects(drive.CloudInfo.Account, request, cancellationToken);
                // Asks for at most one object. Any object under the prefix gives false, and an
                // empty listing gives true.
                if (objects.Data.Count > 0)
                {
                    return false;
                }

                return true;
            }
            catch (Exception)
            {
                // Any failure, including a failed record lookup or listing, is reported as true
                // rather than as an error.
                return true;
            }
        }
        return NotFound();
    }

    [HttpGet("object_info")]
    public ActionResult<ObjectInfoModel> GetObjectInfo([FromQuery] string path)
    {
        path = SanitizePath(path);
        var drive = FindCloudDriveByPath(path);
        if (drive is not null)
        {
            var result = drive.GetObjectInfo(path);
            // Found only chooses which debug line is logged. The result is returned in both cases.
            if (result.Found)
            {
                _logger?.LogDebug(
                    "object_info '{Path}' on drive {Drive}: state {State}, size {Size}, mtime {ModifiedDate:O}, isDirectory {IsDirectory}.",
                    path,
                    drive.CloudInfo.Name,
                    result.State,
                    result.Size,
                    result.LastModifiedDate,
                    result.IsDirectory);
            }
            else
            {
                _logger?.LogDebug(
                    "object_info '{Path}' on drive {Drive}: no record; the state, size and mtime in the answer are stand-ins.",
                    path,
                    drive.CloudInfo.Name);
            }
            return Ok(result);
        }

        return NotFound();
    }

    [HttpGet("objects_info")]
    public ActionResult<ObjectInfoModel[]> GetObjectsInfo([FromQuery] string path)
    {
        path = SanitizePath(path);
        var drive = FindCloudDriveByPath(path);
        if (drive is not null)
        {
            // Returns the drive's list of object info for the sanitised path.
            var result = drive.GetObjectsInfo(path);
            return Ok(result);
        }

        return NotFound();
    }

	[HttpGet("drive_info/{id}")]
    public ActionResult<DriveInfoModel> GetDriveInfo(string id)
	{
		// The drive is matched by id, ignoring case. An unknown id gives 404.
		var drive = _desktopAgentApp.CloudDriveServices.FirstOrDefault(t => t.CloudInfo.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        if (drive is not null)
        {
            // Copies the drive's database generation and sync bookkeeping into the response
            // without changing anything.
            var result = new DriveInfoModel
            {
                Generation = drive.DatabaseGeneration,
                AdoptedExistingRecords = drive.AdoptedExistingRecords,
                InitialSyncCompleted = drive.InitialSyncCompleted,
                InitialSyncCompletedUtc = drive.InitialSyncCompletedUtc,
                LastSyncCompletedUtc = drive.LastSyncCompletedUtc
            };
            return Ok(result);
        }

        return NotFound();
    }

    #endregion

    #region Application APIs

    [HttpGet("check_update")]
    public async Task<ActionResult<CheckUpdateResponse>> CheckUpdate()
    {
        // The update check result is combined with the running version from the app settings.
        var result = await _appUpdaterService.CheckForUpdates();
        var response = new CheckUpdateResponse
        {
            IsUpdateRequired = result.UpdateAvailable,
            CurrentVersion = _appSettings.AppVersion,
            NewVersion = result.UpdateVersion
        };
        return Ok(response);
    }

    [HttpPost("update")]
    public ActionResult Update()
    {
        // The updater receives the agent's exit-notification sender and a check for whether the
        // agent is exiting. The call is not awaited, so the 200 follows as soon as Update returns.
        _appUpdaterService.Update(_desktopAgentApp.SendExitNotification,
            () => _desktopAgentApp.IsExiting);
        return Ok();
    }

    [HttpPost("notify")]
    public async Task<ActionResult> Notify([FromBody] AppNotification appNotification)
    {
        // The caller's notification is rebuilt with the PostAppNotify operation and the
        // UpdateState type. Only endpoint, method, origin and data are copied, and the result is
        // sent to the notification socket group.
        await _notificationWebSocketGroup.SendAsync(new Notification()
        {
            Type = NotificationType.UpdateState,
            Data = new AppNotification()
            {
                Operation = OperationType.PostAppNotify,
                EndpointAddress = appNotification.EndpointAddress,
                HttpMethod = appNotification.HttpMethod,
                Origion = appNotification.Origion,
                Data = appNotification.Data
            }
        });

        return Ok();
    }
    #endregion

    #region File System Objects
    /// <summary>
    /// One entry of the list_files_directories answer.
    /// </summary>
    public class FileSystemObject
    {
        public string? FileName { get; set; }
        public string? FullPath { get; set; }
        public FileSystemObjectType ObjectType { get; set; }
    }

    /// <summary>
    /// The values are explicit and start at 1, so the default value 0 is not a named member.
    /// </summary>
    public enum FileSystemObjectType
    {
        File = 1,
        Folder = 2
    }
    #endregion

    #region Private Methods
    // Finds the cloud drive whose LocalPath contains the given path, comparing with the
    // platform-native separator (Path.DirectorySeparatorChar).
    private ICloudDriveService? FindCloudDriveByPath(string path)
    {
        // A separator is appended to both sides so that only whole folders match. Example:
        // "C:\Drive" matches "C:\Drive\a.txt" but not "C:\DriveB\a.txt". Both slash kinds are
        // trimmed before the separator is added.
        path = $"{path.TrimEnd('/', '\\')}{Path.DirectorySeparatorChar}";
        // The first drive in collection order whose folder contains the path wins.
        return _desktopAgentApp.CloudDriveServices
            .FirstOrDefault(t => path.StartsWith($"{t.CloudInfo.LocalPath.TrimEnd('/', '\\')}{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase));
    }

    // Maps a path that starts with a drive's name ("X:\...") onto that drive's LocalPath and rejects
    // a result that falls outside the drive. Other paths are returned unchanged.
    private string SanitizePath(string path)
    {
        // The text before the first colon is compared with each drive's DriveName, ignoring case.
        // Example: "X:\docs\a.txt" gives "X". A path without a colon is compared whole.
        var drivePath = path.Split(":")[0];
        var drive = _desktopAgentApp.CloudDriveServices.FirstOrDefault(t => string.Equals(t.CloudInfo.DriveName, drivePath, StringComparison.OrdinalIgnoreCase));
        if (drive is not null)
        {
            // The first three characters ("X:\") are dropped and the rest is joined to LocalPath
            // and normalised. Example: "X:\docs\a.txt" becomes "<LocalPath>\docs\a.txt".
            path = Path.GetFullPath(Path.Combine(drive.CloudInfo.LocalPath, path[3..]));
            var driveRoot = Path.GetFullPath(drive.CloudInfo.LocalPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The drive root itself is accepted, as is anything beneath it. A path that ".."
            // segments lead outside it is rejected.
            if (!path.StartsWith(driveRoot, StringComparison.OrdinalIgnoreCase) && !path.Equals(driveRoot.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            {
                throw new TorraRixValidationException("Access denied: path is outside the drive boundary", "SECURITY");
            }
        }
        // A path that matches no drive name is returned untouched, and callers then look it up as
        // a plain local path.
        return path;
    }

    private static List<FileSystemObject> GetFilesAndFolders(string path)
    {
        var result = new List<FileSystemObject>();
        // Files are listed first, then folders, one level deep only. A missing directory yields an
        // empty list.
        if (Directory.Exists(path))
        {
            var filePaths = Directory.GetFiles(path);
            var directoryPaths = Directory.GetDirectories(path);
            foreach (var filePath in filePaths)
            {
                result.Add(new FileSystemObject
                {
                    FileName = Path.GetFileName(filePath),
                    FullPath = filePath,
                    ObjectType = FileSystemObjectType.File
                });
            }
            foreach (var directoryPath in directoryPaths)
            {
                result.Add(new FileSystemObject
                {
                    FileName = Path.GetFileName(directoryPath),
                    FullPath = directoryPath,
                    ObjectType = FileSystemObjectType.Folder
                });
            }
        }

        return result;
    }
    #endregion
}
