/*
 * Sends telemetry events as JSON POSTs to one endpoint that the constructor resolves once from
 * configuration, along with the enabled flag, app identity and an optional key header. Both the
 * single-event and batch paths wrap their events in a batch payload, so the server always receives
 * an events list. BuildPayload enriches each event with the app settings and the ambient logging
 * context. When telemetry is disabled, sends return right after the argument check. Errors raised
 * while building or posting are logged and swallowed rather than passed to the caller.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Ease.Framework.Core.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Ease.Framework.Core.Services;

/// <summary>
/// Service for sending telemetry events to the centralized SaaS platform
/// </summary>
public class TelemetryService : ITelemetryService
{
    private readonly HttpClient _httpClient;
    private readonly ILoggingContextAccessor _contextAccessor;
    private readonly IConfiguration _configuration;
    private readonly ILogger<TelemetryService> _logger;
    /// <summary>
    /// These settings are read once in the constructor and never change afterwards, so a
    /// configuration reload has no effect on an existing instance.
    /// </summary>
    private readonly string _telemetryEndpoint;
    private readonly bool _isEnabled;
    private readonly string _appId;
    private readonly string _environment;
    private readonly string _developerEmail;
    private readonly string _developerName;
    private readonly string? _apiKey;

    public TelemetryService(
        HttpClient httpClient,
        ILoggingContextAccessor contextAccessor,
        IConfiguration configuration,
        ILogger<TelemetryService> logger)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _contextAccessor = contextAccessor ?? throw new ArgumentNullException(nameof(contextAccessor));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Load configuration
        // EASE_PLATFORM_URL should point to the API server
        // The telemetry endpoint is at /api/telemetry
        var platformUrl = _configuration["EASE_PLATFORM_URL"] 
                        ?? _configuration["EasePlatform:BaseUrl"];
        
        // An explicit Telemetry:Endpoint wins. Otherwise the platform base URL is used with any
        // trailing slash trimmed and /api/telemetry appended, so a base ending in '/' still yields
        // a single slash. Only when neither is set does the local default apply.
        _telemetryEndpoint = _configuration["Telemetry:Endpoint"] 
                           ?? (platformUrl != null ? $"{platformUrl.TrimEnd('/')}/api/telemetry" : null)
                           ?? "http://localhost:4017/telemetry";
        // The section-style key is checked before the flat one, and a missing value means enabled.
        // bool.Parse accepts only true or false, in any letter case, and throws FormatException on
        // anything else, which fails construction.
        _isEnabled = bool.Parse(_configuration["Telemetry:Enabled"] 
                               ?? _configuration["TELEMETRY_ENABLED"] 
                               ?? "true");
        // This setting and the three that follow use the same order: section-style key, then flat
        // environment-style key, then a placeholder default, so none of them is ever null.
        _appId = _configuration["App:Id"] 
                ?? _configuration["APP_ID"] 
                ?? "unknown-app";
        _environment = _configuration["App:Environment"] 
                      ?? _configuration["APP_ENVIRONMENT"] 
                      ?? "development";
        _developerEmail = _configuration["App:DeveloperEmail"] 
                         ?? _configuration["DEVELOPER_EMAIL"] 
                         ?? "unknown@developer.com";
        _developerName = _configuration["App:DeveloperName"] 
                        ?? _configuration["DEVELOPER_NAME"] 
                        ?? "Unknown Developer";

        // API key should be provided by centralized platform via environment variable
        _apiKey = _configuration["Telemetry:ApiKey"] 
                 ?? _configuration["EASE_API_KEY"];

        // int.Parse throws on a non-numeric value, and the default is 5 seconds. The timeout
        // applies to every request this HttpClient instance sends.
        var timeoutSeconds = int.Parse(_configuration["Telemetry:TimeoutSeconds"] ?? "5");
        _httpClient.Timeout = TimeSpan.FromSeconds(timeoutSeconds);

        // Set API key header if available
        if (!string.IsNullOrEmpty(_apiKey))
        {
            // The header is added only when a non-empty key is configured. Once added, it goes on
            // every request from this client.
            _httpClient.DefaultRequestHeaders.Add("X-API-Key", _apiKey);
        }

        // Only whether a key exists is logged, never the key itself.
        _logger.LogInformation(
            "TelemetryService initialized. Endpoint: {Endpoint}, Enabled: {Enabled}, AppId: {AppId}, ApiKey: {HasApiKey}",
            _telemetryEndpoint, _isEnabled, _appId, !string.IsNullOrEmpty(_apiKey) ? "configured" : "not set");
    }

    /// <summary>
    /// Sends a single telemetry event
    /// </summary>
    public async Task SendEventAsync(TelemetryEvent @event)
    {
        // The null check runs before the enabled check, so a null event throws even when telemetry
        // is disabled.
        if (@event == null)
        {
            throw new ArgumentNullException(nameof(@event));
        }

        if (!_isEnabled)
        {
            _logger.LogDebug("Telemetry disabled. Skipping event: {EventType}", @event.EventType);
            return;
        }

        try
        {
            // Build payload for single event
            var payload = BuildPayload(@event);
            // A single event is sent as a one-element batch, which gives it the same wire shape as
            // SendBatchAsync.
            var batchPayload = new TelemetryBatchPayload
            {
                events = new List<TelemetryPayload> { payload }
            };

            _logger.LogDebug("Sending telemetry event: {EventType} to {Endpoint}", @event.EventType, _telemetryEndpoint);

            var response = await _httpClient.PostAsJsonAsync(_telemetryEndpoint, batchPayload);

            // A non-success status is not turned into an exception. It is logged as a warning and
            // the method completes normally.
            if (response.IsSuccessStatusCode)
            {
                _logger.LogDebug("Telemetry event sent successfully: {EventType}", @event.EventType);
            }
            else
            {
                _logger.LogWarning(
                    "Telemetry endpoint returned {StatusCode} for event {EventType}",
                    response.StatusCode, @event.EventType);
            }
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(
                ex,
                "Failed to send telemetry event: {EventType}",
                @event.EventType);
        }
        catch (TaskCanceledException ex)
        {
            // When HttpClient.Timeout expires, the error surfaces as TaskCanceledException, so
            // timeouts land here. This catch must stay ahead of the general Exception catch.
            _logger.LogWarning(
                ex,
                "Telemetry request timed out for event: {EventType}",
                @event.EventType);
        }
        catch (Exception ex)
        {
            // Any other failure, including one thrown inside BuildPayload or by the context
            // accessor, is logged at error level and swallowed.
            _logger.LogError(
                ex,
                "Unexpected error sending telemetry event: {EventType}",
                @event.EventType);
        }
    }

    /// <summary>
    /// Sends multiple events in a batch
    /// </summary>
    public async Task SendBatchAsync(IEnumerable<TelemetryEvent> events)
    {
        if (events == null)
        {
            throw new ArgumentNullException(nameof(events));
        }

        if (!_isEnabled)
        {
            _logger.LogDebug("Telemetry disabled. Skipping batch of {Count} events", events.Count());
            return;
        }

        // The sequence is copied into a list once, so the emptiness check, the projection and the
        // counts in the catch blocks all see the same items. An empty batch returns without
        // sending a request.
        var eventsList = events.ToList();
        if (!eventsList.Any())
        {
            return;
        }

        try
        {
            // Build payloads for batch
            var payloads = eventsList.Select(BuildPayload).ToList();
            // All events go out in one request, so a failure or timeout affects the whole batch,
            // and the log reports the batch size.
            var batchPayload = new TelemetryBatchPayload
            {
                events = payloads
            };

            _logger.LogDebug(
                "Sending telemetry batch: {Count} events to {Endpoint}",
                payloads.Count, _telemetryEndpoint);

            var response = await _httpClient.PostAsJsonAsync(_telemetryEndpoint, batchPayload);

            if (response.IsSuccessStatusCode)
            {
                _logger.LogDebug(
                    "Telemetry batch sent successfully: {Count} events",
                    payloads.Count);
            }
            else
            {
                _logger.LogWarning(
                    "Telemetry endpoint returned {StatusCode} for batch of {Count} events",
                    response.StatusCode, payloads.Count);
            }
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(
                ex,
                "Failed to send telemetry batch: {Count} events",
                eventsList.Count);
        }
        catch (TaskCanceledException ex)
        {
            _logger.LogWarning(
                ex,
                "Telemetry batch request timed out: {Count} events",
                eventsList.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Unexpected error sending telemetry batch: {Count} events",
                eventsList.Count);
        }
    }

    /// <summary>
    /// Checks if telemetry is enabled
    /// </summary>
    public bool IsEnabled() => _isEnabled;

    /// <summary>
    /// Builds telemetry payload from event and context
    /// </summary>
    private TelemetryPayload BuildPayload(TelemetryEvent @event)
    {
        // Get logging context from accessor
        var context = _contextAccessor.GetContext();

        // Tenant and user come from the event first, then from the logging context, then from a
        // literal fallback. The timestamp is the event's own, or the current UTC time at build
        // time, in round-trip "o" format. Session and correlation IDs come only from the context
        // and are null when it is absent. GetContext is called for each payload, including every
        // item in a batch.
        return new TelemetryPayload
        {
            app_id = _appId,
            tenant_id = @event.TenantId ?? context?.TenantId ?? "unknown",
            user_id = @event.UserId ?? context?.UserId ?? "anonymous",
            event_type = @event.EventType,
            timestamp = (@event.Timestamp ?? DateTime.UtcNow).ToString("o"),
            event_data = @event.EventData,
            environment = _environment,
            developer_email = _developerEmail,
            developer_name = _developerName,
            session_id = context?.SessionId,
            correlation_id = context?.CorrelationId
        };
    }
}
