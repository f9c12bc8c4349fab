/*
 * A forward staged for one target conversation: the source messages, the author/caption options
 * and the comment typed in the target's composer until it is sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVTAREL.Discuss.Models;

public sealed class DiscussForwardDraft
{
    /// <summary>The conversation the forward goes to (the key the session stores the draft under).</summary>
    public string TargetThreadId { get; set; } = string.Empty;

    /// <summary>Same as <see cref="TargetThreadId"/>; the staging path names it by the thread it sits in.</summary>
    public string ThreadId
    {
        get => TargetThreadId;
        set => TargetThreadId = value ?? string.Empty;
    }

    public string SourceThreadId { get; set; } = string.Empty;

    public ForwardTargetOption? Target { get; set; }

    public List<DiscussMessageItem> Messages { get; set; } = new();

    public bool DropAuthor { get; set; }

    public bool DropCaptions { get; set; }

    public string PendingComment { get; set; } = string.Empty;

    public int MessageCount => Messages.Count;

    /// <summary>True when a media message of the draft carries a caption that could be dropped.</summary>
    public bool HasMediaCaptions => Messages.Any(m => IsMediaMessage(m) && !string.IsNullOrWhiteSpace(m.Content));

    /// <summary>Captions are dropped only when asked and there is a caption to drop.</summary>
    public bool EffectiveDropCaptions => DropCaptions && HasMediaCaptions;

    /// <summary>"photo"/"photos", "video(s)", "file(s)", "voice message(s)" when all messages are of one kind, else "message(s)".</summary>
    public string MediaTypeLabel
    {
        get
        {
            int n = Messages.Count;
            string noun;
            if (n > 0 && Messages.All(m => m.IsImageMedia)) noun = "photo";
            else if (n > 0 && Messages.All(m => m.IsVideoMedia)) noun = "video";
            else if (n > 0 && Messages.All(m => m.IsAudioMedia)) noun = "voice message";
            else if (n > 0 && Messages.All(m => m.IsFileMedia)) noun = "file";
            else noun = "message";
            return n == 1 ? noun : noun + "s";
        }
    }

    /// <summary>The composer banner's title: "Forward 3 photos to Ann" (or without a target).</summary>
    public string HeaderTitleText
    {
        get
        {
            var what = $"Forward {MessageCount} {MediaTypeLabel}";
            var to = Target?.DisplayTitle;
            return string.IsNullOrWhiteSpace(to) ? what : $"{what} to {to}";
        }
    }

    /// <summary>The banner's options line: whether sender names and captions go along.</summary>
    public string OptionsSubtitleText
        => (DropAuthor ? "Sender names hidden" : "Sender names shown")
           + (HasMediaCaptions ? (EffectiveDropCaptions ? " · captions removed" : " · captions kept") : string.Empty);

    public static bool IsMediaMessage(DiscussMessageItem? m)
        => m != null && (m.IsImageMedia || m.IsVideoMedia || m.IsAudioMedia || m.IsFileMedia);

    /// <summary>The messages the forward popup lists, oldest first.</summary>
    public List<DiscussMessageItem> BuildPreviewItems()
        => Messages.Where(m => m != null).OrderBy(m => m.CreatedAt).ThenBy(m => m.Id).ToList();

    /// <summary>The target as the forward call takes it; built from the thread id when none was kept.</summary>
    public ForwardTargetOption ToTargetOption()
        => Target ?? new ForwardTargetOption { Key = TargetThreadId, ThreadId = TargetThreadId };
}
