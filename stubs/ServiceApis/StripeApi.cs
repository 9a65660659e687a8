// Stand-in for the Stripe API (/v1/...), the calls UserBillingService makes through Stripe.net:
// create customer, create checkout session, list / create / cancel subscriptions. Requests are
// form-encoded (a[b][c]=v), answers are Stripe-shaped JSON; each secret key (Bearer sk_...) is one
// Stripe account. Nothing is paid by itself: a customer has no payment method until one of its
// checkout sessions is paid through POST {session url}/pay (a test-only route standing in for the
// customer paying on the checkout page), which also starts that session's subscription. Until then
// subscriptions created through the API stay "incomplete", so no subscription is "active".
using System.Text.RegularExpressions;

namespace ServiceApis;

static class StripeApi
{
    sealed class Account
    {
        public readonly Dictionary<string, Customer> Customers = new();
        public readonly Dictionary<string, Dictionary<string, object>> Subscriptions = new();
    }

    sealed class Customer
    {
        public string Id, Email, Name, PaymentMethod;
        public long Created;
    }

    sealed class Session
    {
        public Account Account;
        public string Id, Customer, Price, Mode, SuccessUrl, CancelUrl, Url, Status = "open", Subscription;
        public long Quantity, Created;
        public Dictionary<string, string> Metadata;
    }

    static readonly Dictionary<string, Account> Accounts = new();
    static readonly Dictionary<string, Session> Sessions = new();

    public static void Map(WebApplication app)
    {
        app.MapPost("/v1/customers", async (HttpRequest req) =>
        {
            if (Find(req) is not { } account) return NoKey();
            var form = await Form(req);
            var customer = new Customer { Id = "cus_" + Json.NewId(14), Email = Get(form, "email"), Name = Get(form, "name"), Created = Now() };
            account.Customers[customer.Id] = customer;
            return Results.Json(Render(customer));
        });

        app.MapPost("/v1/checkout/sessions", async (HttpRequest req) =>
        {
            if (Find(req) is not { } account) return NoKey();
            var form = await Form(req);
            var customer = Get(form, "customer");
            if (customer is not null && !account.Customers.ContainsKey(customer)) return Missing("customer", customer);
            if (Get(form, "mode") is not ("subscription" or "payment" or "setup")) return Invalid("mode", "Missing or invalid param: mode");
            if (string.IsNullOrEmpty(Get(form, "success_url"))) return Invalid("success_url", "Missing required param: success_url");
            if (string.IsNullOrEmpty(Get(form, "line_items[0][price]"))) return Invalid("line_items[0][price]", "Missing required param: line_items[0][price]");
            var id = "cs_test_" + Json.NewId(24);
            var session = new Session
            {
                Account = account, Id = id, Customer = customer, Price = Get(form, "line_items[0][price]"),
                Quantity = long.TryParse(Get(form, "line_items[0][quantity]"), out var q) ? q : 1, Mode = Get(form, "mode"),
                SuccessUrl = Get(form, "success_url"), CancelUrl = Get(form, "cancel_url"), Created = Now(),
                Url = $"{req.Scheme}://{req.Host}/checkout/{id}", Metadata = Metadata(form, "subscription_data[metadata]")
            };
            Sessions[id] = session;
            return Results.Json(Render(session));
        });

        // Test-only: the customer pays on the checkout page. The customer gets a payment method and
        // the session's subscription starts, active.
        app.MapPost("/checkout/{id}/pay", (string id) =>
        {
            if (!Sessions.TryGetValue(id, out var session)) return Results.NotFound();
            if (session.Status != "open") return Invalid("session", "Checkout session is not open");
            var customer = session.Account.Customers[session.Customer];
            customer.PaymentMethod ??= "pm_" + Json.NewId(14);
            session.Status = "complete";
            if (session.Mode == "subscription")
                session.Subscription = (string)NewSubscription(session.Account, customer, session.Price, session.Quantity, session.Metadata)["id"];
            return Results.Json(Render(session));
        });

        app.MapPost("/v1/subscriptions", async (HttpRequest req) =>
        {
            if (Find(req) is not { } account) return NoKey();
            var form = await Form(req);
            var customerId = Get(form, "customer");
            if (customerId is null || !account.Customers.TryGetValue(customerId, out var customer)) return Missing("customer", customerId);
            // Any price id is accepted here without a lookup, unlike Stripe, which answers
            // resource_missing for a price that does not exist.
            var price = Get(form, "items[0][price]") ?? Get(form, "items[0][plan]");
            if (string.IsNullOrEmpty(price)) return Invalid("items[0][price]", "Missing required param: items[0][price]");
            var quantity = long.TryParse(Get(form, "items[0][quantity]"), out var q) ? q : 1;
            if (quantity < 0) return Invalid("items[0][quantity]", "Invalid quantity");
            return Results.Json(NewSubscription(account, customer, price, quantity, Metadata(form, "metadata")));
        });

        app.MapGet("/v1/subscriptions", (HttpRequest req) =>
        {
            if (Find(req) is not { } account) return NoKey();
            var q = req.Query;
            string customer = q["customer"], status = q["status"], after = q["starting_after"];
            if (customer is not null && !account.Customers.ContainsKey(customer)) return Missing("customer", customer);
            // An out-of-range limit is clamped into 1..100 here, unlike Stripe, which rejects a
            // limit above 100 with an invalid_request_error.
            var limit = int.TryParse(q["limit"], out var l) ? Math.Clamp(l, 1, 100) : 10;
            // Newest first (reverse of creation); without a status, canceled subscriptions are left out.
            var all = account.Subscriptions.Values.Reverse()
                .Where(s => customer is null || (string)s["customer"] == customer)
                .Where(s => status switch { null or "" => (string)s["status"] != "canceled", "all" => true, _ => (string)s["status"] == status })
                .ToList();
            if (after is not null) all = all.SkipWhile(s => (string)s["id"] != after).Skip(1).ToList();
            return Results.Json(List(all.Take(limit), all.Count > limit, "/v1/subscriptions"));
        });

        app.MapDelete("/v1/subscriptions/{id}", (HttpRequest req, string id) =>
        {
            if (Find(req) is not { } account) return NoKey();
            if (!account.Subscriptions.TryGetValue(id, out var subscription)) return Missing("id", id, 404, "subscription");
            if ((string)subscription["status"] == "canceled") return Invalid("id", "This subscription has already been canceled");
            subscription["status"] = "canceled";
            subscription["canceled_at"] = subscription["ended_at"] = Now();
            return Results.Json(subscription);
        });
    }

    static Dictionary<string, object> NewSubscription(Account account, Customer customer, string price, long quantity, Dictionary<string, string> metadata)
    {
        var id = "sub_" + Json.NewId(14);
        var now = Now();
        // latest_invoice stays null because this stub never bills, unlike Stripe, which creates
        // the first invoice of a new subscription and links it here.
        var subscription = new Dictionary<string, object>
        {
            ["id"] = id, ["object"] = "subscription", ["customer"] = customer.Id,
            ["status"] = customer.PaymentMethod is null ? "incomplete" : "active",
            ["created"] = now, ["start_date"] = now, ["ended_at"] = null, ["canceled_at"] = null,
            ["default_payment_method"] = customer.PaymentMethod, ["latest_invoice"] = null, ["livemode"] = false,
            ["metadata"] = metadata,
            ["items"] = List([new Dictionary<string, object>
            {
                ["id"] = "si_" + Json.NewId(14), ["object"] = "subscription_item", ["subscription"] = id, ["quantity"] = quantity,
                ["price"] = new { id = price, @object = "price" }, ["plan"] = new { id = price, @object = "plan" }
            }], false, $"/v1/subscription_items?subscription={id}")
        };
        account.Subscriptions[id] = subscription;
        return subscription;
    }

    /// <summary>
    /// Metadata always renders empty in this stub, so metadata sent when creating a customer is
    /// dropped, unlike Stripe, which stores it and returns it.
    /// </summary>
    static object Render(Customer c) => new
    {
        c.Id, @object = "customer", email = c.Email, name = c.Name, created = c.Created, livemode = false,
        metadata = new Dictionary<string, string>(), invoice_settings = new { default_payment_method = c.PaymentMethod }
    };

    static object Render(Session s) => new
    {
        id = s.Id, @object = "checkout.session", customer = s.Customer, mode = s.Mode, status = s.Status,
        payment_status = s.Status == "complete" ? "paid" : "unpaid", success_url = s.SuccessUrl, cancel_url = s.CancelUrl,
        url = s.Status == "open" ? s.Url : null, subscription = s.Subscription, created = s.Created, livemode = false,
        metadata = new Dictionary<string, string>()
    };

    static object List(IEnumerable<object> data, bool hasMore, string url) =>
        new Dictionary<string, object> { ["object"] = "list", ["data"] = data.ToList(), ["has_more"] = hasMore, ["url"] = url };

    static Account Find(HttpRequest req)
    {
        var auth = req.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer sk_")) return null;
        var key = auth["Bearer ".Length..];
        // Any key that starts with sk_ gets a new, empty account on first use in this stub, unlike
        // Stripe, which answers 401 for a secret key it does not know.
        if (!Accounts.TryGetValue(key, out var account)) Accounts[key] = account = new Account();
        return account;
    }

    static async Task<Dictionary<string, string>> Form(HttpRequest req) =>
        req.HasFormContentType ? (await req.ReadFormAsync()).ToDictionary(f => f.Key, f => f.Value.ToString()) : new();

    static string Get(Dictionary<string, string> form, string key) => form.TryGetValue(key, out var v) ? v : null;

    /// <summary>The entries prefix[name]=value of a form as a dictionary.</summary>
    static Dictionary<string, string> Metadata(Dictionary<string, string> form, string prefix)
    {
        var pattern = new Regex("^" + Regex.Escape(prefix) + @"\[([^\]]+)\]$");
        return form.Select(f => (m: pattern.Match(f.Key), f.Value)).Where(f => f.m.Success).ToDictionary(f => f.m.Groups[1].Value, f => f.Value);
    }

    static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    static IResult NoKey() => Results.Json(new { error = new { type = "invalid_request_error", message = "Invalid API Key provided" } }, statusCode: 401);

    static IResult Invalid(string param, string message) =>
        Results.Json(new { error = new { type = "invalid_request_error", param, message } }, statusCode: 400);

    static IResult Missing(string param, string id, int status = 400, string what = null) =>
        Results.Json(new { error = new { type = "invalid_request_error", code = "resource_missing", param, message = $"No such {what ?? param}: '{id}'" } }, statusCode: status);
}
