/*
 * Puts chat message text on the system clipboard, either as text only or, when the source has
 * formatting, as text plus a private markdown format and HTML. Plain-text copies are built by
 * BuildPlainTextDataObject and written with a short retry loop. A per-thread override can take the
 * text instead of the clipboard, and disposing the returned scope puts the previous override back.
 * Formatted copies are filled by PopulateDataObject, which callers can also use on a DataObject of
 * their own.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace EVTAREL.Discuss.Services;

public static class DiscussClipboardHelper
{
    public const string MarkdownClipboardFormat = "EVTAREL.Discuss.MarkdownText";

    /// <summary>
    /// ThreadStatic gives each thread its own override, so a scope opened on one thread never
    /// redirects copies made on another; the field starts null on every thread.
    /// </summary>
    [ThreadStatic] private static Action<string>? _plainTextOverrideForTests;

    /// <summary>
    /// Installs onPlainText for the current thread and returns a scope that restores whatever was
    /// there before, so nested scopes unwind in reverse order.
    /// </summary>
    internal static IDisposable BeginPlainTextOverrideForTests(Action<string> onPlainText)
    {
        var previous = _plainTextOverrideForTests;
        _plainTextOverrideForTests = onPlainText;
        return new PlainTextOverrideScope(previous);
    }

    internal static DataObject BuildPlainTextDataObject(string plainText)
    {
        var dataObj = new DataObject();
        // Both the Unicode and the ANSI text formats get the same string with autoconvert on, so a
        // target that reads either one sees the same text.
        dataObj.SetData(DataFormats.UnicodeText, plainText, true);
        dataObj.SetData(DataFormats.Text, plainText, true);
        return dataObj;
    }

    public static bool SetPlainText(string plainText)
    {
        // Null or empty text returns false before the override or the clipboard is touched.
        if (string.IsNullOrEmpty(plainText))
            return false;

        if (_plainTextOverrideForTests != null)
        {
            _plainTextOverrideForTests(plainText);
            return true;
        }

        var dataObj = BuildPlainTextDataObject(plainText);

        // Up to five attempts: a COMException on attempts 0 to 3 waits 15 ms and tries again, at
        // most 60 ms in all; on attempt 4 the filter is false, so a fifth failure propagates to
        // the caller.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                // copy set to true keeps the data on the clipboard after this process exits.
                Clipboard.SetDataObject(dataObj, true);
                return true;
            }
            catch (COMException) when (attempt < 4)
            {
                Thread.Sleep(15);
            }
        }

        return false;
    }

    public static bool SetFormattedText(string rawMarkdown)
    {
        var source = rawMarkdown ?? string.Empty;
        var plainText = TelegramMessageFormatter.ToPlainText(source);
        // Returns false only when both the source and its plain text are empty; a source whose
        // plain text comes out empty is still copied.
        if (string.IsNullOrEmpty(plainText) && string.IsNullOrEmpty(source))
            return false;

        var dataObj = new DataObject();
        PopulateDataObject(dataObj, source, plainText);
        Clipboard.SetDataObject(dataObj, true);
        return true;
    }

    /// <summary>
    /// A null dataObj is ignored; a non-empty plainTextOverride replaces the parser's plain text,
    /// while formatting detection still comes from parsing rawMarkdown.
    /// </summary>
    public static void PopulateDataObject(DataObject dataObj, string rawMarkdown, string? plainTextOverride = null)
    {
        if (dataObj == null)
            return;

        var source = rawMarkdown ?? string.Empty;
        var parsed = TelegramMessageFormatter.Parse(source);
        var plainText = string.IsNullOrEmpty(plainTextOverride) ? parsed.PlainText : plainTextOverride;

        if (!string.IsNullOrEmpty(plainText))
        {
            dataObj.SetData(DataFormats.UnicodeText, plainText, true);
            dataObj.SetData(DataFormats.Text, plainText, true);
        }

        // Unformatted or empty sources stop here with only the text formats; formatted ones also
        // get the raw markdown under the private format name (no autoconvert) and an HTML
        // rendering.
        if (!parsed.HasFormatting || string.IsNullOrEmpty(source))
            return;

        dataObj.SetData(MarkdownClipboardFormat, source, false);
        dataObj.SetData(DataFormats.Html, TelegramMessageFormatter.ToWindowsClipboardHtml(source), true);
    }

    private sealed class PlainTextOverrideScope : IDisposable
    {
        private readonly Action<string>? _previous;
        private bool _disposed;

        public PlainTextOverrideScope(Action<string>? previous)
        {
            _previous = previous;
        }

        /// <summary>
        /// The guard makes Dispose idempotent, so a second call cannot restore an outer override
        /// over a scope opened later.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            _plainTextOverrideForTests = _previous;
        }
    }
}
