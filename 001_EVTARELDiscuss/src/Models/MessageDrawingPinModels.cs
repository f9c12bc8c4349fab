/*
 * Holds the drawing pins attached to one message, as a list inside a result that reports success
 * or an error. Each pin gives its drawing, page, position, zone and note.
 */
using System;
using System.Collections.Generic;

namespace EVTAREL.Discuss.Models;

public sealed class MessageDrawingPinItem
{
    public int PinId { get; init; }
    public int DrawingId { get; init; }
    public string DrawingCode { get; init; } = string.Empty;
    public string DrawingTitle { get; init; } = string.Empty;
    public string Revision { get; init; } = "Rev 0";
    public string Discipline { get; init; } = "GENERAL";
    public int PageNumber { get; init; } = 1;
    public double XNorm { get; init; }
    public double YNorm { get; init; }
    public string Zone { get; init; } = string.Empty;
    public string Note { get; init; } = string.Empty;
    public string ViewerUrl { get; init; } = string.Empty;

    public string DisplayLabel
    {
        get
        {
            // A blank code falls back to the drawing id, and the page is raised to at least 1. For
            // example, id 42, page 0 and Zone " Bay 3 " give Drawing #42 · p.1 (Bay 3); with no
            // zone the bracket is omitted.
            var code = string.IsNullOrWhiteSpace(DrawingCode) ? $"Drawing #{DrawingId}" : DrawingCode.Trim();
            var page = Math.Max(1, PageNumber);
            if (string.IsNullOrWhiteSpace(Zone))
                return $"{code} · p.{page}";
            return $"{code} · p.{page} ({Zone.Trim()})";
        }
    }
}

public sealed class MessageDrawingPinsResult
{
    public bool Success { get; init; }
    public string ErrorMessage { get; init; } = string.Empty;
    public long MessageId { get; init; }
    public List<MessageDrawingPinItem> Pins { get; init; } = new();
}
