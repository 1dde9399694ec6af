namespace Ease.Framework.Core.DTOs;

/// <summary>
/// Standard API response wrapper
/// </summary>
/// <typeparam name="T">Response data type</typeparam>
public class StandardResponse<T>
{
    /// <summary>
    /// Whether the request was successful
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Response data (null if error)
    /// </summary>
    public T? Data { get; set; }

    /// <summary>
    /// Response metadata
    /// </summary>
    public ResponseMeta Meta { get; set; } = null!;

    /// <summary>
    /// Error details (if any)
    /// </summary>
    public List<ErrorDetail>? Errors { get; set; }

    /// <summary>
    /// Create successful response
    /// </summary>
    public static StandardResponse<T> SuccessResponse(T data, string? correlationId = null)
    {
        // The timestamp is taken in UTC at the moment the envelope is built, not when the request
        // arrived.
        return new StandardResponse<T>
        {
            Success = true,
            Data = data,
            Meta = new ResponseMeta { CorrelationId = correlationId, Timestamp = DateTime.UtcNow },
            Errors = null
        };
    }

    /// <summary>
    /// Create error response
    /// </summary>
    public static StandardResponse<T> ErrorResponse(string errorCode, string message, string? correlationId = null)
    {
        // A single error becomes a one-element list, so clients always read Errors as a list
        // whichever overload built it.
        return new StandardResponse<T>
        {
            Success = false,
            Data = default,
            Meta = new ResponseMeta { CorrelationId = correlationId, Timestamp = DateTime.UtcNow },
            Errors = new List<ErrorDetail>
            {
                new() { Code = errorCode, Message = message }
            }
        };
    }

    /// <summary>
    /// Create error response with multiple errors
    /// </summary>
    public static StandardResponse<T> ErrorResponse(List<ErrorDetail> errors, string? correlationId = null)
    {
        // The list is stored as given; a null or empty list still yields Success = false.
        return new StandardResponse<T>
        {
            Success = false,
            Data = default,
            Meta = new ResponseMeta { CorrelationId = correlationId, Timestamp = DateTime.UtcNow },
            Errors = errors
        };
    }
}

/// <summary>
/// Paginated response wrapper
/// </summary>
/// <typeparam name="T">Item type</typeparam>
public class PagedResponse<T> : StandardResponse<List<T>>
{
    /// <summary>
    /// Create paged response
    /// </summary>
    public static PagedResponse<T> Create(
        List<T> items,
        int page,
        int pageSize,
        int totalCount,
        string? correlationId = null)
    {
        // TotalPages rounds up, for example 45 items at 20 per page gives 3 pages. A pageSize of 0
        // makes the double division infinite or NaN, and the int cast of that has no meaningful
        // result; totalCount 0 gives 0 pages.
        return new PagedResponse<T>
        {
            Success = true,
            Data = items,
            Meta = new ResponseMeta
            {
                CorrelationId = correlationId,
                Timestamp = DateTime.UtcNow,
                Pagination = new PaginationMeta
                {
                    Page = page,
                    PageSize = pageSize,
                    TotalCount = totalCount,
                    TotalPages = (int)Math.Ceiling((double)totalCount / pageSize)
                }
            },
            Errors = null
        };
    }
}

/// <summary>
/// Response metadata
/// </summary>
public class ResponseMeta
{
    /// <summary>
    /// Correlation ID for distributed tracing
    /// </summary>
    public string? CorrelationId { get; set; }

    /// <summary>
    /// Response timestamp
    /// </summary>
    public DateTime Timestamp { get; set; }

    /// <summary>
    /// Pagination metadata (for paged responses)
    /// </summary>
    public PaginationMeta? Pagination { get; set; }
}

/// <summary>
/// Pagination metadata
/// </summary>
public class PaginationMeta
{
    /// <summary>
    /// Current page number (1-based)
    /// </summary>
    public int Page { get; set; }

    /// <summary>
    /// Items per page
    /// </summary>
    public int PageSize { get; set; }

    /// <summary>
    /// Total number of items across all pages
    /// </summary>
    public int TotalCount { get; set; }

    /// <summary>
    /// Total number of pages
    /// </summary>
    public int TotalPages { get; set; }

    /// <summary>
    /// Has previous page
    /// </summary>
    public bool HasPreviousPage => Page > 1;

    /// <summary>
    /// Has next page
    /// </summary>
    public bool HasNextPage => Page < TotalPages;
}

/// <summary>
/// Error detail
/// </summary>
public class ErrorDetail
{
    /// <summary>
    /// Error code
    /// </summary>
    public string? Code { get; set; }

    /// <summary>
    /// Error message
    /// </summary>
    public string? Message { get; set; }

    /// <summary>
    /// Field name (for validation errors)
    /// </summary>
    public string? Field { get; set; }

    /// <summary>
    /// Additional details
    /// </summary>
    public Dictionary<string, object>? Details { get; set; }
}

/// <summary>
/// Base DTO with audit fields
/// </summary>
public abstract class BaseDto
{
    /// <summary>
    /// Tenant identifier (automatically set)
    /// </summary>
    public string? TenantId { get; set; }

    /// <summary>
    /// Created timestamp
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Last updated timestamp
    /// </summary>
    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// Created by user ID
    /// </summary>
    public string? CreatedBy { get; set; }

    /// <summary>
    /// Updated by user ID
    /// </summary>
    public string? UpdatedBy { get; set; }
}
