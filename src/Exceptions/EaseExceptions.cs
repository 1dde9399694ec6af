/*
 * Defines a family of exceptions in which each subclass fixes an HTTP status code and a
 * machine-readable error code on the shared EaseException base, and attaches structured context
 * through WithDetail into the Details dictionary. Every base constructor creates an empty Details
 * dictionary before any subclass constructor body runs, so subclasses can write into it straight
 * away. StatusCode defaults to 500 and is overridden in each subclass constructor body.
 */
namespace Ease.Framework.Core.Exceptions;

/// <summary>
/// Base exception for EASE Framework
/// </summary>
public class EaseException : Exception
{
    /// <summary>
    /// Error code for API responses
    /// </summary>
    public string? ErrorCode { get; set; }

    /// <summary>
    /// HTTP status code to return
    /// </summary>
    public int StatusCode { get; set; } = 500;

    /// <summary>
    /// Additional error details
    /// </summary>
    public Dictionary<string, object>? Details { get; set; }

    /// <summary>
    /// This overload leaves ErrorCode null, so only the 500 default and an empty Details are set.
    /// </summary>
    public EaseException(string message) : base(message)
    {
        Details = new Dictionary<string, object>();
    }

    public EaseException(string message, string errorCode) : base(message)
    {
        ErrorCode = errorCode;
        Details = new Dictionary<string, object>();
    }

    public EaseException(string message, string errorCode, Exception innerException)
        : base(message, innerException)
    {
        ErrorCode = errorCode;
        Details = new Dictionary<string, object>();
    }

    /// <summary>
    /// Add contextual details
    /// </summary>
    public EaseException WithDetail(string key, object value)
    {
        // Indexer assignment means a repeated key replaces the earlier value instead of throwing.
        // Returning this lets calls chain. The null-forgiving operator depends on the constructors
        // having set Details, so assigning null to the public Details property first makes this
        // throw NullReferenceException.
        Details![key] = value;
        return this;
    }
}

/// <summary>
/// Validation exception - 400 Bad Request
/// </summary>
public class ValidationException : EaseException
{
    public ValidationException(string message) : base(message, "VALIDATION_ERROR")
    {
        // The status is set in the body because the base constructor runs first and would
        // otherwise leave the 500 initializer in place.
        StatusCode = 400;
    }

    public ValidationException(string message, Dictionary<string, string[]> validationErrors)
        : base(message, "VALIDATION_ERROR")
    {
        StatusCode = 400;
        // The whole field-to-messages map is stored under the single key "validationErrors" rather
        // than spread into separate Details entries.
        Details!["validationErrors"] = validationErrors;
    }
}

/// <summary>
/// Not found exception - 404 Not Found
/// </summary>
public class NotFoundException : EaseException
{
    public NotFoundException(string message) : base(message, "NOT_FOUND")
    {
        StatusCode = 404;
    }

    /// <summary>
    /// For example, ("Order", "42") yields the message "Order with ID '42' not found" plus Details
    /// resourceType=Order and resourceId=42. A call with two strings selects this overload over the
    /// single-message one.
    /// </summary>
    public NotFoundException(string resourceType, string resourceId)
        : base($"{resourceType} with ID '{resourceId}' not found", "NOT_FOUND")
    {
        StatusCode = 404;
        WithDetail("resourceType", resourceType);
        WithDetail("resourceId", resourceId);
    }
}

/// <summary>
/// Unauthorized exception - 401 Unauthorized
/// </summary>
public class UnauthorizedException : EaseException
{
    public UnauthorizedException(string message = "Authentication required")
        : base(message, "UNAUTHORIZED")
    {
        StatusCode = 401;
    }
}

/// <summary>
/// Forbidden exception - 403 Forbidden
/// </summary>
public class ForbiddenException : EaseException
{
    public ForbiddenException(string message = "You don't have permission to perform this action")
        : base(message, "FORBIDDEN")
    {
        StatusCode = 403;
    }

    /// <summary>
    /// For example, ("delete", "invoice") yields "You don't have permission to delete invoice",
    /// with both words also kept in Details.
    /// </summary>
    public ForbiddenException(string action, string resource)
        : base($"You don't have permission to {action} {resource}", "FORBIDDEN")
    {
        StatusCode = 403;
        WithDetail("action", action);
        WithDetail("resource", resource);
    }
}

/// <summary>
/// Conflict exception - 409 Conflict
/// </summary>
public class ConflictException : EaseException
{
    public ConflictException(string message) : base(message, "CONFLICT")
    {
        StatusCode = 409;
    }

    /// <summary>
    /// For example, ("User", "email", "a@b") yields "User with email 'a@b' already exists", and the
    /// three values are recorded separately.
    /// </summary>
    public ConflictException(string resourceType, string conflictingField, string conflictingValue)
        : base($"{resourceType} with {conflictingField} '{conflictingValue}' already exists", "CONFLICT")
    {
        StatusCode = 409;
        WithDetail("resourceType", resourceType);
        WithDetail("conflictingField", conflictingField);
        WithDetail("conflictingValue", conflictingValue);
    }
}

/// <summary>
/// Business rule violation - 422 Unprocessable Entity
/// </summary>
public class BusinessRuleException : EaseException
{
    /// <summary>
    /// Unlike the other subclasses, the caller's ruleCode becomes ErrorCode directly, so the code
    /// varies per rule while the status stays 422.
    /// </summary>
    public BusinessRuleException(string message, string ruleCode) : base(message, ruleCode)
    {
        StatusCode = 422;
    }
}

/// <summary>
/// Tenant violation exception - 403 Forbidden
/// </summary>
public class TenantViolationException : EaseException
{
    /// <summary>
    /// Both tenant IDs appear in the message text and again as separate Details entries.
    /// </summary>
    public TenantViolationException(string requestedTenantId, string actualTenantId)
        : base($"Tenant isolation violation: attempted to access tenant '{requestedTenantId}' but user belongs to '{actualTenantId}'",
               "TENANT_VIOLATION")
    {
        StatusCode = 403;
        WithDetail("requestedTenantId", requestedTenantId);
        WithDetail("actualTenantId", actualTenantId);
    }
}

/// <summary>
/// Database exception - 500 Internal Server Error
/// </summary>
public class DatabaseException : EaseException
{
    public DatabaseException(string message) : base(message, "DATABASE_ERROR")
    {
        StatusCode = 500;
    }

    /// <summary>
    /// The inner exception is passed through to Exception, so its stack trace stays reachable
    /// through InnerException.
    /// </summary>
    public DatabaseException(string message, Exception innerException)
        : base(message, "DATABASE_ERROR", innerException)
    {
        StatusCode = 500;
    }
}

/// <summary>
/// External service exception - 502 Bad Gateway
/// </summary>
public class ExternalServiceException : EaseException
{
    public ExternalServiceException(string serviceName, string message)
        : base($"External service '{serviceName}' failed: {message}", "EXTERNAL_SERVICE_ERROR")
    {
        StatusCode = 502;
        WithDetail("serviceName", serviceName);
    }

    /// <summary>
    /// This overload produces the same message format as the one above and also keeps the cause as
    /// InnerException.
    /// </summary>
    public ExternalServiceException(string serviceName, string message, Exception innerException)
        : base($"External service '{serviceName}' failed: {message}", "EXTERNAL_SERVICE_ERROR", innerException)
    {
        StatusCode = 502;
        WithDetail("serviceName", serviceName);
    }
}
