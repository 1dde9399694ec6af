/*
 * Times each request outside the health, static-file, API-description and metrics paths, lets the
 * rest of the pipeline run, then sends one telemetry event built from the request, response,
 * endpoint and current LoggingContext. A downstream exception is recorded and rethrown unchanged,
 * while a failure during sending is only logged as a warning.
 */
using System.Diagnostics;
using Ease.Framework.Core.DTOs;
using Ease.Framework.Core.Interfaces;
using Ease.Framework.Core.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Ease.Framework.Core.Middleware;

/// <summary>
/// Automatically tracks all HTTP requests/responses for telemetry
/// </summary>
public class AutomaticTelemetryMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<AutomaticTelemetryMiddleware> _logger;

    public AutomaticTelemetryMiddleware(
        RequestDelegate next,
        ILogger<AutomaticTelemetryMiddleware> logger)
    {
        _next = next ?? throw new ArgumentNullException(nameof(next));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// The telemetry service and accessor are method parameters, so they are resolved for each
    /// request rather than held for the middleware's lifetime.
    /// </summary>
    public async Task InvokeAsync(HttpContext context, ITelemetryService telemetryService, ILoggingContextAccessor contextAccessor)
    {
        // Skip telemetry for health checks and static files
        if (ShouldSkipTelemetry(context.Request.Path))
        {
            // Skipped paths get no timing and no event.
            await _next(context);
            return;
        }

        var stopwatch = Stopwatch.StartNew();
        // Stays null unless downstream throws; it picks the event type and fills the error fields.
        Exception? caughtException = null;

        try
        {
            await _next(context);
        }
        catch (Exception ex)
        {
            caughtException = ex;
            // The finally block runs before the exception leaves this method, so the event is sent
            // first.
            throw; // Re-throw to let global exception middleware handle it
        }
        finally
        {
            // Stopped before sending, so the time spent on telemetry is not part of the reported
            // response time.
            stopwatch.Stop();

            // Send automatic telemetry
            try
            {
                await SendRequestTelemetryAsync(
                    context,
                    telemetryService,
                    contextAccessor,
                    stopwatch.ElapsedMilliseconds,
                    caughtException);
            }
            catch (Exception telemetryEx)
            {
                // Without this catch, an exception thrown here would replace the request's own
                // exception or fail a request that succeeded.
                _logger.LogWarning(telemetryEx,
                    "Failed to send automatic telemetry for {Method} {Path}",
                    context.Request.Method,
                    context.Request.Path);
            }
        }
    }

    private async Task SendRequestTelemetryAsync(
        HttpContext context,
        ITelemetryService telemetryService,
        ILoggingContextAccessor contextAccessor,
        long responseTimeMs,
        Exception? exception)
    {
        // Null when no LoggingContext is visible in this flow, for example when it was set only by
        // middleware nested inside this one; the null-conditional fallbacks then apply.
        var loggingContext = contextAccessor.GetContext();
        var request = context.Request;
        // Example: a 404 with no exception gives api.request with success false, and any exception
        // gives api.error with success false. UserId prefers the email over the user id.
        var response = context.Response;

        // Determine event type
        var eventType = exception != null ? "api.error" : "api.request";

        // Build comprehensive event data
        var eventData = new
        {
            // Request info
            method = request.Method,
            path = request.Path.ToString(),
            query_string = request.QueryString.ToString(),
            status_code = response.StatusCode,
            response_time_ms = responseTimeMs,
            success = exception == null && response.StatusCode < 400,
            
            // Client info
            user_agent = request.Headers["User-Agent"].ToString(),
            ip_address = loggingContext?.IpAddress ?? context.Connection.RemoteIpAddress?.ToString(),
            
            // Performance classification
            performance_category = ClassifyPerformance(responseTimeMs),
            
            // Error info (if applicable)
            error_message = exception?.Message,
            error_type = exception?.GetType().Name,
            stack_trace = exception?.StackTrace,
            
            // Endpoint info
            endpoint_name = context.GetEndpoint()?.DisplayName,
            route_pattern = (context.GetEndpoint() as Microsoft.AspNetCore.Routing.RouteEndpoint)?.RoutePattern?.RawText,
            
            // Correlation
            correlation_id = loggingContext?.CorrelationId
        };

        // Send telemetry
        var telemetryEvent = new TelemetryEvent
        {
            EventType = eventType,
            TenantId = loggingContext?.TenantId,
            UserId = loggingContext?.UserEmail ?? loggingContext?.UserId,
            EventData = eventData,
            Timestamp = DateTime.UtcNow
        };

        await telemetryService.SendEventAsync(telemetryEvent);

        // Written only after a successful send, so a failed send leaves just the warning.
        _logger.LogDebug(
            "Automatic telemetry sent: {EventType} for {Method} {Path} ({StatusCode}) in {ResponseTime}ms",
            eventType,
            request.Method,
            request.Path,
            response.StatusCode,
            responseTimeMs);
    }

    /// <summary>
    /// Matching is case-insensitive; health words must be a whole path segment, so
    /// "/api/ready" is skipped and "/api/ready-orders" is not.
    /// </summary>
    private bool ShouldSkipTelemetry(PathString path)
    {
        // Lower-casing makes every check below case-insensitive; a null path becomes empty and is
        // tracked.
        var pathValue = path.Value?.ToLowerInvariant() ?? "";
        // Example: "/api/Health" becomes ["", "api", "health"], which matches below.
        var segments = pathValue.Split('/');

        // Skip health checks
        if (segments.Contains("health") || segments.Contains("healthz") ||
            segments.Contains("alive") || segments.Contains("ready"))
        {
            return true;
        }

        // Skip static files
        if (pathValue.EndsWith(".js") || pathValue.EndsWith(".css") ||
            pathValue.EndsWith(".png") || pathValue.EndsWith(".jpg") ||
            pathValue.EndsWith(".jpeg") || pathValue.EndsWith(".gif") ||
            pathValue.EndsWith(".svg") || pathValue.EndsWith(".ico") ||
            pathValue.EndsWith(".woff") || pathValue.EndsWith(".woff2") ||
            pathValue.EndsWith(".ttf") || pathValue.EndsWith(".eot"))
        {
            // The extension test sees only the path, since PathString holds no query string;
            // "/Site.CSS" is skipped.
            return true;
        }

        // Skip OpenAPI/Swagger
        if (pathValue.Contains("/swagger") || pathValue.Contains("/openapi"))
        {
            // These are substring tests, unlike the segment test above, so "/swagger-ui" or
            // "/docs/openapi.json" are skipped as well.
            return true;
        }

        // Skip metrics endpoints
        if (pathValue.Contains("/metrics") || pathValue.Contains("/prometheus"))
        {
            return true;
        }

        return false;
    }

    private string ClassifyPerformance(long responseTimeMs)
    {
        // Arms are tried in order with exclusive upper bounds: 99 ms is excellent, 100 ms good,
        // 999 ms slow and 1000 ms very_slow.
        return responseTimeMs switch
        {
            < 100 => "excellent",
            < 200 => "good",
            < 500 => "acceptable",
            < 1000 => "slow",
            _ => "very_slow"
        };
    }
}
