namespace TorraRix.Security.Authentication;

// Response for Setting up TOTP like QR code (SecretCode and AuthToken)
public record TotpResponse(string SecretCode, string AuthToken);
