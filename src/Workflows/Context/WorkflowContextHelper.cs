using System.Text.Json;

namespace Ease.Framework.Core.Workflows.Context;

/// <summary>
/// Helper class for workflow context serialization and injection.
/// Manages context propagation across workflow executions and cross-service calls.
/// </summary>
public static class WorkflowContextHelper
{
    /// <summary>
    /// Key used in workflow input dictionaries to store EASE context.
    /// Using the "_ease_" prefix indicates this is an EASE-specific system key and should
    /// not be overwritten by user workflow code.
    /// </summary>
    public const string EASE_CONTEXT_KEY = "_ease_context";

    /// <summary>
    /// Extracts the EASE context from workflow input dictionary.
    /// Returns null if no context is present (backward compatibility with existing workflows).
    /// </summary>
    /// <param name="workflowInput">The workflow input dictionary.</param>
    /// <returns>Extracted context, or null if not present.</returns>
    public static EaseWorkflowContext? ExtractContext(Dictionary<string, object?> workflowInput)
    {
        // Returns null rather than throwing when input is null or has no context key.
        if (workflowInput == null || !workflowInput.ContainsKey(EASE_CONTEXT_KEY))
            return null;

        try
        {
            var contextObj = workflowInput[EASE_CONTEXT_KEY];

            // Direct dictionaries come from in-process injection; JsonElement covers input that
            // has been through JSON serialization.
            if (contextObj is Dictionary<string, object?> dict)
                return EaseWorkflowContext.FromDictionary(dict);

            if (contextObj is JsonElement jsonElement)
            {
                // Handle case where context was serialized through JSON
                var deserialized = JsonSerializer.Deserialize<Dictionary<string, object?>>(jsonElement.GetRawText());
                // Nested values remain JsonElement, so the metadata object is read into a dictionary.
                if (deserialized!.GetValueOrDefault("metadata") is JsonElement { ValueKind: JsonValueKind.Object } metadata)
                    deserialized["metadata"] = metadata.Deserialize<Dictionary<string, object?>>();
                return EaseWorkflowContext.FromDictionary(deserialized!);
            }

            // Any other value type under the key is treated as no context.
            return null;
        }
        catch
        {
            // If extraction fails, return null to allow graceful degradation
            // Workflows without context will still function, just without context propagation
            return null;
        }
    }

    /// <summary>
    /// Injects the EASE context into a copy of a workflow input dictionary.
    /// </summary>
    /// <param name="workflowInput">Workflow input dictionary (may be empty).</param>
    /// <param name="context">Context to inject.</param>
    /// <returns>New input dictionary with context injected.</returns>
    public static Dictionary<string, object?> InjectContext(
        Dictionary<string, object?>? workflowInput,
        EaseWorkflowContext context)
    {
        // The caller's dictionary is copied, not changed; null input gives a dictionary holding
        // only the context.
        var input = new Dictionary<string, object?>(workflowInput ?? new Dictionary<string, object?>());
        // Any existing value under the context key is overwritten.
        input[EASE_CONTEXT_KEY] = context.ToDictionary();
        return input;
    }
}
