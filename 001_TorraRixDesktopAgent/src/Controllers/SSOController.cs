/*
 * Exposes single sign-on operations under the /SSO route: building sign-in URLs, authenticating,
 * reading a user's user-group relations, and managing three provider configurations. Each of those
 * three (Okta, Entra ID and SAML) has the same setup, get, update and delete actions. Every action
 * forwards its bound inputs to the injected ISSOService and returns the result with status 200, or
 * an empty 200 for deletes. GetSsoUrl and Authenticate take no token, so only their posted request
 * reaches the service. All other actions pass a token first.
 */
using TorraRix.Data;
using TorraRix.Desktop.Services;
using TorraRix.Desktop.Services.Backend;
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;
using TorraRix.Security.Authentication;
using TorraRix.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace TorraRix.Desktop.Agent.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class SSOController : AgentControllerBase
    {
        private readonly ISSOService _sSOService;
        /// <summary>
        /// The notification group is handed to the base class only; nothing here uses it.
        /// </summary>
        public SSOController(ISSOService sSOService, IWebSocketGroup<Notification> notificationWebSocketGroup) : base(notificationWebSocketGroup)
        {
            this._sSOService = sSOService;
        }

        /// <summary>
        /// Only the posted body is forwarded. Unlike the import-user variant below, which takes the
        /// same request type, no token parameter exists on this action.
        /// </summary>
        [HttpPost("sso_url")]
        public async Task<ActionResult<SSOUrlResponse>> GetSsoUrl([FromBody] SSOUrlRequest request, CancellationToken cancellationToken = default)
        {
            var result = await _sSOService.GetSSOUrl(request, cancellationToken);
            return Ok(result);
        }    
        /// <summary>
        /// The token has no binding attribute, but [ApiController] infers query binding for simple
        /// types. The token is passed ahead of the request to match the service signature.
        /// </summary>
        [HttpPost("sso_url_import_user")]
        public async Task<ActionResult<SSOUrlResponse>> GetSsoUrlForImportUser([FromBody] SSOUrlRequest request, string token, CancellationToken cancellationToken = default)
        {
            var result = await _sSOService.GetSSOUrlForImportUser(token, request, cancellationToken);
            return Ok(result);
        }
        /// <summary>
        /// The response body is the string the service returns; this action needs nothing but the
        /// posted request.
        /// </summary>
        [HttpPost("authenticate")]
        public async Task<ActionResult<string>> Authenticate([FromBody] SSOAuthenticateRequest request, CancellationToken cancellationToken = default)
        {
            var result = await _sSOService.Authenticate(request, cancellationToken);
            return Ok(result);
        } 
        
        /// <summary>
        /// As a GET, token, authorizationCode and callbackUrl all come from the query string and
        /// are forwarded in that order.
        /// </summary>
        [HttpGet("get_user_usergroups")]
        public async Task<ActionResult<List<UserUserGroupRelation>>> GetUserUserGroups(string token, string authorizationCode, string callbackUrl, CancellationToken cancellationToken = default)
        {
            var result = await _sSOService.GetUserUserGroups(token, authorizationCode, callbackUrl, cancellationToken);
            return Ok(result);
        }
        /*========================OKTA================================*/
        [HttpPost("setup_okta")]
        public async Task<ActionResult<OktaSSO>> SetupOkta([FromBody] OktaSSO value, string token, CancellationToken cancellationToken = default)
        {
            // None of the provider actions take an id, so the token is the only key the service
            // receives for which configuration to create, read, change or delete.
            var result = await _sSOService.SetupOkta(token, value, cancellationToken);
            return Ok(result);
        }        
        [HttpGet("get_okta")]
        public async Task<ActionResult<OktaSSO>> GetOkta(string token, CancellationToken cancellationToken = default)
        {
            var result = await _sSOService.GetOkta(token, cancellationToken);
            return Ok(result);
        } 
        [HttpPut("update_okta")]
        public async Task<ActionResult<OktaSSO>> UpdateOkta([FromBody] OktaSSO value, string token, CancellationToken cancellationToken = default)
        {
            // A PUT carrying the full object in the body; the object the service returns is echoed
            // back.
            var result = await _sSOService.UpdateOkta(token, value, cancellationToken);
            return Ok(result);
        } 
        [HttpDelete("delete_okta")]
        public async Task<ActionResult> DeleteOkta(string token, CancellationToken cancellationToken = default)
        {
            // Responds with an empty 200 once the service call completes.
            await _sSOService.DeleteOkta(token, cancellationToken);
            return Ok();
        }
        /*=====================ENTRA_ID==================================*/
        [HttpPost("setup_entraId")]
        public async Task<ActionResult<EntraIDSSO>> SetupEntraID([FromBody] EntraIDSSO value, string token, CancellationToken cancellationToken = default)
        {
            // Follows the same pattern as setup_okta, with the Entra ID configuration type as the
            // body.
            var result = await _sSOService.SetupEntraID(token, value, cancellationToken);
            return Ok(result);
        }
        [HttpGet("get_entraId")]
        public async Task<ActionResult<EntraIDSSO>> GetEntraID(string token, CancellationToken cancellationToken = default)
        {
            var result = await _sSOService.GetEntraID(token, cancellationToken);
            return Ok(result);
        }
        [HttpPut("update_entraId")]
        public async Task<ActionResult<EntraIDSSO>> UpdateEntraID([FromBody] EntraIDSSO value, string token, CancellationToken cancellationToken = default)
        {
            var result = await _sSOService.UpdateEntraID(token, value, cancellationToken);
            return Ok(result);
        }
        [HttpDelete("delete_entraId")]
        public async Task<ActionResult> DeleteEntraID(string token, CancellationToken cancellationToken = default)
        {
            await _sSOService.DeleteEntraID(token, cancellationToken);
            return Ok();
        }
        /*=========================SAML==============================*/
        [HttpPost("setup_saml")]
        public async Task<ActionResult<SamlSSO>> SetupSaml([FromBody] SamlSSO value, string token, CancellationToken cancellationToken = default)
        {
            // SAML uses the same four actions; the body type is the only difference from the two
            // sections above.
            var result = await _sSOService.SetupSaml(token, value, cancellationToken);
            return Ok(result);
        }
        [HttpGet("get_saml")]
        public async Task<ActionResult<SamlSSO>> GetSaml(string token, CancellationToken cancellationToken = default)
        {
            var result = await _sSOService.GetSaml(token, cancellationToken);
            return Ok(result);
        }
        [HttpPut("update_saml")]
        public async Task<ActionResult<SamlSSO>> UpdateSaml([FromBody] SamlSSO value, string token, CancellationToken cancellationToken = default)
        {
            var result = await _sSOService.UpdateSaml(token, value, cancellationToken);
            return Ok(result);
        }
        [HttpDelete("delete_saml")]
        public async Task<ActionResult> DeleteSaml(string token, CancellationToken cancellationToken = default)
        {
            await _sSOService.DeleteSaml(token, cancellationToken);
            return Ok();
        } 
    }
}
