// Stand-in for the EASE platform, which cannot be had here: a small local program that plays the
// platform's telemetry API (it prints each event it receives). Not part of the library.
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

app.MapPost("/api/telemetry", ReceiveTelemetry);
app.MapPost("/telemetry", ReceiveTelemetry);

app.Run(app.Configuration["urls"] ?? "http://127.0.0.1:4200");

static IResult ReceiveTelemetry(JsonElement body)
{
    foreach (var e in body.GetProperty("events").EnumerateArray())
    {
        string? Field(string name) => e.TryGetProperty(name, out var value) ? value.ToString() : null;
        Console.WriteLine($"telemetry {Field("event_type")} app={Field("app_id")} tenant={Field("tenant_id")} " +
                          $"user={Field("user_id")} correlation={Field("correlation_id")} data={Field("event_data")}");
    }
    return Results.Ok();
}
