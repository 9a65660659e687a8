/*
 * Exposes read-only HTTP GET endpoints for cloud account reports. Each takes the account id from
 * the route and a token plus optional filters from the query string, and hands them straight to
 * the injected report service. No action inspects or changes the values: each awaits one service
 * call and wraps its result in a 200 response. Validation, any defaulting beyond the parameter
 * defaults, and error handling are left to the service or the framework.
 */
using MC = Microsoft.AspNetCore.Mvc;
using SC = System.ComponentModel;
using TorraRix.Desktop.Services;
using TorraRix.Desktop.Services.Models;
using TorraRix.Web;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorraRix.Desktop.Agent.Controllers
{
    /// <summary>
    /// The [controller] token expands to the class name without its Controller suffix, so routes
    /// look like CloudAccountReport/summary/{id} and CloudAccountReport/dashboard/{id}. Because of
    /// [ApiController], a route segment that does not bind to a Guid gets a 400 before the action
    /// runs.
    /// </summary>
    [MC.Route("[controller]")]
    [MC.ApiController]
    public class CloudAccountReportController : AgentControllerBase
    {
        private readonly ICloudAccountReportService _reportService;

        /// <summary>
        /// The notification group goes only to the base class; the report service is the only
        /// dependency the actions use.
        /// </summary>
        public CloudAccountReportController(
            IWebSocketGroup<TorraRix.Desktop.Services.Models.Notification> notificationWebSocketGroup,
            ICloudAccountReportService reportService)
            : base(notificationWebSocketGroup)
        {
            _reportService = reportService;
        }

        [MC.HttpGet("summary/{cloudAccountId}")]
        public async Task<MC.ActionResult<CloudAccountSummaryReport>> GetSummary(
            Guid cloudAccountId,
            [MC.FromQuery] string token,
            [MC.FromQuery] int days = 30,
            CancellationToken cancellationToken = default)
        {
            // A request without days, such as CloudAccountReport/summary/{id}?token=abc, reaches
            // the service with days = 30. Exceptions from the service are not caught here and
            // propagate out of the action.
            var result = await _reportService.GetSummaryAsync(token, cloudAccountId, days, cancellationToken);
            return Ok(result);
        }

        /// <summary>
        /// The four filter parameters default to 0, and paging defaults to page 1 with 50 items.
        /// Nothing here checks ranges, so page = 0 or a negative pageSize reaches the service
        /// unchanged.
        /// </summary>
        [MC.HttpGet("transfer_activity/{cloudAccountId}")]
        public async Task<MC.ActionResult<CloudAccountTransferActivityReport>> GetTransferActivity(
            Guid cloudAccountId,
            [MC.FromQuery] string token,
            [MC.FromQuery] int role = 0,
            [MC.FromQuery] int origin = 0,
            [MC.FromQuery] int status = 0,
            [MC.FromQuery] int direction = 0,
            [MC.FromQuery] int page = 1,
            [MC.FromQuery] int pageSize = 50,
            CancellationToken cancellationToken = default)
        {
            // Arguments follow the service signature's order: token, account, role, origin,
            // status, direction, then page and pageSize.
            var result = await _reportService.GetTransferActivityAsync(token, cloudAccountId, role, origin, status, direction, page, pageSize, cancellationToken);
            return Ok(result);
        }

        [MC.HttpGet("historical_trends/{cloudAccountId}")]
        public async Task<MC.ActionResult<CloudAccountHistoricalTrendsReport>> GetHistoricalTrends(
            Guid cloudAccountId,
            [MC.FromQuery] string token,
            [MC.FromQuery] int days = 30,
            CancellationToken cancellationToken = default)
        {
            var result = await _reportService.GetHistoricalTrendsAsync(token, cloudAccountId, days, cancellationToken);
            return Ok(result);
        }

        [MC.HttpGet("origin_breakdown/{cloudAccountId}")]
        public async Task<MC.ActionResult<CloudAccountOriginBreakdownReport>> GetOriginBreakdown(
            Guid cloudAccountId,
            [MC.FromQuery] string token,
            [MC.FromQuery] int days = 30,
            CancellationToken cancellationToken = default)
        {
            var result = await _reportService.GetOriginBreakdownAsync(token, cloudAccountId, days, cancellationToken);
            return Ok(result);
        }

        /// <summary>
        /// top defaults to 10 and, like days, is forwarded as given; the bucket and error summary
        /// endpoints below use the same pair of defaults.
        /// </summary>
        [MC.HttpGet("top_partners/{cloudAccountId}")]
        public async Task<MC.ActionResult<CloudAccountTopPartnersReport>> GetTopPartners(
            Guid cloudAccountId,
            [MC.FromQuery] string token,
            [MC.FromQuery] int days = 30,
            [MC.FromQuery] int top = 10,
            CancellationToken cancellationToken = default)
        {
            var result = await _reportService.GetTopPartnersAsync(token, cloudAccountId, days, top, cancellationToken);
            return Ok(result);
        }

        [MC.HttpGet("top_buckets/{cloudAccountId}")]
        public async Task<MC.ActionResult<CloudAccountTopBucketsReport>> GetTopBuckets(
            Guid cloudAccountId,
            [MC.FromQuery] string token,
            [MC.FromQuery] int days = 30,
            [MC.FromQuery] int top = 10,
            CancellationToken cancellationToken = default)
        {
            var result = await _reportService.GetTopBucketsAsync(token, cloudAccountId, days, top, cancellationToken);
            return Ok(result);
        }

        [MC.HttpGet("error_summary/{cloudAccountId}")]
        public async Task<MC.ActionResult<CloudAccountErrorSummaryReport>> GetErrorSummary(
            Guid cloudAccountId,
            [MC.FromQuery] string token,
            [MC.FromQuery] int days = 30,
            [MC.FromQuery] int top = 10,
            CancellationToken cancellationToken = default)
        {
            var result = await _reportService.GetErrorSummaryAsync(token, cloudAccountId, days, top, cancellationToken);
            return Ok(result);
        }

        /// <summary>
        /// The dashboard takes only the day window, with no top or paging parameters.
        /// </summary>
        [MC.HttpGet("dashboard/{cloudAccountId}")]
        public async Task<MC.ActionResult<CloudAccountDashboardReport>> GetDashboard(
            Guid cloudAccountId,
            [MC.FromQuery] string token,
            [MC.FromQuery] int days = 30,
            CancellationToken cancellationToken = default)
        {
            var result = await _reportService.GetDashboardAsync(token, cloudAccountId, days, cancellationToken);
            return Ok(result);
        }
    }
}
