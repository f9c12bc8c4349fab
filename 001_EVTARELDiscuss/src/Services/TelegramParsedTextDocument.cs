/*
 * Immutable records describe formatted message text in two linked shapes: a flat form, where
 * entities mark offset-and-length ranges over plain text, and a structured form of paragraphs made
 * of uniformly styled runs. The parsed document carries both shapes together with its raw source.
 * Its ToTextWithEntities passes the same PlainText and Entities references into a new pair without
 * copying the list. None of the records check that offsets fall inside the text or that the two
 * shapes agree.
 */
using System;
using System.Collections.Generic;

namespace EVTAREL.Discuss.Services;

/// <summary>
/// A single formatting entity on rich text in a Telegram message — bold, italic, a spoiler, a link,
/// etc., anchored to a character range within the message text.
/// </summary>
public readonly record struct TelegramTextEntity(
    TelegramTextEntityType Type,
    int Offset,
    int Length,
    string? Url = null,
    string? Language = null);

/// <summary>
/// A message's unformatted text, paired with its <see cref="TelegramTextEntity"/> formatting.
/// <see cref="PlainText"/> is the text with no formatting applied; <see cref="Entities"/> anchors
/// formatting to character ranges in it.
/// <see cref="HasFormatting"/> distinguishes plain text from formatted text.
/// </summary>
public sealed record TelegramTextWithEntities(
    string PlainText,
    IReadOnlyList<TelegramTextEntity> Entities)
{
    /// <summary>
    /// Only the entity count decides this, so non-empty text with zero entities counts as
    /// unformatted. A null Entities list makes this getter throw.
    /// </summary>
    public bool HasFormatting => Entities.Count > 0;
}

/// <summary>
/// One run of text carrying a single accumulated inline style. A run is an unbroken stretch of
/// text whose formatting is identical for its whole length.
/// </summary>
public readonly record struct TelegramStyledRun(
    string Text,
    bool IsBold,
    bool IsItalic,
    bool IsUnderline,
    bool IsStrikethrough,
    bool IsCode,
    bool IsSpoiler = false,
    /// <summary>
    /// Identifies the spoiler this run belongs to.
    /// </summary>
    int SpoilerGroupId = 0,
    /// <summary>The link target this run displays; null when not a link.</summary>
    string? LinkUrl = null)
{
    /// <summary>Whether any inline formatting/link applies (i.e. not just raw text).</summary>
    public bool HasAnyStyle =>
        IsBold || IsItalic || IsUnderline || IsStrikethrough || IsCode || IsSpoiler ||
        !string.IsNullOrEmpty(LinkUrl);
}

/// <summary>
/// One paragraph of a <see cref="TelegramParsedDocument"/> — an ordered sequence of styled runs,
/// plus a whole-block kind and an optional language.
/// </summary>
public sealed record TelegramParsedParagraph(
    TelegramParagraphKind Kind,
    string? Language,
    IReadOnlyList<TelegramStyledRun> Runs);

/// <summary>
/// A message's parsed content: the raw source, the flat <see cref="PlainText"/> and
/// <see cref="Entities"/> view, and the structured <see cref="Paragraphs"/> form.
/// <see cref="ToTextWithEntities"/> returns the flat form.
/// </summary>
public sealed record TelegramParsedDocument(
    string RawSource,
    string PlainText,
    IReadOnlyList<TelegramTextEntity> Entities,
    IReadOnlyList<TelegramParsedParagraph> Paragraphs)
{
    /// <summary>
    /// This looks only at the flat Entities list, never at the runs in Paragraphs, so it always
    /// matches ToTextWithEntities().HasFormatting.
    /// </summary>
    public bool HasFormatting => Entities.Count > 0;

    /// <summary>
    /// One shared instance, built on shared zero-length arrays, so HasFormatting is false and
    /// Paragraphs is empty.
    /// </summary>
    public static readonly TelegramParsedDocument Empty = new(
        string.Empty, string.Empty, Array.Empty<TelegramTextEntity>(), Array.Empty<TelegramParsedParagraph>());

    /// <summary>
    /// This document's <see cref="TelegramTextWithEntities"/> view — its flat,
    /// unformatted-text-plus-formatting shape.
    /// </summary>
    public TelegramTextWithEntities ToTextWithEntities() => new(PlainText, Entities);
}
