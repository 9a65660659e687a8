// Stand-in for the TorraRix backend API that the agent (001) calls at Settings:ServiceUrl and
// Settings:LoginUrl through the typed clients of 006 (src/Backend, Agent/Services/Backend). It keeps
// what is posted to it in memory and answers from that; JSON is written with the model types of
// 004/005/006. Start: dotnet run --project stubs/Backend --urls http://127.0.0.1:5080
// Settings: Backend:SeedUser / Backend:SeedPassword (one admin to log in with; none by default),
// Backend:TestRoutes=true (maps /test/*: the mail outbox and subscription activation),
// Backend:IDriveRegions (list of {name, code}), Backend:ManagedStorage:{ServiceUrl,AccessKey,SecretKey}.
using TorraRix.Backend.Stub;
using TorraRix.Desktop.Services.Backend;
using TorraRix.Entities;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton<Store>();
var app = builder.Build();
var db = app.Services.GetRequiredService<Store>();

var seedUser = app.Configuration["Backend:SeedUser"];
if (!string.IsNullOrWhiteSpace(seedUser))
{
    var (_, admin) = db.CreateOwner(app.Configuration["Backend:SeedAccount"], seedUser, "", "", UserStatus.Active, AuthProvider.None);
    db.SetPassword(admin.Id, app.Configuration["Backend:SeedPassword"]);
    app.Logger.LogInformation("Seeded admin user {User}", seedUser);
}

// Requests run one at a time over the in-memory lists; HttpError ends a request with its status.
app.Use(async (context, next) =>
{
    await db.Gate.WaitAsync(context.RequestAborted);
    try
    {
        await next(context);
    }
    catch (HttpError error) when (!context.Response.HasStarted)
    {
        context.Response.StatusCode = error.Status;
        await context.Response.WriteAsync(error.Message);
    }
    finally
    {
        db.Gate.Release();
    }
});

AccountRoutes.Map(app, db);
CloudRoutes.Map(app, db);
OrganisationRoutes.Map(app, db);
TransferRoutes.Map(app, db);

if (app.Configuration.GetValue<bool>("Backend:TestRoutes"))
{
    // What a real backend would mail (confirmation tokens, temporary passwords, links).
    app.MapGet("/test/outbox", (string to) => db.Outbox.Where(m => to == null || string.Equals(m.To, to, StringComparison.OrdinalIgnoreCase)));

    // The only way a subscription becomes active here: billing_subscribe takes no payment.
    app.MapPost("/test/activate_subscription", (ActivateSubscription request) =>
    {
        var user = Store.Found(db.FindUser(request.Username), "User");
        var now = DateTime.UtcNow;
        var subscription = new Subscription
        {
            AccountId = user.AccountId,
            Quantity = request.Quantity <= 0 ? 1 : request.Quantity,
            Value = new UserSubscription
            {
                Status = "active", PriceId = request.PriceId, PaymentMethod = PaymentMethod.ExternalBilling,
                SubscriptionType = request.SubscriptionType == 0 ? SubscriptionType.App : request.SubscriptionType,
                SubscriptionTitle = request.PriceId, CurrentPeriodStart = now, CurrentPeriodEnd = now.AddMonths(1),
            },
        };
        db.Subscriptions.Add(subscription);
        return subscription.Value;
    });
}

app.Run();

record ActivateSubscription(string Username, SubscriptionType SubscriptionType, string PriceId, int Quantity);
