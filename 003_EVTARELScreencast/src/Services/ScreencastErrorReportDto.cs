/*
 * Holds the fields of one client error report as a settable data object. Its defaults mean a
 * report that sets only a message still carries the error type DesktopException, the severity
 * "error" and a DpiScale of 100.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace EVTAREL.Screencast.Services;

public sealed class ScreencastErrorReportDto
{
    public string ErrorType { get; set; } = "DesktopException";

    public string Message { get; set; } = string.Empty;

    public string StackTrace { get; set; } = string.Empty;

    public string SourceFile { get; set; } = string.Empty;

    public int LineNumber { get; set; }

    public string FunctionName { get; set; } = string.Empty;

    public string Context { get; set; } = string.Empty;

    public string Severity { get; set; } = "error";

    public string AppVersion { get; set; } = string.Empty;

    public string BuildId { get; set; } = string.Empty;

    public string GitCommit { get; set; } = string.Empty;

    public string OsVersion { get; set; } = string.Empty;

    public int DpiScale { get; set; } = 100;

    public string PlanTier { get; set; } = string.Empty;

    /// <summary>
    /// Starts as an empty list rather than null, so entries can be added right away without a null
    /// check.
    /// </summary>
    public List<string> Breadcrumbs { get; set; } = new();
}
