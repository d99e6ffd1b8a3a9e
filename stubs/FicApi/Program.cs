// Stand-in for the Fatture in Cloud API (a working local replacement, not the real service): the host, the authentication and the HTTP routes.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using FicApi;
using Microsoft.AspNetCore.WebUtilities;
using static FicApi.FicStore;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://localhost:5081");
var dataPath = builder.Configuration["FICAPI_DATA"];
if (string.IsNullOrEmpty(dataPath))
    dataPath = new[] { AppContext.BaseDirectory, builder.Environment.ContentRootPath }.Select(dir => Path.Combine(dir, "data.json")).FirstOrDefault(File.Exists) ?? "data.json";
var tokenSeconds = int.TryParse(builder.Configuration["FICAPI_TOKEN_SECONDS"], out var seconds) && seconds > 0 ? seconds : 3600;
builder.Services.AddSingleton(new FicStore(dataPath, tokenSeconds));

var app = builder.Build();
var store = app.Services.GetRequiredService<FicStore>();
var jsonOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

IResult Send(Reply reply) => Results.Text(Clean(reply.Body).ToJsonString(jsonOptions), "application/json", System.Text.Encoding.UTF8, reply.Status);
static string BaseUrl(HttpRequest req) => $"{req.Scheme}://{req.Host}";
static Func<string, string> Query(HttpRequest req) => name => req.Query.TryGetValue(name, out var v) ? v.ToString() : null;
static string PageUrl(HttpRequest req) => $"{BaseUrl(req)}{req.PathBase}{req.Path}?" + string.Join("&", req.Query.Where(kv => kv.Key != "page")
    .Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value.ToString())).Append("page={page}"));
static async Task<JsonNode> Body(HttpRequest req)
{
    try { return await JsonNode.ParseAsync(req.Body); }
    catch (JsonException) { return null; }
}

// Every API path needs "Authorization: Bearer <token>"; /c/{cid}/… also needs a company of the token's user.
// Open: /oauth/… (the sign-in), /pdf/… (document links) and /_stub/… (stand-in only).
app.Use(async (context, next) =>
{
    var path = context.Request.Path.Value ?? "";
    if (new[] { "/oauth/", "/pdf/", "/_stub/" }.Any(open => path.StartsWith(open, StringComparison.OrdinalIgnoreCase)))
    {
        await next();
        return;
    }
    var header = context.Request.Headers.Authorization.ToString();
    var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
    if (store.UserOf(token) is not { } userId)
    {
        await Send(Error(401, "Unauthorized")).ExecuteAsync(context);
        return;
    }
    var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
    if (segments.Length >= 2 && segments[0] == "c" && !(int.TryParse(segments[1], out var cid) && store.CanAccess(userId, cid)))
    {
        await Send(Error(403, "Forbidden: the company is not accessible with this token.")).ExecuteAsync(context);
        return;
    }
    context.Items["user"] = userId;
    await next();
});

// ---------- OAuth 2.0 (authorization code): no sign-in page, a known client is sent straight back with a code ----------

app.MapGet("/oauth/authorize", (HttpRequest req) =>
{
    var q = Query(req);
    static IResult Fail(string error, string description) => Results.Json(new { error, error_description = description }, statusCode: 400);
    // A missing or wrong response_type gets a 400 JSON answer here, whereas OAuth 2.0 (RFC 6749)
    // returns that error to the client's redirect_uri as error and state query parameters once the
    // client and redirect_uri are known to be valid.
    if (q("response_type") != "code")
        return Fail("unsupported_response_type", "response_type must be code.");
    if (!store.IsKnownClient(q("client_id")))
        return Fail("invalid_client", "Unknown client_id.");
    if (string.IsNullOrWhiteSpace(q("redirect_uri")))
        return Fail("invalid_request", "redirect_uri is required.");
    var parameters = new Dictionary<string, string> { ["code"] = store.NewCode(q("client_id"), q("redirect_uri")) };
    if (q("state") != null)
        parameters["state"] = q("state");
    return Results.Redirect(QueryHelpers.AddQueryString(q("redirect_uri"), parameters));
});

// Accepts a JSON or a form-encoded body, whatever the Content-Type says.
app.MapPost("/oauth/token", async (HttpRequest req) =>
{
    var text = await new StreamReader(req.Body).ReadToEndAsync();
    Func<string, string> field;
    // OAuth 2.0 defines the token request body as application/x-www-form-urlencoded only; this
    // stub also takes a JSON object, choosing by whether the text starts with a brace.
    if (text.TrimStart().StartsWith('{'))
    {
        JsonNode json;
        try { json = JsonNode.Parse(text); }
        catch (JsonException) { return Results.Json(new { error = "invalid_request", error_description = "The body is not valid JSON." }, statusCode: 400); }
        field = name => Str(json?[name]);
    }
    else
    {
        var form = QueryHelpers.ParseQuery(text);
        field = name => form.TryGetValue(name, out var v) ? v.ToString() : null;
    }
    return Send(store.Token(field));
});

// ---------- User and company ----------

app.MapGet("/user/companies", (HttpContext ctx) => Send(new(200, Data(store.UserCompanies((int)ctx.Items["user"])))));

var company = app.MapGroup("/c/{cid:int}");
company.MapGet("/info", (int cid) => Send(new(200, Data(store.CompanyInfo(cid)))));
company.MapGet("/info/vat_types", (int cid) => Send(new(200, Data(store.CompanyList(cid, "vat_types")))));
company.MapGet("/info/payment_methods", (int cid) => Send(new(200, Data(store.CompanyList(cid, "payment_methods")))));
company.MapGet("/info/payment_accounts", (int cid) => Send(new(200, Data(store.CompanyList(cid, "payment_accounts")))));
company.MapGet("/info/precreate", (int cid, HttpRequest req) => Send(store.PreCreate(cid, Query(req)("type"))));

// ---------- Clients and products ----------

company.MapGet("/entities/clients", (int cid, HttpRequest req) => Send(store.ListEntities(cid, false, Query(req), PageUrl(req))));
company.MapPost("/entities/clients", async (int cid, HttpRequest req) => Send(store.CreateEntity(cid, false, await Body(req))));
company.MapGet("/products", (int cid, HttpRequest req) => Send(store.ListEntities(cid, true, Query(req), PageUrl(req))));
company.MapPost("/products", async (int cid, HttpRequest req) => Send(store.CreateEntity(cid, true, await Body(req))));

// ---------- Issued documents and e-invoices ----------

company.MapPost("/issued_documents/totals", async (int cid, HttpRequest req) => Send(store.Totals(cid, await Body(req))));
company.MapPost("/issued_documents", async (int cid, HttpRequest req) => Send(store.CreateDocument(cid, await Body(req), BaseUrl(req))));
company.MapGet("/issued_documents", (int cid, HttpRequest req) => Send(store.ListDocuments(cid, Query(req), PageUrl(req), BaseUrl(req))));
company.MapGet("/issued_documents/{id:int}", (int cid, int id, HttpRequest req) => Send(store.GetDocument(cid, id, BaseUrl(req))));
company.MapGet("/issued_documents/{id:int}/einvoice/xml/verify", (int cid, int id) => Send(store.VerifyEInvoice(cid, id)));
company.MapPost("/issued_documents/{id:int}/einvoice/send_to_sdi", async (int cid, int id, HttpRequest req) => Send(store.SendEInvoice(cid, id, await Body(req))));
company.MapGet("/issued_documents/{id:int}/einvoice/rejection_reason", (int cid, int id) => Send(store.RejectionReason(cid, id)));

// The document's `url`: an anonymous link to its PDF.
app.MapGet("/pdf/{cid:int}/{id:int}", (int cid, int id) =>
    store.ForPdf(cid, id) is { } found ? Results.File(FicPdf.Render(found.CompanyName, found.Document), "application/pdf", $"documento-{id}.pdf") : Send(NotFound()));

// ---------- STAND-IN ONLY (no such routes in the real service; unauthenticated): let a tester simulate the outside world ----------

// The SdI outcome of a sent e-invoice: ?status=accepted|rejected|…; a rejection stores a reason (&reason=&solution=&code= optional).
app.MapPost("/_stub/c/{cid:int}/issued_documents/{id:int}/ei_status", (int cid, int id, HttpRequest req) =>
{
    var q = Query(req);
    return Send(store.StubSetEiStatus(cid, id, q("status"), q("reason"), q("solution"), q("code"), BaseUrl(req)));
});

// A payment received: every unpaid instalment becomes "paid" (&paid_date=yyyy-MM-dd optional, default today).
app.MapPost("/_stub/c/{cid:int}/issued_documents/{id:int}/paid", (int cid, int id, HttpRequest req) =>
    Send(store.StubMarkPaid(cid, id, Query(req)("paid_date"), BaseUrl(req))));

app.Run();

public partial class Program { }
