using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI.Dispatching;

namespace JalroLia;

internal sealed record ScriptDiagnostic(string Severity, int Line, int Col, string Message);
internal sealed record ScriptUnsupported(string Name, int Line, string Suggestion);
internal sealed record ScriptInput(
    string Key, string Label, string Type,
    JsonNode? Default, JsonNode[] Options, string Group, string Tooltip);
internal sealed record ScriptRequest(ulong Indicator, string Symbol, string Timeframe);
internal sealed record ScriptAlert(
    ulong Indicator, string Kind, string Title, string Message, long Time);
internal sealed record ScriptBuiltin(string Name, string Kind, string[] Params);
internal sealed record ScriptLibraryAttachment(string Path, string Source);

/// <summary>
/// Outcome of compiling a script: the native compile verdict plus the resolved
/// inputs and unsupported report.
/// </summary>
internal sealed class ScriptCompileReport
{
    public bool Ok { get; init; }
    /// <summary>
    /// Only read when Ok is true: "unrecoverable" blocks CanAdd, while "degraded" still allows
    /// adding.
    /// </summary>
    public string Verdict { get; init; } = "";
    public string Title { get; init; } = "";
    public bool Overlay { get; init; } = true;
    public ScriptDiagnostic[] Diagnostics { get; init; } = Array.Empty<ScriptDiagnostic>();
    public ScriptInput[] Inputs { get; init; } = Array.Empty<ScriptInput>();
    public ScriptUnsupported[] Unsupported { get; init; } = Array.Empty<ScriptUnsupported>();
    /// <summary>
    /// Summary shows only the first reason and falls back to fixed text for each verdict when none
    /// are given.
    /// </summary>
    public string[] Reasons { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Whether the UI may offer committing to a saved indicator: compiled and
    /// not nothing-but-unsupported.
    /// </summary>
    internal bool CanAdd => Ok && Verdict != "unrecoverable";

    /// <summary>
    /// The user-facing status line shown under a script being edited, derived
    /// from the live compile verdict.
    /// </summary>
    internal string Summary =>
        !Ok ? (Reasons.FirstOrDefault() ?? "Fix the diagnostics to compile this script.") :
        Verdict == "unrecoverable" ?
            (Reasons.FirstOrDefault() ?? "The script cannot produce chart output.") :
        Verdict == "degraded" ?
            (Reasons.FirstOrDefault() ?? "Some chart outputs depend on unsupported functions.") :
        "Compiles cleanly";

    /// <summary>
    /// Input values keyed by input key, copied from each keyed input's
    /// default value.
    /// </summary>
    internal JsonObject DefaultInputs()
    {
        var values = new JsonObject();
        // Inputs with an empty key or a null default are skipped, and a later duplicate key
        // overwrites an earlier one. Each default is deep-cloned because a JsonNode can have only
        // one parent, so attaching the original would tie it to this object and make a second call
        // throw.
        foreach (var input in Inputs.Where(input =>
                     input.Key.Length > 0 && input.Default != null))
            values[input.Key] = input.Default!.DeepClone();
        return values;
    }
}
