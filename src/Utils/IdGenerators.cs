using System.Security.Claims;
using System.Text.RegularExpressions;

namespace Ease.Framework.Core.Utils;

/// <summary>
/// Generates canonical correlation IDs for distributed operation tracing.
/// Format: corr-{unixTimestamp}-{randomString}
/// </summary>
public static class CorrelationIdGenerator
{
    /// <summary>
    /// Generate a new correlation ID.
    /// </summary>
    public static string Generate()
    {
        var unixTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Takes the first 8 hex digits of a random GUID, e.g. corr-1700000000-3f2a9c1b.
        var randomString = Guid.NewGuid().ToString("N").Substring(0, 8);
        return $"corr-{unixTimestamp}-{randomString}";
    }

    /// <summary>
    /// Generate a correlation ID as a child (sub-operation) of a parent.
    /// </summary>
    public static string GenerateChild(string parentCorrelationId)
    {
        var childSuffix = Guid.NewGuid().ToString("N").Substring(0, 8);
        // Each child appends another 8 hex digits, so IDs grow with nesting depth and still pass
        // IsValid when the root does.
        return $"{parentCorrelationId}-{childSuffix}";
    }

    /// <summary>
    /// Validate correlation ID format.
    /// </summary>
    public static bool IsValid(string correlationId)
    {
        if (string.IsNullOrWhiteSpace(correlationId))
            return false;

        // Checks the prefix only; the timestamp and random parts are not validated.
        return correlationId.StartsWith("corr-");
    }
}

/// <summary>
/// Generates session IDs for frontend session tracking.
/// </summary>
public static class SessionIdGenerator
{
    /// <summary>
    /// Generate a new session ID.
    /// </summary>
    public static string Generate()
    {
        var unixTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var uuid = Guid.NewGuid().ToString("N");
        // Uses the full 32-digit GUID, unlike correlation IDs, which keep only 8.
        return $"session-{unixTimestamp}-{uuid}";
    }
}

/// <summary>
/// Provides helpers to resolve tenant from claims.
/// </summary>
public static class TenantResolver
{
    public static string? GetTenantIdFromClaims(ClaimsPrincipal? claims)
        => claims?.FindFirst("tenant_id")?.Value;

    public static bool IsValid(string? tenantId)
    {
        if (string.IsNullOrWhiteSpace(tenantId))
            return false;

        // Letters, digits and hyphens only; an underscore or a dot fails.
        return Regex.IsMatch(tenantId, "^[a-zA-Z0-9\\-]+$");
    }
}

/// <summary>
/// Provides helpers to resolve user from claims.
/// </summary>
public static class UserResolver
{
    /// <summary>
    /// Tried in order: sub, user_id, then the WS-Federation name identifier claim; the first one
    /// present wins.
    /// </summary>
    public static string? GetUserIdFromClaims(ClaimsPrincipal? claims)
        => claims?.FindFirst("sub")?.Value ??
           claims?.FindFirst("user_id")?.Value ??
           claims?.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value;

    /// <summary>
    /// The WS-Federation email claim takes precedence over a plain email claim.
    /// </summary>
    public static string? GetUserEmailFromClaims(ClaimsPrincipal? claims)
        => claims?.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress")?.Value ??
           claims?.FindFirst("email")?.Value;

    public static string? GetSessionIdFromClaims(ClaimsPrincipal? claims)
        => claims?.FindFirst("session_id")?.Value;
}
