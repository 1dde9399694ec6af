using Ease.Framework.Core.Services;
using Ease.Framework.Core.Workflows.Base;
using Ease.Framework.Core.Workflows.Context;
using Ease.Framework.Core.Workflows.Exceptions;
using Ease.Framework.Core.Workflows.Registry;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;

namespace Ease.Framework.Core.Workflows.Client;

/// <summary>
///     Client for starting and managing workflows programmatically.
///     Inject this into your Controllers, Services, or Use Cases.
/// </summary>
// ReSharper disable once ClassNeverInstantiated.Global
public class WorkflowClient : IDisposable
{
    private readonly ILoggerFactory? _loggerFactory;
    private readonly ILogger<WorkflowClient>? _logger;
    private readonly WorkflowClientOptions _options;
    private readonly ITelemetryService? _telemetryService;
    private HttpClient? _httpClient;
    private bool _connected;
    private bool _disposed;

    public WorkflowClient(
        WorkflowClientOptions options,
        ILoggerFactory? loggerFactory = null)
    {
        // Options are required. A null loggerFactory leaves _logger null, and every log call uses
        // ?. so logging is then silently skipped.
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _loggerFactory = loggerFactory;
        _logger = loggerFactory?.CreateLogger<WorkflowClient>();
    }

    public WorkflowClient(
        WorkflowClientOptions options,
        ILoggerFactory? loggerFactory,
        ITelemetryService? telemetryService)
        : this(options, loggerFactory)
    {
        // A null telemetryService makes TrackClientEventAsync return without sending anything.
        _telemetryService = telemetryService;
    }

    /// <summary>
    ///     Gets the Temporal namespace for the current app in this environment.
    /// </summary>
    public string Namespace => $"app-{_options.AppId}";

    /// <summary>
    ///     Gets whether the client is connected.
    /// </summary>
    public bool IsConnected => _connected;

    /// <summary>
    ///     Dispose of resources.
    /// </summary>
    public void Dispose()
    {
        // Repeated calls are harmless; only the first one changes state.
        if (!_disposed)
        {
            _connected = false;
            _disposed = true;
            _httpClient?.Dispose();
            _httpClient = null;
        }
    }

    /// <summary>
    ///     Connect to the Temporal server.
    /// </summary>
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // Null or empty URLs are rejected before any attempt. A whitespace-only URL passes this
        // check.
        if (string.IsNullOrEmpty(_options.TemporalUrl))
            throw new WorkflowNotConfiguredException(_options.TemporalUrl);

        try
        {
            // Waits for results are bounded by the callers' timeouts, not by the HTTP client.
            _httpClient ??= new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            (await _httpClient.GetAsync($"{_options.TemporalUrl.TrimEnd('/')}/api/health", cancellationToken)).EnsureSuccessStatusCode();
            _connected = true;
            _logger?.LogInformation(
                "Connected to Temporal at {Url}, namespace: {Namespace}",
                _options.TemporalUrl, Namespace);
        }
        catch (Exception ex)
        {
            // The flag is reset and every failure is wrapped, including cancellation through the
            // token. Callers therefore see WorkflowConnectionException rather than
            // OperationCanceledException.
            _connected = false;
            throw new WorkflowConnectionException(_options.TemporalUrl, ex);
        }
    }

    /// <summary>
    ///     Disconnect from the Temporal server.
    /// </summary>
    public Task DisconnectAsync()
    {
        // This only clears the flag; no server call is made, and the next operation reconnects.
        _connected = false;
        _logger?.LogInformation("Disconnected from Temporal");
        return Task.CompletedTask;
    }

    /// <summary>
    ///     Start a workflow and return its ID.
    /// </summary>
    /// <param name="workflowType">Workflow name from WorkflowRegistry.GetNames()</param>
    /// <param name="tenantSlug">Tenant identifier for multi-tenancy</param>
    /// <param name="input">Input parameters for the workflow</param>
    /// <param name="workflowId">
    ///     Optional: Custom workflow ID. If not provided, auto-generated as
    ///     {tenantSlug}:{workflowType}:{guid}
    /// </param>
    /// <param name="correlationId">Optional: For distributed tracing</param>
    /// <param name="userId">Optional: User who initiated the workflow</param>
    /// <param name="timeout">Optional: Workflow execution timeout</param>
    /// <param name="taskQueue">Optional: Override default task queue</param>
    /// <param name="metadata">Optional: Additional metadata</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>The workflow ID</returns>
    public async Task<string> StartWorkflowAsync(
        string workflowType,
        string tenantSlug,
        Dictionary<string, object?> input,
        string? workflowId = null,
        string? correlationId = null,
        string? userId = null,
        TimeSpan? timeout = null,
        string? taskQueue = null,
        Dictionary<string, object?>? metadata = null,
        CancellationToken cancellationToken = default)
    {
        // The connection is ensured before the registry check, so even an unregistered type fails
        // with a configuration error when no URL is set.
        await EnsureConnectedAsync(cancellationToken);

        // Verify workflow type is registered
        if (!WorkflowRegistry.IsRegistered(workflowType))
            throw new WorkflowRegistryException(workflowType, WorkflowRegistry.GetNames());

        // Generate workflow ID if not provided
        workflowId ??= GenerateWorkflowId(tenantSlug, workflowType);

        // Generate correlation ID if not provided
        correlationId ??= Guid.NewGuid().ToString();

        // Create context
        var context = new EaseWorkflowContext(
            tenantSlug,
            correlationId,
            userId,
            _options.AppId,
            metadata);

        // Inject context into input
        var enrichedInput = WorkflowContextHelper.InjectContext(input, context);

        // Get task queue
        var registryMetadata = WorkflowRegistry.GetMetadata(workflowType);
        // The task queue is chosen in this order: the explicit taskQueue argument, then the
        // registry's TaskQueue for the type, then "ease_{workflowType}". For example, type
        // "invoice" with no override and no registry queue gives "ease_invoice".
        var queue = taskQueue ?? registryMetadata?.TaskQueue ?? $"ease_{workflowType}";

        try
        {
            await SendAsync(HttpMethod.Post, "workflows", new Dictionary<string, object?>
            {
                ["workflow_type"] = workflowType,
                ["workflow_id"] = workflowId,
                ["task_queue"] = queue,
                ["tenant_slug"] = tenantSlug,
                ["correlation_id"] = correlationId,
                ["input"] = enrichedInput
            }, cancellationToken);

            _logger?.LogInformation(
                "Started workflow {WorkflowType}: {WorkflowId} (tenant: {TenantSlug}, correlation: {CorrelationId})",
                workflowType, workflowId, tenantSlug, correlationId);

            // Track workflow start
            _ = TrackClientEventAsync("workflow.client.start", new Dictionary<string, object>
            {
                ["workflow_id"] = workflowId,
                ["workflow_type"] = workflowType,
                ["tenant_slug"] = tenantSlug,
                ["correlation_id"] = correlationId
            }, tenantSlug, userId);

            return workflowId;
        }
        catch (Exception ex)
        {
            // Track workflow start failure
            _ = TrackClientEventAsync("workflow.client.start_failed", new Dictionary<string, object>
            {
                ["workflow_type"] = workflowType,
                ["tenant_slug"] = tenantSlug,
                ["exception_type"] = ex.GetType().Name,
                ["exception_message"] = ex.Message
            }, tenantSlug, userId);

            _logger?.LogError(ex, "Failed to start workflow {WorkflowType}", workflowType);
            // A bare throw keeps the original stack trace after the failure has been tracked and
            // logged.
            throw;
        }
    }

    /// <summary>
    ///     Send a signal to a running workflow.
    /// </summary>
    public async Task SignalWorkflowAsync(
        string workflowId,
        string signalName,
        Dictionary<string, object?>? data = null,
        string? tenantSlug = null,
        string? userId = null,
        CancellationToken cancellationToken = default)
    {
        await EnsureConnectedAsync(cancellationToken);

        try
        {
            await SendAsync(HttpMethod.Post, $"{WorkflowPath(workflowId)}/signals/{Uri.EscapeDataString(signalName)}", data ?? new Dictionary<string, object?>(), cancellationToken);

            _logger?.LogInformation(
                "Sent signal '{SignalName}' to workflow {WorkflowId}",
                signalName, workflowId);

            // Track signal send
            _ = TrackClientEventAsync("workflow.client.signal", new Dictionary<string, object>
            {
                ["workflow_id"] = workflowId,
                ["signal_name"] = signalName
            }, tenantSlug, userId);
        }
        catch (Exception ex)
        {
            throw new WorkflowSignalException(workflowId, signalName, ex.Message);
        }
    }

    /// <summary>
    ///     Send a signal to a running workflow with object data.
    /// </summary>
    public async Task SignalWorkflowAsync(
        string workflowId,
        string signalName,
        object? data,
        string? tenantSlug = null,
        string? userId = null,
        CancellationToken cancellationToken = default)
    {
        // A null argument becomes an empty dictionary. A Dictionary<string, object?> is passed on
        // as the same instance. Any other object is flattened into its public properties by name.
        var dict = ObjectToDictionary(data);
        await SignalWorkflowAsync(workflowId, signalName, dict, tenantSlug, userId, cancellationToken);
    }

    /// <summary>
    ///     Query a running workflow's current state.
    /// </summary>
    public async Task<Dictionary<string, object?>> QueryWorkflowAsync(
        string workflowId,
        string queryName = "get_status",
        CancellationToken cancellationToken = default)
    {
        await EnsureConnectedAsync(cancellationToken);

        try
        {
            return await SendAsync<Dictionary<string, object?>>(HttpMethod.Get, $"{WorkflowPath(workflowId)}/queries/{Uri.EscapeDataString(queryName)}", cancellationToken);
        }
        catch (Exception)
        {
            throw new WorkflowNotFoundException(workflowId, "query");
        }
    }

    /// <summary>
    ///     Cancel a running workflow.
    /// </summary>
    public async Task CancelWorkflowAsync(
        string workflowId,
        string? reason = null,
        CancellationToken cancellationToken = default)
    {
        await EnsureConnectedAsync(cancellationToken);

        try
        {
            await SendAsync(HttpMethod.Post, $"{WorkflowPath(workflowId)}/cancel", new Dictionary<string, object?> { ["reason"] = reason }, cancellationToken);

            _logger?.LogInformation(
                "Cancelled workflow {WorkflowId}: {Reason}",
                workflowId, reason ?? "No reason provided");
        }
        catch (Exception)
        {
            throw new WorkflowNotFoundException(workflowId, "cancel");
        }
    }

    /// <summary>
    ///     Wait for a workflow to complete and return its result.
    /// </summary>
    public async Task<WorkflowResult> WaitForResultAsync(
        string workflowId,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        await EnsureConnectedAsync(cancellationToken);

        try
        {
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            if (timeout.HasValue)
                wait.CancelAfter(timeout.Value);
            return await SendAsync<WorkflowResult>(HttpMethod.Get, $"{WorkflowPath(workflowId)}/result", wait.Token);
        }
        catch (OperationCanceledException)
        {
            // When no timeout was passed, the exception reports 0 seconds.
            throw new WorkflowTimeoutException(workflowId, "wait_for_result", timeout?.TotalSeconds ?? 0);
        }
        catch (Exception)
        {
            throw new WorkflowNotFoundException(workflowId, "wait");
        }
    }

    /// <summary>
    ///     Get the status of a workflow.
    /// </summary>
    public async Task<WorkflowStatusInfo> GetWorkflowStatusAsync(
        string workflowId,
        CancellationToken cancellationToken = default)
    {
        await EnsureConnectedAsync(cancellationToken);

        try
        {
            return await SendAsync<WorkflowStatusInfo>(HttpMethod.Get, WorkflowPath(workflowId), cancellationToken);
        }
        catch (Exception)
        {
            throw new WorkflowNotFoundException(workflowId, "describe");
        }
    }

    /// <summary>
    ///     List workflows for a tenant.
    /// </summary>
    public async Task<IReadOnlyList<WorkflowStatusInfo>> ListWorkflowsAsync(
        string? tenantSlug = null,
        string? workflowType = null,
        string? status = null,
        int limit = 100,
        CancellationToken cancellationToken = default)
    {
        await EnsureConnectedAsync(cancellationToken);
        var query = $"tenant={Uri.EscapeDataString(tenantSlug ?? "")}&type={Uri.EscapeDataString(workflowType ?? "")}&status={Uri.EscapeDataString(status ?? "")}&limit={limit}";
        return await SendAsync<List<WorkflowStatusInfo>>(HttpMethod.Get, $"workflows?{query}", cancellationToken);
    }

    /// <summary>
    /// Calls the workflow server in this client's namespace; a status other than success throws
    /// HttpRequestException with the server's message.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, $"{_options.TemporalUrl!.TrimEnd('/')}/api/namespaces/{Uri.EscapeDataString(Namespace)}/{path}")
        {
            Content = body == null ? null : JsonContent.Create(body)
        };
        var response = await _httpClient!.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(await response.Content.ReadAsStringAsync(cancellationToken), null, response.StatusCode);
        return response;
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, CancellationToken cancellationToken)
    {
        var response = await SendAsync(method, path, null, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<T>(cancellationToken))!;
    }

    private static string WorkflowPath(string workflowId) => $"workflows/{Uri.EscapeDataString(workflowId)}";

    /// <summary>
    /// Callers discard the returned task with "_ =", so telemetry never delays or fails a workflow
    /// operation. It returns at once when no service was given or the service reports itself
    /// disabled. Any send error is only logged as a warning.
    /// </summary>
    private async Task TrackClientEventAsync(
        string eventType,

        // ReSharper disable once SuggestBaseTypeForParameter
        Dictionary<string, object> eventData,
        string? tenantId = null,
        string? userId = null)
    {
        if (_telemetryService == null || !_telemetryService.IsEnabled())
            return;

        try
        {
            await _telemetryService.SendEventAsync(new TelemetryEvent
            {
                EventType = eventType,
                TenantId = tenantId,
                UserId = userId,
                EventData = eventData
            });
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to send workflow client telemetry: {EventType}", eventType);
        }
    }

    /// <summary>
    /// Every public operation goes through this lazy connect, so callers need not call ConnectAsync
    /// first. Dispose and DisconnectAsync only clear the flag, so a later operation connects again.
    /// </summary>
    private async Task EnsureConnectedAsync(CancellationToken cancellationToken)
    {
        if (!_connected)
            await ConnectAsync(cancellationToken);
    }

    private string GenerateWorkflowId(string tenantSlug, string workflowType)
    {
        // Produces ids shaped like "acme:invoice:<guid>". The new Guid makes repeated starts for
        // the same tenant and type distinct.
        return $"{tenantSlug}:{workflowType}:{Guid.NewGuid()}";
    }

    // ReSharper disable once SuggestBaseTypeForParameter
    private static Dictionary<string, object?> ObjectToDictionary(object? obj)
    {
        if (obj == null)
            return new Dictionary<string, object?>();

        // The same instance is returned, so later changes to it are visible through the result.
        if (obj is Dictionary<string, object?> dict)
            return dict;

        var result = new Dictionary<string, object?>();
        // Keys are the property names as declared, so an anonymous object { Amount = 5 } yields
        // ["Amount"] = 5.
        foreach (var prop in obj.GetType().GetProperties())
        {
            result[prop.Name] = prop.GetValue(obj);
        }

        return result;
    }
}

/// <summary>
///     Options for configuring the workflow client.
/// </summary>
public class WorkflowClientOptions
{
    /// <summary>Gets or sets the Temporal server URL.</summary>
    public string? TemporalUrl { get; set; }

    /// <summary>Gets or sets the application ID used to derive the Temporal namespace.</summary>
    public string? AppId { get; set; }

    /// <summary>Default workflow execution timeout.</summary>
    public TimeSpan DefaultTimeout { get; set; } = TimeSpan.FromMinutes(30);

    /// <summary>
    ///     Creates options from environment variables.
    /// </summary>
    public static WorkflowClientOptions FromEnvironment()
    {
        // The TEMPORAL_* variables take precedence over the EASE_* ones. AppId falls back to
        // "ease-app", which gives the Namespace "app-ease-app". TemporalUrl stays null when
        // neither variable is set, so the first operation then throws
        // WorkflowNotConfiguredException.
        return new WorkflowClientOptions
        {
            TemporalUrl = Environment.GetEnvironmentVariable("TEMPORAL_URL")
                          ?? Environment.GetEnvironmentVariable("EASE_TEMPORAL_URL"),
            AppId = Environment.GetEnvironmentVariable("APP_ID")
                    ?? Environment.GetEnvironmentVariable("EASE_APP_ID")
                    ?? "ease-app"
        };
    }
}

/// <summary>
///     Information about a workflow's status.
/// </summary>
public class WorkflowStatusInfo
{
    /// <summary>Gets or sets the workflow identifier.</summary>
    public string? WorkflowId { get; set; }

    /// <summary>Gets or sets the logical workflow type.</summary>
    public string? WorkflowType { get; set; }

    /// <summary>Gets or sets the status string.</summary>
    public string? Status { get; set; }

    /// <summary>Gets or sets when the workflow started.</summary>
    public DateTime? StartTime { get; set; }

    /// <summary>Gets or sets when the workflow closed.</summary>
    public DateTime? CloseTime { get; set; }
}
