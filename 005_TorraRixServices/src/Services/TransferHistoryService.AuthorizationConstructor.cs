/*
 * Constructs the TransferHistory service, requiring an authorization service, optionally creating
 * a logger, and registering a validator with the base class.
 */
using TorraRix.DataAccess.Command;
using TorraRix.Entities;
using TorraRix.Entities.Validators;
using TorraRix.Security;
using Microsoft.Extensions.Logging;

namespace TorraRix.Services.Services;

public class TransferHistoryService : ServiceBase<TransferHistory>, ITransferHistoryService
{
    private readonly IAuthorizationService _authorizationService;
    private readonly ILogger<TransferHistoryService>? _logger;

    public TransferHistoryService(IAuthorizationService authorizationService, ILoggerFactory? loggerFactory = null) : base(loggerFactory)
    {
        // A null authorization service fails here with ArgumentNullException instead of later in
        // use.
        _authorizationService = authorizationService ?? throw new ArgumentNullException(nameof(authorizationService));
        // Without a logger factory, _logger stays null.
        _logger = loggerFactory?.CreateLogger<TransferHistoryService>();
        AddValidator(new TransferHistoryValidator());
    }
}
