/*
 * Serves transfer listing, starting and cancelling under the "Transfer" route by forwarding each
 * request to the desktop transfer service and returning 200 with its result.
 */
using TorraRix.Data;
using TorraRix.Desktop.Services;
using TorraRix.Desktop.Services.Backend;
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;
using TorraRix.Web;
using Microsoft.AspNetCore.Mvc;

namespace TorraRix.Desktop.Agent.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class TransferController : AgentControllerBase
    {
        private readonly IDesktopTransferService _transferService;

        public TransferController(IWebSocketGroup<Notification> notificationWebSocketGroup, IDesktopTransferService transferService) : base(notificationWebSocketGroup)
        {
            _transferService = transferService;
        }

        /// <summary>
        /// The type filter travels as a plain int, defaulting to the numeric value of
        /// TransferType.All, and is passed to the service unconverted; results sort by
        /// "RequestDate" descending unless overridden.
        /// </summary>
        [HttpGet("get_all")]
        public async Task<ActionResult<DTOCollection<Entities.Transfer>>> Get([FromQuery] string token, [FromQuery] int page = 1, [FromQuery] int pagesize = 50, [FromQuery] string sortfield = nameof(Entities.Transfer.RequestDate), [FromQuery] bool descending = true, [FromQuery] int type = (int)TransferType.All, CancellationToken cancellationToken = default)
        {
            var resAll = await _transferService.GetTransfers(token, page, pagesize, sortfield, descending, type, cancellationToken);
            return Ok(resAll);
        }

        [HttpPost("transfer")]
        public async Task<ActionResult> Transfer([FromBody] TransferRequest request, [FromQuery] string token, CancellationToken cancellationToken = default)
        {
            // Unlike most calls in these controllers, the service here takes the request before
            // the token, so argument order matters if this call is edited.
            await _transferService.Transfer(request,token,cancellationToken);
            return Ok();
        }


        [HttpPost("cancel_transfer")]
        public async Task<ActionResult> CancelTransfer([FromBody] EntityReuest<Guid> value, [FromQuery] string token, CancellationToken cancellationToken = default)
        {
            await _transferService.CancelTransfer( value, token,cancellationToken);
            return Ok();
        }
    }
}
