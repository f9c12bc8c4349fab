/*
 * Holds the result of transcribing a voice message: the text, each detected language, the message
 * id, cache and rate-limit flags, and any error.
 */
namespace EVTAREL.Discuss.Models;

/// <summary>
/// Normalized voice transcription response.
/// </summary>
public sealed class DiscussVoiceTranscriptionResponse
{
    public bool Success { get; set; }
    public string Transcription { get; set; } = string.Empty;
    public List<string> DetectedLanguages { get; set; } = [];
    public long MessageId { get; set; }
    public bool Cached { get; set; }
    public bool IsRateLimited { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
}
