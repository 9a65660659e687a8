/*
 * Forwards billing requests to IBillingService together with the caller's token and returns the
 * service result in a 200 response. The token always comes from the query string: explicitly in
 * BillingSubscribe, and by ApiController inference for the plain string parameters of the other
 * actions.
 */
using TorraRix.Desktop.Agent.Services.Backend;
using TorraRix.Desktop.Services.Backend;
using TorraRix.Desktop.Services.Models;
using TorraRix.Web;
using Microsoft.AspNetCore.Mvc;

namespace TorraRix.Desktop.Agent.Controllers;

[Route("[controller]")]
[ApiController]
public class BillingController : AgentControllerBase
{
    private readonly IBillingService _billingService;

    public BillingController(IBillingService billingService,
        IWebSocketGroup<Notification> notificationWebSocketGroup) : base(notificationWebSocketGroup)
    {
        _billingService = billingService;
    }

    [HttpGet("billing_status")]
    public async Task<ActionResult<UserSubscription>> BillingStatus(string token, CancellationToken cancellationToken = default)
    {
        var res = await _billingService.BillingStatus(token, cancellationToken);

        return Ok(res);
    }

    /// <summary>
    /// The token is read from the query and the BillingSubscribtionRequest from the body; the
    /// string the service returns is passed back unchanged.
    /// </summary>
    [HttpPost("billing_subscribe")]
    public async Task<ActionResult<string>> BillingSubscribe(
        [FromQuery] string token,
        [FromBody] BillingSubscribtionRequest request,
        CancellationToken cancellationToken = default)
    {
        var res = await _billingService.BillingSubscribe(token, request, cancellationToken);

        return Ok(res);
    }

    [HttpPost("billing_unsubscribe")]
    public async Task<ActionResult<bool>> BillingUnSubscribe(string token, CancellationToken cancellationToken = default)
    {
        var res = await _billingService.BillingUnSubscribe(token, cancellationToken);

        return Ok(res);
    }

    [HttpGet("active_subscriptions")]
    public async Task<ActionResult<List<UserSubscription>>> ActiveSubscriptions(string token, CancellationToken cancellationToken = default)
    {
        var res = await _billingService.ActiveSubscriptions(token, cancellationToken);

        return Ok(res);
    }
}
