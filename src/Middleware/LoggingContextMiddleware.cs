using Ease.Framework.Core.Interfaces;
using Ease.Framework.Core.Models;
using Ease.Framework.Core.Utils;
using Microsoft.AspNetCore.Http;

namespace Ease.Framework.Core.Middleware;

/// <summary>
/// Middleware that extracts logging context from HTTP requests and makes it available throughout the request lifecycle
/// </summary>
public class LoggingContextMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILoggingContextAccessor _contextAccessor;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;

    public LoggingContextMiddleware(
        RequestDelegate next,
        ILoggingContextAccessor contextAccessor,
        Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        _next = next ?? throw new ArgumentNullException(nameof(next));
        _contextAccessor = contextAccessor ?? throw new ArgumentNullException(nameof(contextAccessor));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // PRIORITY 1: Check if correlation ID already set by CorrelationIdMiddleware
        var correlationId = context.Items["CorrelationId"] as string;
        
        // PRIORITY 2: Try request header with X-Correlation-ID specifically (not generic header)
        if (string.IsNullOrEmpty(correlationId))
        {
            correlationId = context.Request.Headers["X-Correlation-ID"].ToString();
        }
        
        // PRIORITY 3: Generate new one if still not found
        if (string.IsNullOrEmpty(correlationId))
        {
            correlationId = CorrelationIdGenerator.Generate();
        }
        
        // Store in HttpContext.Items for other middleware/handlers
        // BUT don't overwrite if already set by CorrelationIdMiddleware
        if (!context.Items.ContainsKey("CorrelationId"))
        {
            context.Items["CorrelationId"] = correlationId;
        }

        // Extract app_id from configuration or environment
        var appId = _configuration["AppId"] ?? 
                    _configuration["Application:Name"] ?? 
                    "unknown-app";

        // Extract tenant_id from user claims
        var tenantId = TenantResolver.GetTenantIdFromClaims(context.User);

        // Extract user_id from user claims
        var userId = UserResolver.GetUserIdFromClaims(context.User);

        // Extract user email from user claims
        var userEmail = UserResolver.GetUserEmailFromClaims(context.User);

        // Extract session_id from claims or cookies
        var sessionId = UserResolver.GetSessionIdFromClaims(context.User);
        // Claims take precedence over the cookie for the session id.
        if (string.IsNullOrEmpty(sessionId))
        {
            // Fall back to the session cookie
            sessionId = context.Request.Cookies["SessionId"];
        }

        // Extract IP address (considering proxy headers)
        var ipAddress = GetClientIpAddress(context);

        // Extract user agent
        var userAgent = context.Request.Headers["User-Agent"].ToString();

        // Get request information
        var requestPath = context.Request.Path.ToString();
        var httpMethod = context.Request.Method;

        // Create and set logging context
        var loggingContext = new LoggingContext
        {
            AppId = appId,
            TenantId = tenantId,
            UserId = userId,
            UserEmail = userEmail,
            SessionId = sessionId,
            CorrelationId = correlationId,
            IpAddress = ipAddress,
            UserAgent = userAgent,
            RequestPath = requestPath,
            HttpMethod = httpMethod
        };

        // The context is stored in an AsyncLocal, so it flows into downstream async calls made for
        // this request.
        _contextAccessor.SetContext(loggingContext);

        // Add correlation ID to response headers for downstream services
        context.Response.Headers["X-Correlation-ID"] = correlationId;

        try
        {
            await _next(context);
        }
        finally
        {
            // Clear context after request completes to avoid leakage
            _contextAccessor.ClearContext();
        }
    }

    /// <summary>
    /// Extracts the real client IP address considering proxy headers
    /// </summary>
    private string GetClientIpAddress(HttpContext context)
    {
        // Check for X-Forwarded-For header (common for load balancers/proxies)
        var forwardedFor = context.Request.Headers["X-Forwarded-For"].ToString();
        if (!string.IsNullOrEmpty(forwardedFor))
        {
            // X-Forwarded-For can contain multiple IPs, take the first one (original client)
            var ips = forwardedFor.Split(',');
            // Split always returns at least one element, so this condition is always true.
            if (ips.Length > 0)
            {
                return ips[0].Trim();
            }
        }

        // Check for X-Real-IP header
        var realIp = context.Request.Headers["X-Real-IP"].ToString();
        if (!string.IsNullOrEmpty(realIp))
        {
            return realIp;
        }

        // Fallback to remote IP address
        return context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
    }
}
