/*
 * Session reply with a JWT and an integer expiry, plus a user id and API token payload.
 */
namespace TorraRix.Services;
public class CreateSessionResponse
{
    public string Jwt { get; set; }
    public int ExpiresAt { get; set; }
}

public class SessionPayload
{
    public int UserId { get; set; }
    public string ApiToken { get; set; }
}
