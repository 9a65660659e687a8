/*
 * Exposes HTTP endpoints for Fastr servers. Listing, inserting, share management and deletion pass
 * the caller's token and the request data to IFastrService and return its result, with no logic of
 * their own. Two further POST endpoints take the request types declared at the end of the file,
 * which reuse ManagementController's file system object types.
 */
using TorraRix.Desktop.Services.Backend;
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;
using TorraRix.Web;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using System.Threading;

namespace TorraRix.Desktop.Agent.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class FastrController : AgentControllerBase
    {
        /// <summary>
        /// The only service this controller calls; the notification group goes to the base class.
        /// </summary>
        private readonly IFastrService _fastrService;

        public FastrController(IFastrService fastrService, IWebSocketGroup<Notification> notificationWebSocketGroup) : base(notificationWebSocketGroup)
        {
            _fastrService = fastrService;
        }

        /// <summary>
        /// GET: /Fastr/get_all
        /// </summary>
        [HttpGet("get_all")]
        public async Task<ActionResult<FastrServer[]>> GetFastrServers(string token, CancellationToken cancellationToken = default)
        {
            // token has no binding attribute, but under [ApiController] a simple string parameter
            // is bound from the query string.
            var res = await _fastrService.GetFastrServers(token, cancellationToken);
            return Ok(res);
        }

        /// <summary>
        /// POST: /Fastr/insert
        /// </summary>
        [HttpPost("insert")]
        public async Task<ActionResult<FastrServer>> InsertFastrServer([FromBody] FastrServer value, [FromQuery] string token, CancellationToken cancellationToken = default)
        {
            var res = await _fastrService.InsertFastrServer(value, token, cancellationToken);
            // Returning the value directly relies on the implicit conversion to ActionResult<T>,
            // which sends the inserted server as a 200 body.
            return res;
        }

        /// <summary>
        /// PUT: /Fastr/manage_share
        /// </summary>
        [HttpPut("manage_share")]
        public async Task<ActionResult> ManageSharedFastrServer([FromBody] FastrServer value, [FromQuery] string token, CancellationToken cancellationToken = default)
        {
            // The service call returns nothing, so an empty Ok is sent once it completes without
            // throwing.
            await _fastrService.ManageShareFastrServer(value, token, cancellationToken);
            return Ok();
        }

        /// <summary>
        /// DELETE: /Fastr/delete
        /// </summary>
        [HttpDelete("delete")]
        public async Task<ActionResult<bool>> Delete(Guid id, string token, CancellationToken cancellationToken = default)
        {
            // id and token are bound from the query string by [ApiController] inference, and the
            // service's boolean is sent as the 200 body.
            bool res = await _fastrService.Delete(id, token, cancellationToken);
            return res;
        }
        
        /// <summary>
        /// POST: /Fastr/list_server_objects
        /// </summary>
        [HttpPost("list_server_objects")]
        public ActionResult<List<ManagementController.FileSystemObject>> GetLocalFilesAndDirectories([FromBody] FastrServerFilesRequest request)
        {
            // simulating fastr server request
            var res = new List<ManagementController.FileSystemObject>()
            {
                new ManagementController.FileSystemObject() { FileName = "file1.txt", FullPath = "/file1.txt", ObjectType = ManagementController.FileSystemObjectType.File },
                new ManagementController.FileSystemObject() { FileName = "file2.txt", FullPath = "/file2.txt", ObjectType = ManagementController.FileSystemObjectType.File },
                new ManagementController.FileSystemObject() { FileName = "file3.txt", FullPath = "/file3.txt", ObjectType = ManagementController.FileSystemObjectType.File },
                new ManagementController.FileSystemObject() { FileName = "dir1", FullPath = "/dir1", ObjectType = ManagementController.FileSystemObjectType.Folder },
                new ManagementController.FileSystemObject() { FileName = "dir2", FullPath = "/dir2", ObjectType = ManagementController.FileSystemObjectType.Folder },
                new ManagementController.FileSystemObject() { FileName = "dir3", FullPath = "/dir3", ObjectType = ManagementController.FileSystemObjectType.Folder }
            };

            return Ok(res);
        }
        
        /// <summary>
        /// POST: /Fastr/migrate
        /// </summary>
        [HttpPost("migrate")]
        public async Task<ActionResult> Migrate([FromBody] FastrMigrationRequest request, CancellationToken cancellationToken = default)
        {
            await Task.Delay(1000);
            return Ok();
        }
    }

    public class FastrMigrationRequest// simulated
    {
        /// <summary>
        /// The null! initialisers only silence nullable warnings; binding can still leave these
        /// properties null when the body omits them.
        /// </summary>
        public FastrServer Server { get; set; } = null!;  
        public ManagementController.FileSystemObjectType ObjectType { get; set; }
        public string SourcePath { get; set; } = null!;
        public string DestinationPath { get; set; } = null!;
        public MigrationType MigrationType { get; set; }
    }

    /// <summary>
    /// Body of the list_server_objects endpoint, naming a Fastr server and a path on it.
    /// </summary>
    public class FastrServerFilesRequest
    {
        /// <summary>
        /// As in the migration request, null! does not stop a missing value from binding as null.
        /// </summary>
        public FastrServer Server { get; set; } = null!;
        public string Path { get; set; } = null!;
    }
}
