using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Ease.Framework.Core.Interfaces;
using Ease.Framework.Core.Services;

namespace Ease.Framework.Core.Base;

/// <summary>
/// Base controller providing common functionality for EASE applications
///
/// Features:
/// - Multi-tenant support (automatic tenant isolation)
/// - User context extraction
/// - Standardized API responses
/// - Error handling utilities
/// - Logging helpers
/// - Automatic telemetry tracking (v1.4.0)
///
/// All controllers in EASE apps should inherit from this class to ensure
/// consistent behavior and proper multi-tenant data isolation
/// </summary>
[ApiController]
public abstract class BaseController : ControllerBase
{
    /// <summary>
    /// These are exposed to subclasses so they can use the same context and logger as the helpers
    /// below.
    /// </summary>
    protected readonly ILoggingContextAccessor _contextAccessor;
    protected readonly ILogger _logger;
    protected readonly ITelemetryService? _telemetryService;

    protected BaseController(
        ILoggingContextAccessor contextAccessor,
        ILogger logger,
        ITelemetryService? telemetryService = null)
    {
        _contextAccessor = contextAccessor ?? throw new ArgumentNullException(nameof(contextAccessor));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Telemetry is optional; a null service makes the tracking helpers log a warning and
        // return instead of throwing.
        _telemetryService = telemetryService; // Optional for backward compatibility
    }

    // ============================================
    // CONTEXT PROPERTIES
    // ============================================

    /// <summary>
    /// Current tenant ID for multi-tenant data isolation
    /// Automatically extracted from development context or JWT token
    /// </summary>
    protected string? TenantId => _contextAccessor.GetContext()?.TenantId;

    /// <summary>
    /// Current user ID from auth token
    /// </summary>
    protected string? UserId => _contextAccessor.GetContext()?.UserId;

    /// <summary>
    /// Current correlation ID for distributed tracing
    /// </summary>
    protected string? CorrelationId => _contextAccessor.GetContext()?.CorrelationId;

    /// <summary>
    /// Current session ID
    /// </summary>
    protected string? SessionId => _contextAccessor.GetContext()?.SessionId;

    /// <summary>
    /// Current application ID
    /// </summary>
    protected string? AppId => _contextAccessor.GetContext()?.AppId;

    // ============================================
    // RESPONSE HELPERS
    // ============================================

    /// <summary>
    /// Return a successful response with data
    /// </summary>
    /// <typeparam name="T">Data type</typeparam>
    /// <param name="data">Response data</param>
    /// <returns>Standardized success response with 200 OK status</returns>
    protected IActionResult Success<T>(T data)
    {
        // Every response helper stamps the envelope with the current correlation ID, which is null
        // when no context exists.
        var response = DTOs.StandardResponse<T>.SuccessResponse(data, CorrelationId);
        return Ok(response);
    }

    /// <summary>
    /// Return a successful response without data
    /// </summary>
    /// <returns>Standardized success response with 200 OK status</returns>
    protected IActionResult Success(string message = "Operation completed successfully")
    {
        // The message is wrapped in an anonymous object, so clients read it from data.message.
        var response = DTOs.StandardResponse<object>.SuccessResponse(new { message }, CorrelationId);
        return Ok(response);
    }

    /// <summary>
    /// Return a created response (201)
    /// </summary>
    /// <typeparam name="T">Data type</typeparam>
    /// <param name="data">Created resource</param>
    /// <param name="location">Optional location header for created resource</param>
    /// <returns>Standardized created response with 201 Created status</returns>
    protected IActionResult Created<T>(T data, string? location = null)
    {
        var response = DTOs.StandardResponse<T>.SuccessResponse(data, CorrelationId);

        if (!string.IsNullOrEmpty(location))
        {
            // A non-empty location is sent as the Location header of the 201 response.
            return base.Created(location, response);
        }

        return StatusCode(201, response);
    }

    /// <summary>
    /// Return a no content response (204)
    /// </summary>
    /// <returns>204 No Content status</returns>
    protected new IActionResult NoContent()
    {
        // This hides the ControllerBase method of the same name and returns a bare 204 with no
        // envelope.
        return StatusCode(204);
    }

    /// <summary>
    /// Return a paginated response
    /// </summary>
    /// <typeparam name="T">Item type</typeparam>
    /// <param name="items">List of items for current page</param>
    /// <param name="page">Current page number (1-based)</param>
    /// <param name="pageSize">Items per page</param>
    /// <param name="totalCount">Total number of items across all pages</param>
    /// <returns>Standardized paginated response with metadata</returns>
    protected IActionResult Paged<T>(List<T> items, int page, int pageSize, int totalCount)
    {
        var response = DTOs.PagedResponse<T>.Create(items, page, pageSize, totalCount, CorrelationId);
        return Ok(response);
    }

    /// <summary>
    /// Return a bad request response (400)
    /// </summary>
    /// <param name="message">Error message</param>
    /// <param name="errorCode">Machine-readable error code</param>
    /// <returns>Standardized error response with 400 status</returns>
    protected IActionResult BadRequest(string message, string errorCode = "BAD_REQUEST")
    {
        // Each error helper returns the envelope with Success false and a single error entry. The
        // status code is set explicitly instead of using the ControllerBase helpers so the body
        // keeps this shape.
        var response = DTOs.StandardResponse<object>.ErrorResponse(errorCode, message, CorrelationId);
        return StatusCode(400, response);
    }

    /// <summary>
    /// Return an unauthorized response (401)
    /// </summary>
    /// <param name="message">Error message</param>
    /// <returns>Standardized error response with 401 status</returns>
    protected IActionResult Unauthorized(string message = "Authentication required")
    {
        var response = DTOs.StandardResponse<object>.ErrorResponse("UNAUTHORIZED", message, CorrelationId);
        return StatusCode(401, response);
    }

    /// <summary>
    /// Return a forbidden response (403)
    /// </summary>
    /// <param name="message">Error message</param>
    /// <returns>Standardized error response with 403 status</returns>
    protected IActionResult Forbidden(string message = "You don't have permission to perform this action")
    {
        var response = DTOs.StandardResponse<object>.ErrorResponse("FORBIDDEN", message, CorrelationId);
        return StatusCode(403, response);
    }

    /// <summary>
    /// Return a not found response (404)
    /// </summary>
    /// <param name="message">Error message</param>
    /// <returns>Standardized error response with 404 status</returns>
    protected IActionResult NotFound(string message = "Resource not found")
    {
        var response = DTOs.StandardResponse<object>.ErrorResponse("NOT_FOUND", message, CorrelationId);
        return StatusCode(404, response);
    }

    /// <summary>
    /// Return a conflict response (409)
    /// </summary>
    /// <param name="message">Error message</param>
    /// <returns>Standardized error response with 409 status</returns>
    protected IActionResult Conflict(string message)
    {
        var response = DTOs.StandardResponse<object>.ErrorResponse("CONFLICT", message, CorrelationId);
        return StatusCode(409, response);
    }

    /// <summary>
    /// Return an unprocessable entity response (422)
    /// </summary>
    /// <param name="message">Error message</param>
    /// <param name="errorCode">Machine-readable error code</param>
    /// <returns>Standardized error response with 422 status</returns>
    protected IActionResult UnprocessableEntity(string message, string errorCode)
    {
        var response = DTOs.StandardResponse<object>.ErrorResponse(errorCode, message, CorrelationId);
        return StatusCode(422, response);
    }

    /// <summary>
    /// Return an internal server error response (500)
    /// </summary>
    /// <param name="message">Error message</param>
    /// <returns>Standardized error response with 500 status</returns>
    protected IActionResult InternalServerError(string message = "An unexpected error occurred")
    {
        var response = DTOs.StandardResponse<object>.ErrorResponse("INTERNAL_SERVER_ERROR", message, CorrelationId);
        return StatusCode(500, response);
    }

    // ============================================
    // LOGGING HELPERS
    // ============================================

    /// <summary>
    /// Log with automatic context enrichment
    /// The current app, tenant, user, session and correlation IDs are attached as a logging scope.
    ///
    /// Example usage:
    ///   LogInfo("User logged in successfully");
    ///   LogInfo("User {Action} completed", "login");
    ///   LogError(ex, "Failed to create organisation for {Email}", email);
    /// </summary>
    /// <param name="level">Log level</param>
    /// <param name="message">Log message template with {placeholders}</param>
    /// <param name="args">Arguments for message template</param>
    protected void LogWithContext(LogLevel level, string message, params object[] args)
    {
        // The context is read once and used for every scope field, so all fields describe the same
        // request.
        var context = _contextAccessor.GetContext();

        // The scope is disposed as soon as the message is written, so the context fields attach
        // only to this log entry.
        using (_logger.BeginScope(new
        {
            AppId = context?.AppId,
            TenantId = context?.TenantId,
            UserId = context?.UserId,
            SessionId = context?.SessionId,
            CorrelationId = context?.CorrelationId
        }))
        {
            _logger.Log(level, message, args);
        }
    }

    protected void LogInfo(string message, params object[] args)
    {
        LogWithContext(LogLevel.Information, message, args);
    }

    protected void LogWarning(string message, params object[] args)
    {
        LogWithContext(LogLevel.Warning, message, args);
    }

    protected void LogError(string message, params object[] args)
    {
        LogWithContext(LogLevel.Error, message, args);
    }

    protected void LogError(Exception ex, string message, params object[] args)
    {
        var context = _contextAccessor.GetContext();

        using (_logger.BeginScope(new
        {
            AppId = context?.AppId,
            TenantId = context?.TenantId,
            UserId = context?.UserId,
            SessionId = context?.SessionId,
            CorrelationId = context?.CorrelationId
        }))
        {
            // This repeats the scope from LogWithContext because the exception must be passed
            // separately to the logger.
            _logger.LogError(ex, message, args);
        }
    }

    // ============================================
    // TELEMETRY HELPERS (v1.4.0)
    // ============================================

    /// <summary>
    /// Track a custom business event
    ///
    /// Note: Automatic HTTP request tracking is now enabled by default via AutomaticTelemetryMiddleware.
    /// Use TrackEventAsync only for custom business events like:
    /// - Payment processed
    /// - User subscribed
    /// - Order completed
    /// - Document generated
    ///
    /// Example usage:
    ///   await TrackEventAsync("payment.processed", new
    ///   {
    ///       amount = 100.00,
    ///       currency = "USD",
    ///       paymentMethod = "stripe"
    ///   });
    /// </summary>
    /// <param name="eventType">Event type identifier (e.g., "payment.processed", "user.subscribed")</param>
    /// <param name="eventData">Event data object</param>
    protected async Task TrackEventAsync(string eventType, object eventData)
    {
        // A missing telemetry service is logged as a warning rather than thrown, so business
        // actions do not fail because tracking is off.
        if (_telemetryService == null)
        {
            LogWarning("TelemetryService not injected. Cannot track custom event: {EventType}", eventType);
            return;
        }

        // Any exception from SendEventAsync reaches the calling action; nothing here catches it.
        await _telemetryService.SendEventAsync(new TelemetryEvent
        {
            EventType = eventType,
            EventData = eventData,
            Timestamp = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Track successful operation
    /// </summary>
    /// <param name="action">Action name (e.g., "organisation.created")</param>
    /// <param name="metadata">Optional metadata</param>
    protected async Task TrackSuccessAsync(string action, object? metadata = null)
    {
        // A null metadata argument is replaced with an empty object, so the event data is never
        // null.
        await TrackEventAsync($"{action}.success", metadata ?? new { });
    }

    /// <summary>
    /// Track failed operation
    /// </summary>
    /// <param name="action">Action name</param>
    /// <param name="error">Error description</param>
    /// <param name="metadata">Optional metadata</param>
    protected async Task TrackErrorAsync(string action, string error, object? metadata = null)
    {
        // The error text and the caller's metadata are nested in a new object, so metadata appears
        // under its own property and may be null.
        await TrackEventAsync($"{action}.error", new
        {
            error,
            metadata
        });
    }
}
