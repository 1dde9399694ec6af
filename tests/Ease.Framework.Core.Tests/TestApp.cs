/*
 * Runs the library inside a real ASP.NET Core pipeline on the in-memory test server.
 * RecordingHandler becomes the primary handler of clients made through the HTTP client factory, so
 * telemetry posts are kept as parsed JSON instead of leaving the process. RecordingLoggerProvider
 * replaces the logging providers and keeps each message with the scope open at that time. TestApp
 * wires both into a host set up as a consuming app would be. ItemsController gives the tests one
 * endpoint per response, logging and tracking helper, and a route that throws each exception kind.
 */
using System.Net;
using System.Security.Claims;
using System.Text.Json;
using Ease.Framework.Core.Base;
using Ease.Framework.Core.Exceptions;
using Ease.Framework.Core.Extensions;
using Ease.Framework.Core.Interfaces;
using Ease.Framework.Core.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Ease.Framework.Core.Tests;

/// <summary>
/// Records what the telemetry HTTP client posts; throws instead when Fail is set.
/// </summary>
public class RecordingHandler : HttpMessageHandler
{
    /// <summary>
    /// Posts can arrive on request threads while a test reads them, so this list is only touched
    /// under a lock on itself.
    /// </summary>
    private readonly List<(Uri Uri, JsonElement Body)> _posts = new();
    public bool Fail { get; set; }

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while more posts arrive.
    /// </summary>
    public List<(Uri Uri, JsonElement Body)> Posts { get { lock (_posts) return _posts.ToList(); } }

    /// <summary>
    /// Flattens the events arrays of all posted batch bodies into one list.
    /// </summary>
    public List<JsonElement> Events => Posts.SelectMany(p => p.Body.GetProperty("events").EnumerateArray()).ToList();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (Fail) throw new HttpRequestException("platform down");
        // Clone gives an element that does not depend on the parsed document's lifetime, so it
        // stays readable after this call.
        var body = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken)).RootElement.Clone();
        lock (_posts) _posts.Add((request.RequestUri!, body));
        return new HttpResponseMessage(HttpStatusCode.OK);
    }
}

/// <summary>
/// Records log entries with the scope that was open when each was written.
/// </summary>
public class RecordingLoggerProvider : ILoggerProvider, ILogger
{
    /// <summary>
    /// AsyncLocal keeps the scope per async flow, so concurrent requests do not see each other's
    /// scope. Only the latest scope is held, and disposing any scope sets it back to null rather
    /// than to an outer scope.
    /// </summary>
    private readonly AsyncLocal<object?> _scope = new();
    public List<(LogLevel Level, string Message, string? Scope)> Entries { get; } = new();

    /// <summary>
    /// One instance is both the provider and the logger for every category, so all entries land in
    /// the same list.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => this;
    public IDisposable BeginScope<TState>(TState state) where TState : notnull
    {
        _scope.Value = state;
        return new Scope(() => _scope.Value = null);
    }
    public bool IsEnabled(LogLevel logLevel) => true;
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        // The message is formatted at write time, and the scope is stored as its ToString text,
        // which the tests search for the correlation id.
        lock (Entries) Entries.Add((logLevel, formatter(state, exception), _scope.Value?.ToString()));
    }
    public void Dispose() { }

    private sealed class Scope(Action onDispose) : IDisposable
    {
        public void Dispose() => onDispose();
    }
}

/// <summary>
/// An app as a user joins it: AddEaseFramework, controllers, UseEase, on an in-memory server.
/// </summary>
public sealed class TestApp : IAsyncDisposable
{
    private readonly WebApplication _app;
    public RecordingHandler Telemetry { get; } = new();
    public RecordingLoggerProvider Logs { get; } = new();
    public HttpClient Client { get; }

    public TestApp(Dictionary<string, string?>? settings = null, bool development = false, ClaimsPrincipal? user = null)
    {
        // The environment name decides Development, which the tests use to switch on raw exception
        // messages and details.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { EnvironmentName = development ? "Development" : "Production" });
        builder.WebHost.UseTestServer();
        // The defaults give a platform base URL and an AppId. Passing settings replaces them
        // entirely rather than merging with them.
        builder.Configuration.AddInMemoryCollection(settings ?? new() { ["EasePlatform:BaseUrl"] = "http://platform.test/", ["AppId"] = "shop" });
        builder.Logging.ClearProviders().AddProvider(Logs);
        builder.Services.AddEaseFramework(builder.Configuration);
        // Clients made through the HTTP client factory send through the shared Telemetry handler,
        // which is where the tests read telemetry.
        builder.Services.ConfigureHttpClientDefaults(client => client.ConfigurePrimaryHttpMessageHandler(() => Telemetry));
        // Registers this test assembly so MVC finds ItemsController.
        builder.Services.AddControllers().AddApplicationPart(typeof(TestApp).Assembly);

        _app = builder.Build();
        if (user != null)
        {
            // Added ahead of UseEase so the user is set before the library's middleware reads
            // tenant and user claims.
            _app.Use((context, next) => { context.User = user; return next(context); });
        }
        _app.UseEase();
        _app.MapControllers();
        // Blocks until the host has started so tests can use Client at once.
        _app.StartAsync().GetAwaiter().GetResult();
        Client = _app.GetTestClient();
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}

/// <summary>
/// A controller as a user of the library writes one.
/// </summary>
[Route("items")]
public class ItemsController : BaseController
{
    /// <summary>
    /// The telemetry service is optional. Without one, the tracking helpers only log a warning, as
    /// the last pipeline test checks.
    /// </summary>
    public ItemsController(ILoggingContextAccessor contextAccessor, ILogger<ItemsController> logger, ITelemetryService? telemetryService = null)
        : base(contextAccessor, logger, telemetryService)
    {
    }

    [HttpGet("context")]
    public IActionResult Context() => Success(new { TenantId, UserId, CorrelationId, SessionId, AppId });

    [HttpGet]
    public IActionResult List() => Paged(new List<int> { 3, 4 }, 2, 2, 5);

    [HttpPost]
    public async Task<IActionResult> Create()
    {
        LogInfo("Created item {ItemId}", 7);
        await TrackSuccessAsync("item.created", new { id = 7 });
        return Created(new { id = 7 }, "/items/7");
    }

    [HttpDelete("{id}")]
    public IActionResult Delete(int id) => id == 7 ? NoContent() : NotFound($"Item {id} not found");

    [HttpPost("conflict")]
    public async Task<IActionResult> Conflicting()
    {
        LogWarning("Duplicate item {ItemId}", 7);
        await TrackErrorAsync("item.created", "duplicate");
        return Conflict("Item 7 exists");
    }

    [HttpGet("throw/{kind}")]
    public IActionResult Throw(string kind) => throw (kind switch
    {
        "validation" => new ValidationException("Name is required"),
        "notfound" => new NotFoundException("Item", "9"),
        "unauthorized" => new UnauthorizedException(),
        "forbidden" => new ForbiddenException("delete", "item"),
        "conflict" => new ConflictException("Item", "name", "x"),
        "rule" => new BusinessRuleException("Over budget", "BUDGET_EXCEEDED"),
        "tenant" => new TenantViolationException("a", "b"),
        "database" => new DatabaseException("db down"),
        "external" => new ExternalServiceException("payments", "timeout"),
        "argument" => new ArgumentException("bad id"),
        "argumentnull" => new ArgumentNullException("id"),
        "operation" => new InvalidOperationException("not now"),
        "access" => new UnauthorizedAccessException("no"),
        "timeout" => new TimeoutException("slow"),
        _ => new Exception("secret internals")
    });
}
