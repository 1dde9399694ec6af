/*
 * Catches any exception thrown further down the pipeline and turns it into a JSON error response.
 * The handler logs it inside a scope of LoggingContext fields when one is visible. It then sends
 * an EXCEPTION telemetry event, maps the exception type to a status code, error code and message,
 * and writes a StandardResponse carrying the correlation id. The development flag decides whether
 * messages, stack traces and details reach the client and telemetry, and whether the JSON is
 * indented. If the response has already started, the exception is rethrown instead of written.
 */
using System.Text.Json;
using Ease.Framework.Core.DTOs;
using Ease.Framework.Core.Exceptions;
using Ease.Framework.Core.Interfaces;
using Ease.Framework.Core.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Ease.Framework.Core.Middleware;

/// <summary>
/// Global exception handling middleware that catches all unhandled exceptions,
/// logs them with full context, sends telemetry, and returns standardized error responses
/// </summary>
public class GlobalExceptionMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<GlobalExceptionMiddleware> _logger;
    private readonly ILoggingContextAccessor _contextAccessor;
    /// <summary>
    /// Defaults to false, so unless a caller passes true, clients get generic messages and no
    /// details or stack traces.
    /// </summary>
    private readonly bool _isDevelopment;

    public GlobalExceptionMiddleware(
        RequestDelegate next,
        ILogger<GlobalExceptionMiddleware> logger,
        ILoggingContextAccessor contextAccessor,
        bool isDevelopment = false)
    {
        // Null dependencies fail at construction.
        _next = next ?? throw new ArgumentNullException(nameof(next));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _contextAccessor = contextAccessor ?? throw new ArgumentNullException(nameof(contextAccessor));
        _isDevelopment = isDevelopment;
    }

    /// <summary>
    /// The telemetry service is resolved per request as a method parameter, while the accessor is
    /// held from construction.
    /// </summary>
    public async Task InvokeAsync(HttpContext context, ITelemetryService telemetryService)
    {
        try
        {
            await _next(context);
        }
        catch (Exception exception)
        {
            // Unless the response has started, the exception is swallowed here and turned into a
            // JSON response, so middleware outside this one sees a normal completion.
            await HandleExceptionAsync(context, exception, telemetryService);
        }
    }

    private async Task HandleExceptionAsync(
        HttpContext context,
        Exception exception,
        ITelemetryService telemetryService)
    {
        // May be null; every later use of its fields is null-conditional. With no id from either
        // source, the log and response carry "unknown".
        var loggingContext = _contextAccessor.GetContext();
        // The accessor's context is cleared once LoggingContextMiddleware returns, so the id it
        // keeps in HttpContext.Items is read as well.
        var correlationId = loggingContext?.CorrelationId ?? context.Items["CorrelationId"] as string ?? "unknown";

        // Log the exception with full context
        if (loggingContext != null)
        {
            // The scope attaches these fields as structured state to the entry logged inside it
            // and ends with the if block; whether they appear depends on the logging provider.
            using var scope = _logger.BeginScope(new
            {
                AppId = loggingContext.AppId,
                TenantId = loggingContext.TenantId,
                UserId = loggingContext.UserId,
                SessionId = loggingContext.SessionId,
                CorrelationId = loggingContext.CorrelationId
            });

            _logger.LogError(exception,
                "Unhandled exception occurred. CorrelationId: {CorrelationId}, Path: {Path}, Method: {Method}",
                correlationId, context.Request.Path, context.Request.Method);
        }
        else
        {
            // Same message as above, only without the scope.
            _logger.LogError(exception,
                "Unhandled exception occurred. CorrelationId: {CorrelationId}, Path: {Path}, Method: {Method}",
                correlationId, context.Request.Path, context.Request.Method);
        }

        // Send telemetry event
        try
        {
            // Telemetry goes out before the response is written. If AutomaticTelemetryMiddleware
            // runs inside this one, it also reports the exception as api.error, so one failure can
            // yield two events. UserId here is the id, not the email.
            await telemetryService.SendEventAsync(new TelemetryEvent
            {
                EventType = "EXCEPTION",
                TenantId = loggingContext?.TenantId,
                UserId = loggingContext?.UserId,
                EventData = new
                {
                    correlation_id = correlationId,
                    method = context.Request.Method,
                    path = context.Request.Path.ToString(),
                    exception_type = exception.GetType().Name,
                    exception_message = exception.Message,
                    stack_trace = _isDevelopment ? exception.StackTrace : null,
                    inner_exception_message = exception.InnerException?.Message
                }
            });
        }
        catch (Exception telemetryException)
        {
            // A telemetry failure still lets the error response be written.
            _logger.LogWarning(telemetryException, "Failed to send exception telemetry");
        }

        // Map exception to appropriate HTTP status code and error response
        var (statusCode, errorCode, message, details) = MapExceptionToResponse(exception);

        // Create standardized error response
        var errorResponse = new StandardResponse<object>
        {
            Success = false,
            Data = null,
            Meta = new ResponseMeta
            {
                CorrelationId = correlationId,
                Timestamp = DateTime.UtcNow
            },
            Errors = new List<ErrorDetail>
            {
                new ErrorDetail
                {
                    // Details are dropped outside development, so even EaseException details never
                    // reach a production client.
                    Code = errorCode,
                    Message = message,
                    Details = _isDevelopment ? details : null
                }
            }
        };

        // Once the response has started its status can no longer change, so the exception goes on
        // to the server, which aborts the response.
        if (context.Response.HasStarted)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(exception);

        // Write response
        context.Response.ContentType = "application/json";
        // Set only after the HasStarted check, since changing the status of a started response
        // throws.
        context.Response.StatusCode = statusCode;

        // Options are built on each call. Property names become camelCase unless a property sets
        // its own name; dictionary keys in Details are not renamed by this policy.
        var jsonResponse = JsonSerializer.Serialize(errorResponse, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = _isDevelopment
        });

        // Written as UTF-8 text; nothing in this method touches the response afterwards.
        await context.Response.WriteAsync(jsonResponse);
    }

    private (int statusCode, string errorCode, string message, Dictionary<string, object?>? details) MapExceptionToResponse(Exception exception)
    {
        // Arms are tried in order. ArgumentNullException and ArgumentOutOfRangeException derive
        // from ArgumentException and give 400, and ObjectDisposedException derives from
        // InvalidOperationException and gives 422. An EaseException keeps its own status and
        // message, with "ERROR" when it has no code. TimeoutException always gets its fixed
        // message. Anything else, such as KeyNotFoundException, gives 500, and outside development
        // only generic messages are returned.
        return exception switch
        {
            // Custom Ease Exceptions
            EaseException easeEx => (
                easeEx.StatusCode,
                easeEx.ErrorCode ?? "ERROR",
                easeEx.Message,
                easeEx.Details
            ),

            // Standard .NET Exceptions
            ArgumentException or ArgumentNullException => (
                400,
                "INVALID_ARGUMENT",
                _isDevelopment ? exception.Message : "The request contains an invalid argument.",
                new Dictionary<string, object?> { ["exceptionType"] = exception.GetType().Name }
            ),

            InvalidOperationException => (
                422,
                "INVALID_OPERATION",
                _isDevelopment ? exception.Message : "The operation is not valid in the current state.",
                new Dictionary<string, object?> { ["exceptionType"] = exception.GetType().Name }
            ),

            UnauthorizedAccessException => (
                403,
                "FORBIDDEN",
                _isDevelopment ? exception.Message : "Access to the requested resource is denied.",
                new Dictionary<string, object?> { ["exceptionType"] = exception.GetType().Name }
            ),

            TimeoutException => (
                504,
                "TIMEOUT",
                "The operation timed out",
                new Dictionary<string, object?> { ["exceptionType"] = exception.GetType().Name }
            ),

            // Generic Exception
            _ => (
                500,
                "INTERNAL_SERVER_ERROR",
                _isDevelopment ? exception.Message : "An unexpected error occurred. Please try again later.",
                new Dictionary<string, object?> 
                { 
                    ["exceptionType"] = exception.GetType().Name,
                    ["stackTrace"] = _isDevelopment ? exception.StackTrace : "Hidden in production"
                }
            )
        };
    }
}
