/*
 * Exposes storage access-key and bucket operations over HTTP under the "Storage" route. Each
 * action hands its query token, body and cancellation token straight to the injected storage
 * service and wraps the result in a 200 response. No state is kept between requests beyond the
 * service reference. No exception is caught here, so a failing service call propagates out of the
 * action.
 */
using TorraRix.Data;
using TorraRix.Desktop.Services.Backend;
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;
using TorraRix.Services;
using TorraRix.Web;
using Microsoft.AspNetCore.Mvc;

namespace TorraRix.Desktop.Agent.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class StorageController : AgentControllerBase
    {
        private readonly IStorageService _storageService;

        public StorageController(IWebSocketGroup<Notification> notificationWebSocketGroup,IStorageService storageService) : base(notificationWebSocketGroup)
        {
            _storageService = storageService;
        }

        /// <summary>
        /// With only a token supplied, the service is called with page 1, page size 50, sort field
        /// "CreateDate" (the nameof value) and descending order.
        /// </summary>
        [HttpGet("get_storage_key")]
        public async Task<ActionResult<DTOCollection<StorageApiKey>>> Get([FromQuery] string token,[FromQuery] int page = 1, [FromQuery] int pagesize = 50, [FromQuery] string sortfield = nameof(StorageApiKey.CreateDate), [FromQuery] bool descending = true, CancellationToken cancellationToken = default)
        {
            var resAll = await _storageService.GetStorageAccessKeys(token,page, pagesize, sortfield, descending, cancellationToken);
            return Ok(resAll);
        }

        [HttpPost("create_storage_key")]
        public async Task<ActionResult<ShowStorageApiKey>> Create([FromBody] StorageCreateAccessRequest request, [FromQuery] string token, CancellationToken cancellationToken = default)
        {
            var res = await _storageService.CreateStorageAccessKey(token,request, cancellationToken);
            return Ok(res);
        }

        /// <summary>
        /// The key id and token both come from the query string, since this DELETE carries no body;
        /// an empty 200 is returned once the service call completes.
        /// </summary>
        [HttpDelete("delete_storage_key")]
        public async Task<ActionResult> Delete([FromQuery] Guid id, [FromQuery] string token, CancellationToken cancellationToken = default)
        {
            await _storageService.DeleteStorageAccessKey(token,id, cancellationToken);
            return Ok();
        }

        [HttpPost("create_bucket")]
        public async Task<ActionResult> CreateBucket([FromBody] StorageCreateBucketRequest request, [FromQuery] string token, CancellationToken cancellationToken = default)
        {
            await _storageService.CreateBucket(token,request, cancellationToken);
            return Ok();
        }

        /// <summary>
        /// Uses POST with the bucket identified by the JSON body, and returns the service's
        /// BucketStatus unchanged.
        /// </summary>
        [HttpPost("bucket_status")]
        public async Task<ActionResult<BucketStatus>> GetBucketStatus([FromBody] StorageGetBucketStatusRequest request, [FromQuery] string token, CancellationToken cancellationToken = default)
        {
            var res =await _storageService.GetBucketStatus(token,request, cancellationToken);
            return Ok(res);
        }

        [HttpPut("update_bucket")]
        public async Task<ActionResult> UpdateBucket([FromBody] StorageUpdateBucketRequest request, [FromQuery] string token, CancellationToken cancellationToken = default)
        {
            await _storageService.UpdateBucket(token,request, cancellationToken);
            return Ok();
        }

        /// <summary>
        /// The bucket is identified by cloud account id plus bucket name, both from the query; the
        /// service receives them after the token.
        /// </summary>
        [HttpDelete("delete_bucket")]
        public async Task<ActionResult> DeleteBucket([FromQuery] Guid cloudAccountId, [FromQuery] string bucketName, [FromQuery] string token, CancellationToken cancellationToken = default)
        {
            await _storageService.DeleteBucket(token,cloudAccountId,bucketName, cancellationToken);
            return Ok();
        }
       
    }
}
