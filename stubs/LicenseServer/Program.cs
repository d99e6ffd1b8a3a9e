// Stand-in for the plugin's licence server (not the real one): it answers every request, and always refuses.
var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]) && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ASPNETCORE_URLS")))
    builder.WebHost.UseUrls("http://localhost:5082");

var app = builder.Build();
app.MapPost("/api/licence/{action}", (string action) =>
    Results.Json(new { error = $"The licence server refuses the {action} request." }, statusCode: StatusCodes.Status403Forbidden));
app.Run();

public partial class Program { }
