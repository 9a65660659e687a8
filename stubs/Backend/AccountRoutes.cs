// Stand-in for the TorraRix backend's sign-in, sign-up, user and billing routes, as called by 006's
// AuthenticationService, UserService and BillingService. Passwords are PBKDF2 hashes, MFA is TOTP
// (Otp.NET), mails go to the store's outbox. Billing takes no payment: every account is unpaid unless
// /test/activate_subscription (Program.cs) made a subscription active.
using System.Text;
using System.Text.Json;
using OtpNet;
using TorraRix.Desktop.Services.Backend;
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;
using UserWithDetailsDTO = TorraRix.Desktop.Services.Models.UserWithDetailsDTO;

namespace TorraRix.Backend.Stub;

/// <summary>
/// Map registers every route on the app, and each handler closes over the one Store, so all routes
/// read and change the same users, sessions, confirmations, MFA secrets and subscriptions. The
/// sign-in and sign-up routes call UseRequestToken first, while the user and billing routes find
/// the caller with db.Me(context), and failures leave as HttpError with a status code. When MFA is
/// on, login returns a session instead of a token, and mfa_respond trades that session for one once
/// the TOTP code matches, with one 30-second step of slack either side. User lists and lookups by
/// id cover only the caller's account and skip users marked Deleted.
/// </summary>
public static class AccountRoutes
{
    public static void Map(WebApplication app, Store db)
    {
        // ---- /api/authentication (Settings:LoginUrl)
        app.MapPost("/api/authentication/request_token", () => Results.Text(db.IssueRequestToken()));

        app.MapPost("/api/authentication/login", (LoginRequestModel request) =>
        {
            db.UseRequestToken(request.RequestToken);
            var user = db.FindUser(request.Username);
            if (user == null || !db.CheckPassword(user.Id, request.Password)) throw new HttpError(401, "Wrong user name or password.");
            db.Admit(user);
            if (user.MFA)
            {
                var session = Store.NewSecret();
                db.MfaSessions[session] = user.Id;
                return new LoginResponseModel { Challenge = ChallengeType.TOTP, Session = session };
            }
            return new LoginResponseModel { Challenge = ChallengeType.None, JwtToken = db.StartSession(user) };
        });

        app.MapPost("/api/authentication/mfa_respond", (MfaRequestModel request) =>
        {
            db.UseRequestToken(request.RequestToken);
            if (request.Session == null || !db.MfaSessions.TryGetValue(request.Session, out var userId)) throw new HttpError(401, "Unknown MFA session.");
            var user = db.Users.First(u => u.Id == userId);
            if (!CheckCode(db.MfaSecrets.GetValueOrDefault(userId), request.UserCode)) throw new HttpError(400, "The code is not valid.");
            db.MfaSessions.Remove(request.Session);
            return new LoginResponseModel { Challenge = ChallengeType.None, JwtToken = db.StartSession(user) };
        });

        app.MapPost("/api/authentication/logout", (LogoutRequestModel request) =>
        {
            db.UseRequestToken(request.RequestToken);
            if (request.JwtToken != null) db.Sessions.Remove(request.JwtToken);
            return Results.Ok();
        });

        app.MapPost("/api/authentication/forgot_password", (ForgotPasswordRequestModel request) =>
        {
            db.UseRequestToken(request.RequestToken);
            var user = db.FindUser(request.Username);
            if (user != null && user.AuthProvider == AuthProvider.None)
            {
                var password = Store.NewSecret(9);
                db.SetPassword(user.Id, password);
                db.Send(user.Email, "Password reset", $"Your new password: {password}");
            }
            return Results.Ok();
        });

        // ---- sign-up, before a user token exists
        app.MapPost("/api/desktop/signup", (SignUpRequestModel request) =>
        {
            db.UseRequestToken(request.RequestToken);
            var (_, user) = db.CreateOwner(request.Name, request.Email, request.Name, "", UserStatus.Pending, AuthProvider.None);
            db.SetPassword(user.Id, request.Password);
            SendConfirmation(db, user);
            return Results.Ok();
        });

        app.MapPost("/api/desktop/confirm_signup", (ConfirmSignUpRequestModel request) =>
        {
            db.UseRequestToken(request.RequestToken);
            if (request.Token == null || !db.Confirmations.Remove(request.Token, out var userId)) return false;
            db.Users.First(u => u.Id == userId).Status = UserStatus.Active;
            return true;
        });

        app.MapPost("/api/desktop/resend_confirmation_email", (ResendConfirmationEmailRequestModel request) =>
        {
            db.UseRequestToken(request.RequestToken);
            var user = db.FindUser(request.Email);
            if (user == null || !db.Confirmations.ContainsValue(user.Id)) throw new HttpError(400, "No sign-up waits for confirmation under this email.");
            SendConfirmation(db, user);
            return Results.Ok();
        });

        app.MapPost("/api/desktop/google_signup", (GoogleAuthRequestModel request) =>
        {
            db.UseRequestToken(request.RequestToken);
            var claims = GoogleClaims(request.IdToken);
            db.CreateOwner(Claim(claims, "name"), Claim(claims, "email"), Claim(claims, "given_name"), Claim(claims, "family_name"), UserStatus.Active, AuthProvider.Google);
            return Results.Ok();
        });

        app.MapPost("/api/desktop/google_signin", (GoogleAuthRequestModel request) =>
        {
            db.UseRequestToken(request.RequestToken);
            var user = db.FindUser(Claim(GoogleClaims(request.IdToken), "email"));
            if (user == null || user.AuthProvider != AuthProvider.Google || user.Status != UserStatus.Active) throw new HttpError(401, "No Google user with this email.");
            return Results.Text(db.StartSession(user));
        });

        // ---- /api/user
        app.MapGet("/api/user/userinfo", (HttpContext context) => UserInfo(db, db.Me(context)));

        app.MapPut("/api/user/update_user", (HttpContext context, UpdateUserRequestModel request) =>
        {
            var me = db.Me(context);
            if (request.AccountName != null) db.AccountOf(me).Name = request.AccountName;
            if (request.FirstName != null) me.Firstname = request.FirstName;
            if (request.LastName != null) me.Lastname = request.LastName;
            return UserInfo(db, me);
        });

        app.MapPut("/api/user/update_subscription", (HttpContext context, UpdateSubscriptionRequest request) =>
        {
            db.AccountOf(db.Me(context)).SubscriptionType = request.SubscriptionType;
            return Results.Ok();
        });

        app.MapPost("/api/user/reset_password", (HttpContext context, ResetPasswordRequestModel request) =>
        {
            var me = db.Me(context);
            if (!db.CheckPassword(me.Id, request.CurrentPassword)) throw new HttpError(400, "The current password is not correct.");
            db.SetPassword(me.Id, request.Password);
            return Results.Ok();
        });

        app.MapGet("/api/user/get_all_users", (HttpContext context, int page = 1, int pagesize = 50, UserType userType = UserType.All,
            UserStatus userStatus = UserStatus.All, bool descending = false, string username = null, string sortfield = null) =>
            Store.Page(AccountUsers(db, db.Me(context), userType, userStatus, username), page, pagesize, sortfield, descending));

        app.MapGet("/api/user/get_all_users_with_details", (HttpContext context, int page = 1, int pagesize = 50, UserType userType = UserType.All,
            UserStatus userStatus = UserStatus.All, bool descending = false, string username = null, string sortfield = null) =>
        {
            var users = Store.Page(AccountUsers(db, db.Me(context), userType, userStatus, username), page, pagesize, sortfield, descending);
            return new DTOResDesktopObject<UserWithDetailsDTO>
            {
                Total = users.Total, Options = users.Options,
                Data = users.Data.Select(u => new UserWithDetailsDTO
                {
                    Id = u.Id, Email = u.Email, Username = u.Username, Firstname = u.Firstname, Lastname = u.Lastname, UserType = u.UserType, Status = u.Status,
                    Groups = Links.UserGroupsOf(db, u.Id), ProjectsData = Links.ProjectsOfUser(db, u.Id), DrivesData = Links.DrivesOfUser(db, u.Id),
                }).ToList(),
            };
        });

        app.MapPost("/api/user/insert_user", (HttpContext context, User value) =>
        {
            var me = db.Me(context);
            if (string.IsNullOrWhiteSpace(value.Email)) throw new HttpError(400, "An email is required.");
            if (db.FindUser(value.Email) != null || (value.Username != null && db.FindUser(value.Username) != null)) throw new HttpError(400, "A user with this email already exists.");
            var user = new User
            {
                AccountId = me.AccountId, UserType = value.UserType == 0 ? UserType.DesktopStandardUser : value.UserType,
                Firstname = value.Firstname ?? "", Lastname = value.Lastname ?? "", Username = string.IsNullOrEmpty(value.Username) ? value.Email : value.Username,
                Email = value.Email, Status = UserStatus.Pending, CreateDate = DateTime.UtcNow, AuthProvider = AuthProvider.None,
            };
            db.Users.Add(user);
            SendInvitation(db, user);
            return user;
        });

        app.MapPut("/api/user/edit_user", (HttpContext context, User value) =>
        {
            var user = AccountUser(db, db.Me(context), value.Id);
            user.Firstname = value.Firstname ?? user.Firstname;
            user.Lastname = value.Lastname ?? user.Lastname;
            if (value.UserType != 0) user.UserType = value.UserType;
            if (value.Status != 0) user.Status = value.Status;
            return user;
        });

        app.MapDelete("/api/user/delete_user", (HttpContext context, Guid id) =>
        {
            var user = AccountUser(db, db.Me(context), id);
            user.Deleted = true;
            foreach (var token in db.Sessions.Where(s => s.Value == id).Select(s => s.Key).ToList()) db.Sessions.Remove(token);
            return Results.Ok();
        });

        app.MapPost("/api/user/resend_user_email", (HttpContext context, User value) =>
        {
            var user = AccountUser(db, db.Me(context), value.Id);
            if (user.Status != UserStatus.Pending) throw new HttpError(400, "The user has already signed in.");
            SendInvitation(db, user);
            return Results.Ok();
        });

        app.MapPost("/api/user/set_mfa", (HttpContext context, MFAPreference request) =>
        {
            var me = db.Me(context);
            if (request.Enabled)
            {
                var secret = db.PendingMfaSecrets.GetValueOrDefault(me.Id) ?? db.MfaSecrets.GetValueOrDefault(me.Id);
                if (secret == null) throw new HttpError(400, "Generate an MFA token first.");
                if (!CheckCode(secret, request.UserCode)) throw new HttpError(400, "The code is not valid.");
                db.MfaSecrets[me.Id] = secret;
                db.PendingMfaSecrets.Remove(me.Id);
            }
            me.MFA = request.Enabled;
            return Results.Ok();
        });

        app.MapPost("/api/user/generate_mfa_token", (HttpContext context) =>
        {
            var me = db.Me(context);
            var secret = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
            db.PendingMfaSecrets[me.Id] = secret;
            return Results.Text(secret);
        });

        // The plan the account pays for: the sum of its active subscriptions (none while unpaid).
        app.MapGet("/api/user/package_inquiry", (HttpContext context) =>
        {
            var package = new PackageInquiry();
            foreach (var s in ActiveSubscriptions(db, db.Me(context)))
            {
                var type = s.Value.SubscriptionType;
                if (type.HasFlag(SubscriptionType.AdminUser)) package.AdminUsers += s.Quantity;
                if (type.HasFlag(SubscriptionType.CreativeUser)) package.CreativeUsers += s.Quantity;
                if (type.HasFlag(SubscriptionType.StandardUser)) package.StandardUsers += s.Quantity;
                if ((type & (SubscriptionType.Storage | SubscriptionType.PerformStorage | SubscriptionType.GlobalStorage | SubscriptionType.ScaleStorage | SubscriptionType.ArchiveStorage)) != 0) package.Storage += s.Quantity;
                if (type.HasFlag(SubscriptionType.Connection)) package.Connections += s.Quantity;
                if (type.HasFlag(SubscriptionType.Project)) package.Projects += s.Quantity;
                if (type.HasFlag(SubscriptionType.Team)) package.Teams += s.Quantity;
                if (type.HasFlag(SubscriptionType.Drive)) package.Drives += s.Quantity;
                if (type.HasFlag(SubscriptionType.Sync)) package.Syncs += s.Quantity;
                package.Logs |= type.HasFlag(SubscriptionType.Logs);
                package.SSO |= type.HasFlag(SubscriptionType.SSO);
            }
            return package;
        });

        // ---- billing
        app.MapGet("/api/desktop/billing_status", (HttpContext context) =>
            ActiveSubscriptions(db, db.Me(context)).LastOrDefault()?.Value ?? new UserSubscription { Status = "unpaid" });

        // No payment is taken: the checkout link leads to a page saying so, and nothing becomes active.
        app.MapPost("/api/desktop/billing_subscribe", (HttpContext context, BillingSubscribtionRequest request) =>
        {
            db.Me(context);
            return Results.Text($"{context.Request.Scheme}://{context.Request.Host}/billing/checkout?priceId={Uri.EscapeDataString(request.PriceId ?? "")}");
        });
        app.MapGet("/billing/checkout", () => Results.Text("This stand-in takes no payments; the subscription stays unpaid."));

        app.MapPost("/api/desktop/billing_unsubscribe", (HttpContext context) =>
        {
            var active = ActiveSubscriptions(db, db.Me(context));
            foreach (var s in active) s.Value.Status = "canceled";
            return active.Count > 0;
        });

        app.MapGet("/api/desktop/active_subscriptions", (HttpContext context) => ActiveSubscriptions(db, db.Me(context)).Select(s => s.Value).ToList());
    }

    private static bool CheckCode(string secret, string code) =>
        secret != null && !string.IsNullOrWhiteSpace(code) &&
        new Totp(Base32Encoding.ToBytes(secret)).VerifyTotp(code.Trim(), out _, new VerificationWindow(1, 1));

    private static object UserInfo(Store db, User user)
    {
        var account = db.AccountOf(user);
        return new
        {
            AccountName = account.Name, FirstName = user.Firstname, LastName = user.Lastname, user.Username, user.UserType,
            UserId = user.Id.ToString(), AccountId = account.Id.ToString(), user.Owner, user.Migration, account.SubscriptionType, user.MFA, user.AuthProvider,
        };
    }

    private static IEnumerable<User> AccountUsers(Store db, User me, UserType userType, UserStatus userStatus, string username) =>
        db.Users.Where(u => u.AccountId == me.AccountId && !u.Deleted && Store.Flags((int)u.UserType, (int)userType) &&
            Store.Flags((int)u.Status, (int)userStatus) && (Store.Contains(u.Username, username) || Store.Contains(u.Email, username)));

    private static User AccountUser(Store db, User me, Guid id) =>
        Store.Found(db.Users.FirstOrDefault(u => u.Id == id && u.AccountId == me.AccountId && !u.Deleted), "User");

    private static List<Subscription> ActiveSubscriptions(Store db, User me) =>
        db.Subscriptions.Where(s => s.AccountId == me.AccountId && s.Value.Status == "active").ToList();

    private static void SendConfirmation(Store db, User user)
    {
        foreach (var old in db.Confirmations.Where(c => c.Value == user.Id).Select(c => c.Key).ToList()) db.Confirmations.Remove(old);
        var token = Store.NewSecret(16);
        db.Confirmations[token] = user.Id;
        db.Send(user.Email, "Confirm your sign-up", $"Your confirmation token: {token}");
    }

    private static void SendInvitation(Store db, User user)
    {
        var password = Store.NewSecret(9);
        db.SetPassword(user.Id, password);
        db.Send(user.Email, "You were invited", $"User name: {user.Username}\nTemporary password: {password}");
    }

    /// <summary>
    /// Reads the claims of a Google ID token (a JWT). The signature is not checked: Google's keys
    /// cannot be fetched here, so this stand-in trusts the token it is given.
    /// </summary>
    private static JsonElement GoogleClaims(string idToken)
    {
        try
        {
            var payload = idToken.Split('.')[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            return JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload))).RootElement;
        }
        catch (Exception)
        {
            throw new HttpError(400, "The Google ID token cannot be read.");
        }
    }

    private static string Claim(JsonElement claims, string name) =>
        claims.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
