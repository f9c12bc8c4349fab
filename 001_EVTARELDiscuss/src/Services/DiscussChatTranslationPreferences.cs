/*
 * Immutable translation options whose two thread lists may be null; the Effective properties hide
 * that null from readers.
 */
using System;
using System.Collections.Generic;

namespace EVTAREL.Discuss.Services;

public sealed record DiscussChatTranslationPreferences(
    string TargetLang,
    bool Enabled,
    IReadOnlyList<string> DoNotTranslateLangs,
    IReadOnlyList<string>? AutoTranslateThreads = null,
    IReadOnlyList<string>? DismissedTranslateBarThreads = null)
{
    /// <summary>
    /// Gives the shared empty array when no list was passed, so it is never null.
    /// </summary>
    public IReadOnlyList<string> EffectiveAutoTranslateThreads =>
        AutoTranslateThreads ?? Array.Empty<string>();

    /// <summary>Received messages are translated automatically while chat translation is enabled.</summary>
    public bool AutoTranslateReceivedMessages => Enabled;

    public IReadOnlyList<string> EffectiveDismissedTranslateBarThreads =>
        DismissedTranslateBarThreads ?? Array.Empty<string>();
}
