/*
 * Carries one meeting-brief result: transcript, detected languages, Markdown brief, and whether a
 * fallback transcript was used.
 */
using System.Collections.Generic;
using System.Text.Json;
using EVTAREL.Screencast.Logging;
using EVTAREL.Screencast.Services;

namespace EVTAREL.Screencast.Services;

public sealed record MeetingBriefGenerationResult(
    long VoiceMessageId,
    string Transcript,
    IReadOnlyList<string> DetectedLanguages,
    string BriefMarkdown,
    bool UsedFallbackTranscript);
