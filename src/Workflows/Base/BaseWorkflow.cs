using System.Diagnostics;
using System.Reflection;
using Ease.Framework.Core.Services;
using Ease.Framework.Core.Workflows.Context;
using Microsoft.Extensions.Logging;

namespace Ease.Framework.Core.Workflows.Base;

/// <summary>
/// Base class for all EaseLib workflows.
/// Provides common functionality for workflow implementation.
/// </summary>
public abstract class BaseWorkflow
{
    protected ILoggerFactory? LoggerFactory { get; private set; }
    protected ILogger? Logger { get; private set; }
    protected ITelemetryService? TelemetryService { get; private set; }

    public string? WorkflowId { get; internal set; }
    public string? RunId { get; internal set; }
    public string? WorkflowType { get; internal set; }

    private EaseWorkflowContext? _context;
    private bool _initialized = false;
    private Stopwatch? _workflowStopwatch;

    // Signal state
    private readonly Dictionary<string, object?> _signalValues = new();
    private readonly Dictionary<string, bool> _signalReceived = new();
    private readonly Dictionary<string, TaskCompletionSource<object?>> _signalWaiters = new();

    /// <summary>
    /// Clock for timers (signal timeouts, sleeps, activity timeouts and retry waits); the test
    /// harness hands in its own.
    /// </summary>
    internal TimeProvider TimeProvider { get; set; } = TimeProvider.System;

    /// <summary>
    /// Activity handlers that run in place of the [EaseActivity] methods of the same name.
    /// </summary>
    internal IReadOnlyDictionary<string, Func<object, Task<object>>>? ActivityMocks { get; set; }

    /// <summary>
    /// The run's cancellation token (the one RunAsync is given); it ends signal waits and sleeps.
    /// </summary>
    internal CancellationToken RunCancellation { get; set; }

    protected BaseWorkflow()
    {
    }

    /// <summary>
    /// Runs the workflow with the given input.
    /// </summary>
    public abstract Task<WorkflowResult> RunAsync(Dictionary<string, object> input, CancellationToken cancellationToken = default);

    /// <summary>
    /// Set logger factory (called by worker during initialization)
    /// </summary>
    internal void Initialize(ILoggerFactory loggerFactory, string workflowId, string runId, string workflowType)
    {
        LoggerFactory = loggerFactory;
        WorkflowId = workflowId;
        RunId = runId;
        WorkflowType = workflowType;
        // A null factory falls back to the no-op logger, so Logger is never null after this call
        // even though callers still guard with ?.
        Logger = loggerFactory?.CreateLogger(GetType()) ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
    }

    /// <summary>
    /// Overload to initialize telemetry as well.
    /// </summary>
    internal void Initialize(ILoggerFactory loggerFactory, string workflowId, string runId, string workflowType, ITelemetryService? telemetryService)
    {
        // Runs the base overload first so the logger and IDs are set before telemetry becomes
        // available.
        Initialize(loggerFactory, workflowId, runId, workflowType);
        TelemetryService = telemetryService;
    }

    /// <summary>
    /// Extract and store workflow context from input.
    /// </summary>
    protected void ExtractContext(Dictionary<string, object> workflowInput)
    {
        // Only the first call reads the input; later calls keep the context already stored, even
        // when given a different dictionary.
        if (_initialized)
            return;

        // Until this runs, TenantSlug, CorrelationId and RequestId throw, while UserId, AppId and
        // Context return null.
        _context = WorkflowContextHelper.ExtractContext(workflowInput);
        _initialized = true;
    }

    /// <summary>
    /// Gets the tenant slug from the workflow context.
    /// </summary>
    public string TenantSlug => _context != null ? _context.TenantSlug : throw new InvalidOperationException("Workflow context not initialized. Ensure you call ExtractContext() in RunAsync().");

    /// <summary>
    /// Gets the correlation ID from the workflow context.
    /// </summary>
    public string CorrelationId => _context != null ? _context.CorrelationId : throw new InvalidOperationException("Workflow context not initialized. Ensure you call ExtractContext() in RunAsync().");

    /// <summary>
    /// Gets the request ID from the workflow context.
    /// </summary>
    public string RequestId => _context != null ? _context.RequestId : throw new InvalidOperationException("Workflow context not initialized.");

    /// <summary>
    /// Gets the user ID from the workflow context.
    /// </summary>
    public string? UserId => _context?.UserId;

    /// <summary>
    /// Gets the app ID from the workflow context.
    /// </summary>
    public string? AppId => _context?.AppId;

    /// <summary>
    /// Gets the complete workflow context.
    /// </summary>
    public EaseWorkflowContext? Context => _context;

    /// <summary>
    /// Gets custom metadata from the workflow context.
    /// </summary>
    public Dictionary<string, object?> Metadata => _context?.Metadata ?? new Dictionary<string, object?>();

    /// <summary>
    /// Execute an activity (failable operation).
    /// Schedules an activity with retry policy and returns the result.
    /// </summary>
    protected virtual async Task<TResult> ExecuteActivityAsync<TResult>(
        string activityName,
        object input,
        TimeSpan? startToCloseTimeout = null,
        int? maxRetryAttempts = null,
        CancellationToken cancellationToken = default)
    {
        Logger?.LogDebug("Executing activity: {ActivityName}", activityName);
        
        var sw = Stopwatch.StartNew();
        try
        {
            var method = FindHandler<Attributes.EaseActivityAttribute>(activityName, a => a.Name, BindingFlags.NonPublic);
            var policy = method?.GetCustomAttribute<Attributes.EaseActivityAttribute>(inherit: true) ?? new Attributes.EaseActivityAttribute();
            Func<Task<object?>> attempt = ActivityMocks != null && ActivityMocks.TryGetValue(activityName, out var mock)
                ? async () => await mock(input)
                : method != null
                    ? () => InvokeActivityAsync(method, input)
                    : throw new Exceptions.WorkflowException($"Activity not found: {activityName}. Mark a method of {GetType().Name} with [EaseActivity(\"{activityName}\")].");

            var attempts = maxRetryAttempts ?? policy.MaxRetryAttempts;
            var interval = TimeSpan.FromSeconds(policy.RetryInitialIntervalSeconds);
            object? value;
            for (var attemptNumber = 1; ; attemptNumber++)
            {
                try
                {
                    value = await attempt().WaitAsync(startToCloseTimeout ?? TimeSpan.FromSeconds(policy.StartToCloseTimeoutSeconds), TimeProvider, cancellationToken);
                    break;
                }
                catch (Exception ex) when (attemptNumber < attempts && !cancellationToken.IsCancellationRequested)
                {
                    Logger?.LogWarning(ex, "Activity {ActivityName} attempt {Attempt} failed; retrying in {Interval}", activityName, attemptNumber, interval);
                    await Task.Delay(interval, TimeProvider, cancellationToken);
                    interval = TimeSpan.FromSeconds(Math.Min(interval.TotalSeconds * policy.RetryBackoffCoefficient, policy.RetryMaximumIntervalSeconds));
                }
            }

            TResult result = value is null ? default! : (TResult)ConvertTo(value, typeof(TResult))!;
            sw.Stop();
            
            // Emit activity success event (if telemetry injected)
            _ = TrackLifecycleEventAsync("workflow.activity_executed", new Dictionary<string, object?>
            {
                ["workflow_id"] = WorkflowId ?? string.Empty,
                ["workflow_type"] = WorkflowType ?? string.Empty,
                ["activity_name"] = activityName,
                ["success"] = true,
                ["duration_ms"] = sw.ElapsedMilliseconds
            });

            return result;
        }
        catch (Exception ex)
        {
            // On failure (the last attempt, a missing activity or cancellation) the failure event
            // is emitted and the original exception is rethrown unchanged.
            sw.Stop();
            _ = TrackLifecycleEventAsync("workflow.activity_failed", new Dictionary<string, object?>
            {
                ["workflow_id"] = WorkflowId ?? string.Empty,
                ["workflow_type"] = WorkflowType ?? string.Empty,
                ["activity_name"] = activityName,
                ["success"] = false,
                ["duration_ms"] = sw.ElapsedMilliseconds,
                ["exception_type"] = ex.GetType().Name,
                ["exception_message"] = ex.Message
            });
            throw;
        }
    }

    /// <summary>
    /// Execute an activity without returning a result.
    /// </summary>
    protected virtual async Task ExecuteActivityAsync(
        string activityName,
        object input,
        TimeSpan? startToCloseTimeout = null,
        int? maxRetryAttempts = null,
        CancellationToken cancellationToken = default)
    {
        await ExecuteActivityAsync<object>(activityName, input, startToCloseTimeout, maxRetryAttempts, cancellationToken);
    }

    /// <summary>
    /// Wait for a signal to be received.
    /// Blocks workflow execution until signal is received or timeout elapses.
    /// </summary>
    protected async Task<object?> WaitForSignalAsync(
        string signalName,
        TimeSpan? timeout = null)
    {
        // A signal that arrived before anyone waited is returned immediately; the received flag
        // stays set, so later waits on the same name also return at once with the last value.
        if (_signalReceived.GetValueOrDefault(signalName))
        {
            return _signalValues.GetValueOrDefault(signalName);
        }

        // Continuations run asynchronously so completing the source from ReceiveSignal does not
        // run the waiting workflow code inline on the signaller's stack.
        var tcs = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only one waiter per signal name is kept; a second concurrent wait replaces the first,
        // which then gets no value from ReceiveSignal.
        _signalWaiters[signalName] = tcs;
        using var runCancellation = RunCancellation.Register(() => tcs.TrySetCanceled(RunCancellation));

        try
        {
            if (timeout.HasValue)
            {
                using var cts = new CancellationTokenSource(timeout.Value, TimeProvider);
                // A timeout completes the wait with null rather than throwing, so callers cannot
                // tell a timeout from a signal sent with null data.
                cts.Token.Register(() => tcs.TrySetResult(null));
                return await tcs.Task;
            }
            else
            {
                return await tcs.Task;
            }
        }
        finally
        {
            // The waiter is removed on every exit path so a later ReceiveSignal does not complete
            // a stale source.
            _signalWaiters.Remove(signalName);
        }
    }

    /// <summary>
    /// Wait for a signal with specific time units.
    /// </summary>
    protected async Task<object?> WaitForSignalAsync(
        string signalName,
        int? timeoutSeconds = null,
        int? timeoutMinutes = null,
        int? timeoutHours = null,
        int? timeoutDays = null)
    {
        // Summed as a double so large day counts do not overflow int; for example 1 hour and 30
        // minutes gives 5400 seconds.
        var totalSeconds = 0d;
        if (timeoutSeconds.HasValue) totalSeconds += timeoutSeconds.Value;
        if (timeoutMinutes.HasValue) totalSeconds += timeoutMinutes.Value * 60;
        if (timeoutHours.HasValue) totalSeconds += timeoutHours.Value * 3600;
        if (timeoutDays.HasValue) totalSeconds += timeoutDays.Value * 86400;

        // A total of zero or less means no timeout, so the wait lasts until the signal arrives.
        return await WaitForSignalAsync(signalName, totalSeconds > 0 ? TimeSpan.FromSeconds(totalSeconds) : null);
    }

    /// <summary>
    /// Notify of a signal.
    /// Signals the waiting workflow with signal data.
    /// </summary>
    protected void ReceiveSignal(string signalName, object? data = null)
    {
        // Value and flag are stored before waking a waiter, so a signal that arrives before the
        // wait is still seen.
        _signalValues[signalName] = data;
        _signalReceived[signalName] = true;
        if (_signalWaiters.TryGetValue(signalName, out var tcs))
        {
            tcs.TrySetResult(data);
        }
    }

    /// <summary>
    /// Route a signal to the workflow, invoking attributed handlers.
    /// </summary>
    internal void HandleSignal(string signalName, Dictionary<string, object>? data)
    {
        // The value is recorded for WaitForSignalAsync before any handler runs, so both paths see
        // the same data.
        ReceiveSignal(signalName, data);

        // Track signal receipt
        _ = TrackSignalReceivedAsync(signalName);

        // Attempt to invoke methods marked with [WorkflowSignal]; names match case-insensitively,
        // and only the first matching handler is invoked.
        var method = FindHandler<Attributes.WorkflowSignalAttribute>(signalName, a => a.Name);
        if (method != null)
        {
            try
            {
                // Build parameters from matching names
                var parameters = BuildMethodParameters(method, data);
                // Handler exceptions, including parameter conversion failures, are logged and
                // swallowed so signal delivery never throws.
                method.Invoke(this, parameters);
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "Error invoking signal handler {SignalName}", signalName);
            }
        }
    }

    /// <summary>
    /// Finds the first method marked with TAttribute whose attribute name, else method name,
    /// matches case-insensitively.
    /// </summary>
    private MethodInfo? FindHandler<TAttribute>(string name, Func<TAttribute, string?> attributeName, BindingFlags extraFlags = default)
        where TAttribute : Attribute
    {
        return GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance | extraFlags).FirstOrDefault(method =>
            method.GetCustomAttribute<TAttribute>(inherit: true) is { } attr &&
            (attributeName(attr) ?? method.Name).Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Runs an [EaseActivity] method with its parameters bound from the input by name, awaiting
    /// it when it returns a task.
    /// </summary>
    private async Task<object?> InvokeActivityAsync(MethodInfo method, object input)
    {
        var returned = method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, BuildMethodParameters(method, ObjectToDictionary(input)!), null);
        if (returned is not Task task) return returned;
        await task;
        return method.ReturnType.IsGenericType ? method.ReturnType.GetProperty("Result")!.GetValue(task) : null;
    }

    /// <summary>
    /// Handle a query by invoking attributed query handlers and returning their result.
    /// </summary>
    internal object? HandleQuery(string queryName)
    {
        // Returns null both when no handler matches and when the handler throws; handlers must
        // take no parameters.
        var method = FindHandler<Attributes.WorkflowQueryAttribute>(queryName, a => a.Name);
        if (method != null)
        {
            try
            {
                // Invoke query handler with no params
                return method.Invoke(this, null);
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "Error invoking query handler {QueryName}", queryName);
                return null;
            }
        }

        return null;
    }

    /// <summary>
    /// Return successful workflow result.
    /// </summary>
    protected WorkflowResult Success(Dictionary<string, object?>? data = null)
    {
        // Data is never null in the result; a missing dictionary becomes an empty one.
        return new WorkflowResult
        {
            Success = true,
            Data = data ?? new Dictionary<string, object?>(),
            WorkflowId = WorkflowId,
            TenantSlug = _context?.TenantSlug,
            CorrelationId = _context?.CorrelationId
        };
    }

    /// <summary>
    /// Return successful workflow result with an object's properties as data
    /// </summary>
    protected WorkflowResult Success(object data)
    {
        // A plain object's public properties become the Data entries; a Dictionary<string,
        // object?> is passed through as is.
        return Success(ObjectToDictionary(data));
    }

    /// <summary>
    /// Return rejected workflow result (business rule failure).
    /// </summary>
    protected WorkflowResult Rejected(Dictionary<string, object?>? data = null)
    {
        return new WorkflowResult
        {
            Success = false,
            Data = data ?? new Dictionary<string, object?>(),
            WorkflowId = WorkflowId,
            TenantSlug = _context?.TenantSlug,
            CorrelationId = _context?.CorrelationId
        };
    }

    /// <summary>
    /// Return rejected workflow result with an object's properties as data
    /// </summary>
    protected WorkflowResult Rejected(object data)
    {
        return Rejected(ObjectToDictionary(data));
    }

    /// <summary>
    /// Return error workflow result (system failure).
    /// </summary>
    protected WorkflowResult Error(string code, string message, Dictionary<string, object?>? details = null)
    {
        // Same Success flag as Rejected; an error is told apart only by the populated Error field.
        return new WorkflowResult
        {
            Success = false,
            Error = new WorkflowError
            {
                Code = code,
                Message = message,
                Details = details ?? new Dictionary<string, object?>()
            },
            WorkflowId = WorkflowId,
            TenantSlug = _context?.TenantSlug,
            CorrelationId = _context?.CorrelationId
        };
    }

    /// <summary>
    /// Track a workflow lifecycle event if telemetry is available.
    /// </summary>
    internal async Task TrackWorkflowStartedAsync(Dictionary<string, object?>? input)
    {
        // The stopwatch starts here, so completion and failure durations are 0 if this was never
        // called.
        _workflowStopwatch = Stopwatch.StartNew();
        await TrackLifecycleEventAsync("workflow.started", new Dictionary<string, object?>
        {
            ["workflow_id"] = WorkflowId ?? string.Empty,
            ["workflow_type"] = WorkflowType ?? string.Empty,
            ["run_id"] = RunId ?? string.Empty,
            ["input_keys"] = input is not null ? string.Join(",", input.Keys) : string.Empty
        });
    }

    internal async Task TrackWorkflowCompletedAsync(WorkflowResult result)
    {
        _workflowStopwatch?.Stop();
        var eventData = new Dictionary<string, object?>
        {
            ["workflow_id"] = WorkflowId ?? string.Empty,
            ["workflow_type"] = WorkflowType ?? string.Empty,
            ["run_id"] = RunId ?? string.Empty,
            ["success"] = result?.Success ?? false,
            ["duration_ms"] = _workflowStopwatch?.ElapsedMilliseconds ?? 0
        };
        // A rejection carries no Error, so error fields are added only for Error results.
        if (result?.Error is not null)
        {
            eventData["error_code"] = result.Error.Code ?? string.Empty;
            eventData["error_message"] = result.Error.Message ?? string.Empty;
        }
        await TrackLifecycleEventAsync("workflow.completed", eventData);
    }

    internal async Task TrackWorkflowFailedAsync(Exception? exception)
    {
        _workflowStopwatch?.Stop();
        await TrackLifecycleEventAsync("workflow.failed", new Dictionary<string, object?>
        {
            ["workflow_id"] = WorkflowId ?? string.Empty,
            ["workflow_type"] = WorkflowType ?? string.Empty,
            ["run_id"] = RunId ?? string.Empty,
            ["exception_type"] = exception?.GetType().Name ?? "Unknown",
            ["exception_message"] = exception?.Message ?? string.Empty,
            ["duration_ms"] = _workflowStopwatch?.ElapsedMilliseconds ?? 0
        });
    }

    private async Task TrackSignalReceivedAsync(string signalName)
    {
        await TrackLifecycleEventAsync("workflow.signal_received", new Dictionary<string, object?>
        {
            ["workflow_id"] = WorkflowId ?? string.Empty,
            ["workflow_type"] = WorkflowType ?? string.Empty,
            ["signal_name"] = signalName
        });
    }

    /// <summary>
    /// Track a custom workflow event.
    /// </summary>
    protected async Task TrackEventAsync(string eventType, Dictionary<string, object?>? eventData = null)
    {
        // Unlike lifecycle events, this writes workflow_id and workflow_type into the caller's own
        // dictionary when one is passed.
        if (TelemetryService == null || !TelemetryService.IsEnabled()) return;

        try
        {
            var data = eventData ?? new Dictionary<string, object?>();
            data["workflow_id"] = WorkflowId ?? string.Empty;
            data["workflow_type"] = WorkflowType ?? string.Empty;

            await TelemetryService.SendEventAsync(new TelemetryEvent
            {
                EventType = eventType,
                TenantId = _context?.TenantSlug,
                UserId = _context?.UserId,
                EventData = data
            });
        }
        catch (Exception ex)
        {
            // Telemetry failures are logged as warnings and never propagate to the workflow.
            Logger?.LogWarning(ex, "Failed to send workflow telemetry event: {EventType}", eventType);
        }
    }

    private async Task TrackLifecycleEventAsync(string eventType, Dictionary<string, object?> eventData)
    {
        if (TelemetryService == null || !TelemetryService.IsEnabled()) return;

        try
        {
            await TelemetryService.SendEventAsync(new TelemetryEvent
            {
                EventType = eventType,
                TenantId = _context?.TenantSlug,
                UserId = _context?.UserId,
                EventData = eventData
            });
        }
        catch (Exception ex)
        {
            Logger?.LogWarning(ex, "Failed to send workflow lifecycle telemetry: {EventType}", eventType);
        }
    }

    /// <summary>
    /// Sleep for a duration (workflow-deterministic).
    /// </summary>
    protected virtual async Task SleepAsync(TimeSpan duration, CancellationToken cancellationToken = default)
    {
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, RunCancellation);
        await Task.Delay(duration, TimeProvider, cancellation.Token);
    }

    /// <summary>
    /// Sleep for specified seconds/minutes/hours/days.
    /// </summary>
    protected async Task SleepAsync(int seconds = 0, int minutes = 0, int hours = 0, int days = 0, CancellationToken cancellationToken = default)
    {
        // Computed in int, so very large inputs can overflow; 2 minutes and 5 seconds gives 125
        // seconds.
        var totalSeconds = seconds + (minutes * 60) + (hours * 3600) + (days * 86400);
        await SleepAsync(TimeSpan.FromSeconds(totalSeconds), cancellationToken);
    }

    /// <summary>
    /// Get workflow info for debugging/logging.
    /// </summary>
    public Dictionary<string, object?> GetWorkflowInfo()
    {
        return new Dictionary<string, object?>
        {
            ["workflow_id"] = WorkflowId,
            ["workflow_type"] = WorkflowType,
            ["run_id"] = RunId,
            ["tenant_slug"] = _context?.TenantSlug,
            ["correlation_id"] = _context?.CorrelationId
        };
    }

    /// <summary>
    /// Convert an object to a dictionary by extracting its properties.
    /// </summary>
    private static Dictionary<string, object?> ObjectToDictionary(object? obj)
    {
        if (obj is null) return new Dictionary<string, object?>();
        // The same dictionary instance is returned, so later changes to it show up in the result.
        if (obj is Dictionary<string, object?> dict) return dict;

        var result = new Dictionary<string, object?>();
        var type = obj.GetType();
        var properties = type.GetProperties();

        foreach (var prop in properties)
        {
            result[prop.Name] = prop.GetValue(obj);
        }

        return result;
    }

    /// <summary>
    /// Build parameter array for reflective method invocation from a data dictionary.
    /// </summary>
    private static object?[] BuildMethodParameters(MethodInfo method, Dictionary<string, object>? data)
    {
        var parameters = method.GetParameters();
        var args = new object?[parameters.Length];

        for (int i = 0; i < parameters.Length; i++)
        {
            var p = parameters[i];
            if (data is not null && data.TryGetValue(p.Name!, out var val))
            {
                // Convert if necessary
                args[i] = ConvertTo(val, p.ParameterType);
            }
            else
            {
                // Fallback to default or null
                args[i] = p.HasDefaultValue ? p.DefaultValue : (p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null);
            }
        }

        return args;
    }

    /// <summary>
    /// Converts a value to a parameter or result type; a value that already fits is kept, and a
    /// nullable type takes its underlying type.
    /// </summary>
    private static object? ConvertTo(object? value, Type type) =>
        value is null || type.IsInstanceOfType(value) ? value : Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type);
}

/// <summary>
/// Result of a workflow execution.
/// </summary>
public class WorkflowResult
{
    public bool Success { get; set; }
    public Dictionary<string, object?> Data { get; set; } = new();
    public WorkflowError? Error { get; set; }
    public string? WorkflowId { get; set; }
    public string? TenantSlug { get; set; }
    public string? CorrelationId { get; set; }
}

/// <summary>
/// Error information in workflow result.
/// </summary>
public class WorkflowError
{
    public string? Code { get; set; }
    public string? Message { get; set; }
    public Dictionary<string, object?> Details { get; set; } = new();
}
