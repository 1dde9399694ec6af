/*
 * Sends real HTTP requests through TestApp and checks what the library's pipeline does with them.
 * The tests cover how correlation, session, tenant and user values reach the controller and the
 * X-Correlation-ID response header, and how thrown exceptions become an error envelope with a
 * status and code. They also cover which paths and settings produce api.request telemetry, how the
 * telemetry endpoint is chosen, and how the response, logging and tracking helpers behave.
 * Telemetry is checked through RecordingHandler's captured posts, and log lines through
 * RecordingLoggerProvider.
 */
using System.Net;
using System.Security.Claims;
using System.Text.Json;
using Ease.Framework.Core.Implementation;
using Ease.Framework.Core.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ease.Framework.Core.Tests;

public class WebPipelineTests
{
    /// <summary>
    /// Parses the whole response body, from which the envelope tests read success, data, meta and
    /// errors.
    /// </summary>
    private static async Task<JsonElement> Json(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    /// <summary>
    /// Fails unless exactly one captured event has this type, so a duplicate event also fails the
    /// test.
    /// </summary>
    private static JsonElement SingleEvent(TestApp app, string eventType) =>
        Assert.Single(app.Telemetry.Events, e => e.GetProperty("event_type").GetString() == eventType);

    [Fact]
    public async Task Request_context_reaches_the_controller_and_the_response_header()
    {
        // The claims carry the tenant and the user. Passing an authentication type makes the
        // identity authenticated.
        var user = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("tenant_id", "acme"), new Claim("sub", "u-1") }, "test"));
        await using var app = new TestApp(user: user);
        var request = new HttpRequestMessage(HttpMethod.Get, "/items/context");
        request.Headers.Add("X-Correlation-ID", "corr-given");
        // The controller's SessionId is expected to come from this SessionId cookie.
        request.Headers.Add("Cookie", "SessionId=s-9");
        // Only the first address in X-Forwarded-For is expected as ip_address in the api.request
        // event.
        request.Headers.Add("X-Forwarded-For", "10.1.2.3, 10.0.0.1");

        var response = await app.Client.SendAsync(request);

        var data = (await Json(response)).GetProperty("data");
        Assert.Equal("corr-given", response.Headers.GetValues("X-Correlation-ID").Single());
        // The appId shop comes from the AppId setting that TestApp adds by default.
        Assert.Equal(("acme", "u-1", "corr-given", "s-9", "shop"), (data.GetProperty("tenantId").GetString(), data.GetProperty("userId").GetString(),
            data.GetProperty("correlationId").GetString(), data.GetProperty("sessionId").GetString(), data.GetProperty("appId").GetString()));
        Assert.Equal("10.1.2.3", SingleEvent(app, "api.request").GetProperty("event_data").GetProperty("ip_address").GetString());
    }

    [Fact]
    public async Task A_new_correlation_id_is_made_when_none_is_sent()
    {
        await using var app = new TestApp();

        var response = await app.Client.GetAsync("/items/context");

        var header = response.Headers.GetValues("X-Correlation-ID").Single();
        // A generated id has the corr- prefix and must be the same value in the header and in the
        // controller.
        Assert.StartsWith("corr-", header);
        Assert.Equal(header, (await Json(response)).GetProperty("data").GetProperty("correlationId").GetString());
    }

    [Fact]
    public async Task An_exception_becomes_the_envelope_with_the_request_correlation_id()
    {
        await using var app = new TestApp();
        var request = new HttpRequestMessage(HttpMethod.Get, "/items/throw/notfound");
        request.Headers.Add("X-Correlation-ID", "corr-err");

        var response = await app.Client.SendAsync(request);

        var body = await Json(response);
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        Assert.False(body.GetProperty("success").GetBoolean());
        // The envelope keeps the request's own correlation id rather than a new one.
        Assert.Equal("corr-err", body.GetProperty("meta").GetProperty("correlationId").GetString());
        Assert.Equal("NOT_FOUND", body.GetProperty("errors")[0].GetProperty("code").GetString());
        // One exception must produce exactly one EXCEPTION event, carrying the exception type name
        // and the correlation id, and exactly one api.error event.
        var exceptionEvent = SingleEvent(app, "EXCEPTION").GetProperty("event_data");
        Assert.Equal("corr-err", exceptionEvent.GetProperty("correlation_id").GetString());
        Assert.Equal("NotFoundException", exceptionEvent.GetProperty("exception_type").GetString());
        Assert.Equal("corr-err", SingleEvent(app, "api.error").GetProperty("correlation_id").GetString());
    }

    [Theory]
    [InlineData("validation", 400, "VALIDATION_ERROR")]
    [InlineData("notfound", 404, "NOT_FOUND")]
    [InlineData("unauthorized", 401, "UNAUTHORIZED")]
    [InlineData("forbidden", 403, "FORBIDDEN")]
    [InlineData("conflict", 409, "CONFLICT")]
    [InlineData("rule", 422, "BUDGET_EXCEEDED")]
    [InlineData("tenant", 403, "TENANT_VIOLATION")]
    [InlineData("database", 500, "DATABASE_ERROR")]
    [InlineData("external", 502, "EXTERNAL_SERVICE_ERROR")]
    [InlineData("argument", 400, "INVALID_ARGUMENT")]
    [InlineData("argumentnull", 400, "INVALID_ARGUMENT")]
    [InlineData("operation", 422, "INVALID_OPERATION")]
    [InlineData("access", 403, "FORBIDDEN")]
    [InlineData("timeout", 504, "TIMEOUT")]
    [InlineData("other", 500, "INTERNAL_SERVER_ERROR")]
    public async Task Exceptions_map_to_status_and_code(string kind, int status, string code)
    {
        await using var app = new TestApp();

        var response = await app.Client.GetAsync($"/items/throw/{kind}");

        Assert.Equal(status, (int)response.StatusCode);
        Assert.Equal(code, (await Json(response)).GetProperty("errors")[0].GetProperty("code").GetString());
    }

    [Theory]
    [InlineData("other", false, "An unexpected error occurred. Please try again later.", false)]
    [InlineData("other", true, "secret internals", true)]
    [InlineData("argument", false, "The request contains an invalid argument.", false)]
    [InlineData("operation", false, "The operation is not valid in the current state.", false)]
    [InlineData("access", false, "Access to the requested resource is denied.", false)]
    [InlineData("access", true, "no", true)]
    public async Task Raw_messages_and_details_show_only_in_development(string kind, bool development, string message, bool hasDetails)
    {
        await using var app = new TestApp(development: development);

        var error = (await Json(await app.Client.GetAsync($"/items/throw/{kind}"))).GetProperty("errors")[0];

        Assert.Equal(message, error.GetProperty("message").GetString());
        Assert.Equal(hasDetails, error.GetProperty("details").ValueKind == JsonValueKind.Object);
        Assert.Equal(hasDetails, SingleEvent(app, "EXCEPTION").GetProperty("event_data").GetProperty("stack_trace").ValueKind == JsonValueKind.String);
    }

    [Fact]
    public async Task Requests_send_api_request_events_to_the_platform()
    {
        await using var app = new TestApp();

        await app.Client.GetAsync("/items?page=2");

        // One request must give exactly one post, holding a batch with one event.
        var (uri, body) = Assert.Single(app.Telemetry.Posts);
        var ev = Assert.Single(body.GetProperty("events").EnumerateArray());
        var data = ev.GetProperty("event_data");
        // With only EasePlatform:BaseUrl set, events go to that URL plus api/telemetry.
        Assert.Equal("http://platform.test/api/telemetry", uri.ToString());
        // query_string keeps its leading question mark, and status_code is the response's status.
        Assert.Equal(("api.request", "GET", "/items", "?page=2", 200), (ev.GetProperty("event_type").GetString(), data.GetProperty("method").GetString(),
            data.GetProperty("path").GetString(), data.GetProperty("query_string").GetString(), data.GetProperty("status_code").GetInt32()));
        // Under TestApp's default settings, the event's app_id is expected to be unknown-app.
        Assert.Equal("unknown-app", ev.GetProperty("app_id").GetString());
    }

    [Theory]
    [InlineData("/health")]
    [InlineData("/api/ready")]
    [InlineData("/assets/site.css")]
    [InlineData("/swagger/index.html")]
    [InlineData("/metrics")]
    public async Task Health_static_swagger_and_metrics_paths_send_no_event(string path)
    {
        await using var app = new TestApp();

        await app.Client.GetAsync(path);

        Assert.Empty(app.Telemetry.Posts);
    }

    [Fact]
    public async Task Disabled_telemetry_posts_nothing_and_a_failing_endpoint_breaks_no_request()
    {
        // Telemetry:Enabled set to false stops all posting. These settings replace TestApp's
        // defaults, so BaseUrl is given here as well.
        await using var disabled = new TestApp(new() { ["EasePlatform:BaseUrl"] = "http://platform.test", ["Telemetry:Enabled"] = "false" });
        await using var failing = new TestApp();
        // With the handler throwing, normal and error responses still complete with their own
        // status, so a failed send never reaches the caller.
        failing.Telemetry.Fail = true;

        Assert.Equal(HttpStatusCode.OK, (await disabled.Client.GetAsync("/items")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await failing.Client.GetAsync("/items")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await failing.Client.GetAsync("/items/throw/notfound")).StatusCode);
        Assert.Empty(disabled.Telemetry.Posts);
    }

    [Theory]
    [InlineData("http://collector.test/in", null, "http://gw.test/", "http://collector.test/in")]
    [InlineData(null, "http://env.test/", "http://gw.test/", "http://env.test/api/telemetry")]
    [InlineData(null, null, "http://gw.test/", "http://gw.test/api/telemetry")]
    [InlineData(null, null, null, "http://localhost:4017/telemetry")]
    public async Task Telemetry_endpoint_is_chosen_in_order(string? endpoint, string? platformUrl, string? baseUrl, string expected)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Telemetry:Endpoint"] = endpoint, ["EASE_PLATFORM_URL"] = platformUrl, ["EasePlatform:BaseUrl"] = baseUrl
        }).Build();
        var handler = new RecordingHandler();
        // The service is built directly, outside any host, with its own handler, so only this
        // configuration decides the endpoint.
        var service = new TelemetryService(new HttpClient(handler), new LoggingContextAccessor(), configuration, NullLogger<TelemetryService>.Instance);

        // Two events must go out as one post whose events array holds both.
        await service.SendBatchAsync(new[] { new TelemetryEvent { EventType = "a" }, new TelemetryEvent { EventType = "b" } });

        var (uri, body) = Assert.Single(handler.Posts);
        Assert.Equal(expected, uri.ToString());
        Assert.Equal(2, body.GetProperty("events").GetArrayLength());
    }

    [Fact]
    public async Task Response_helpers_answer_with_the_envelope()
    {
        await using var app = new TestApp();

        var created = await app.Client.PostAsync("/items", null);
        var paged = await Json(await app.Client.GetAsync("/items"));
        var deleted = await app.Client.DeleteAsync("/items/7");
        var missing = await app.Client.DeleteAsync("/items/8");

        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        Assert.Equal("/items/7", created.Headers.Location!.ToString());
        Assert.Equal(7, (await Json(created)).GetProperty("data").GetProperty("id").GetInt32());
        // 5 items at a page size of 2 give 3 pages.
        Assert.Equal(3, paged.GetProperty("meta").GetProperty("pagination").GetProperty("totalPages").GetInt32());
        Assert.Equal(HttpStatusCode.NoContent, deleted.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        // A NotFound with a message puts that message in the first error of the envelope.
        Assert.Equal("Item 8 not found", (await Json(missing)).GetProperty("errors")[0].GetProperty("message").GetString());
    }

    [Fact]
    public async Task Logging_and_tracking_helpers_carry_the_request_context()
    {
        await using var app = new TestApp();
        var request = new HttpRequestMessage(HttpMethod.Post, "/items/conflict");
        request.Headers.Add("X-Correlation-ID", "corr-log");

        var response = await app.Client.SendAsync(request);
        // The second request supplies the Information log line and the success event checked
        // below.
        await app.Client.PostAsync("/items", null);

        Assert.Equal(HttpStatusCode.Conflict, response.StatusCode);
        var warning = Assert.Single(app.Logs.Entries, e => e.Message == "Duplicate item 7");
        Assert.Equal(LogLevel.Warning, warning.Level);
        // The scope opened for the request includes the correlation id, so log lines written
        // inside the controller carry it.
        Assert.Contains("CorrelationId = corr-log", warning.Scope);
        Assert.Contains(app.Logs.Entries, e => e.Level == LogLevel.Information && e.Message == "Created item 7");
        // TrackErrorAsync adds .error to the event name and puts the error text in event_data,
        // carrying the request's correlation id. TrackSuccessAsync adds .success and sends the
        // given data.
        var error = SingleEvent(app, "item.created.error");
        Assert.Equal("duplicate", error.GetProperty("event_data").GetProperty("error").GetString());
        Assert.Equal("corr-log", error.GetProperty("correlation_id").GetString());
        Assert.Equal(7, SingleEvent(app, "item.created.success").GetProperty("event_data").GetProperty("id").GetInt32());
    }

    [Fact]
    public async Task Tracking_without_a_telemetry_service_only_warns()
    {
        var logs = new RecordingLoggerProvider();
        // Built by hand with no telemetry service and no request, so the tracking call has nowhere
        // to send.
        var controller = new ItemsController(new LoggingContextAccessor(), new Logger<ItemsController>(new LoggerFactory(new[] { logs })));

        await controller.Conflicting();

        // The warning names the full event name, already ending in .error.
        Assert.Contains(logs.Entries, e => e.Level == LogLevel.Warning && e.Message == "TelemetryService not injected. Cannot track custom event: item.created.error");
    }
}
