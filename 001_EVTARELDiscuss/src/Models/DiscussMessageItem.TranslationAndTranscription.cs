/*
 * Adds the view state a chat bubble binds to: a full timestamp tooltip, on-demand translation,
 * voice-note transcription, link-preview cards and the release of decoded bitmaps. Each feature
 * keeps private backing fields that its Set, Apply, Hide, Clear and Copy methods write directly,
 * then raises one batch of PropertyChanged events covering the field and every derived property
 * computed from it. Translation and transcription follow the same cycle: a busy flag, then either
 * a result or an error message, plus methods that carry that state over from another item. Link
 * previews are accepted only for plain text messages, and bitmap release walks nested
 * grouped-media members so a whole album can be freed from one item.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Packaging;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Runtime.Versioning;
using System.Windows.Media.Imaging;
using System.IO.Compression;
using SystemShell = System.Windows.Shell;

namespace EVTAREL.Discuss.Models
{
    public partial class DiscussMessageItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Tooltip text for the time label. A scheduled, undeleted message shows its send time.
        /// Otherwise a grouped-media leader with more than one member shows the last member's
        /// creation time, falling back to its own CreatedAt. Both use a fixed invariant-culture
        /// English format, and an empty string means there is no usable time.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string FullTimestampTooltip
        {
            get
            {
                if (IsScheduledPending && !IsDeleted)
                {
                    // Scheduled but not yet delivered: surface when the message is
                    // supposed to go out instead of its (static) creation time.
                    try
                    {
                        // FromUnixTimeMilliseconds throws for values outside the DateTimeOffset
                        // range; the empty catch then drops through to the creation-time tooltip
                        // instead of failing the binding.
                        DateTime scheduledAtTip = DateTimeOffset.FromUnixTimeMilliseconds(_scheduledAtMs).LocalDateTime;
                        return $"Scheduled to send on {scheduledAtTip.ToString("dddd, MMMM d, yyyy 'at' h:mm tt", System.Globalization.CultureInfo.InvariantCulture)}";
                    }
                    catch
                    {
                    }
                }

                // For a media group, the last member's stamp is used only when it is positive. A
                // zero stamp on that member falls back to the leader's own CreatedAt instead of
                // producing an empty tooltip.
                long tooltipStamp = _isGroupedMediaLeader && _groupMediaItems.Count > 1
                    && _groupMediaItems[_groupMediaItems.Count - 1].CreatedAt > 0
                    ? _groupMediaItems[_groupMediaItems.Count - 1].CreatedAt
                    : CreatedAt;

                // Zero or negative means no stamp was recorded; an empty string lets the tooltip
                // stay hidden.
                if (tooltipStamp <= 0)
                    return string.Empty;

                try
                {
                    // Seconds appear here but not in the scheduled text. The edited suffix is
                    // added only to undeleted messages, so a deleted edited message shows the bare
                    // time.
                    DateTime localTime = DateTimeOffset.FromUnixTimeMilliseconds(tooltipStamp).LocalDateTime;
                    string formatted = localTime.ToString("dddd, MMMM d, yyyy 'at' h:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture);
                    return IsEdited && !IsDeleted ? $"{formatted} (edited)" : formatted;
                }
                catch
                {
                    // An out-of-range stamp yields an empty tooltip, the same as no stamp at all.
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Hash of the plain text the current translation was produced from.
        /// ClearTranslationIfSourceChanged and CopyTranslationStateFrom compare it with a fresh
        /// hash to find translations that no longer match the text.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string TranslationSourceTextHash
        {
            get { return _translationSourceTextHash; }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool HasVisibleTranslation
        {
            // Requires finished, non-blank translated text that the user has not hidden. The
            // IsTranslating check keeps an old result from showing while a new request runs.
            get { return !IsDeleted && IsTranslationVisible && !IsTranslating && !string.IsNullOrWhiteSpace(TranslatedText); }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool HasTranslationError
        {
            // Errors are hidden while a new attempt runs, although SetTranslatingState(true) also
            // clears the error text.
            get { return !IsDeleted && !IsTranslating && !string.IsNullOrWhiteSpace(TranslationError); }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool ShowTranslationSection
        {
            // Umbrella flag for the whole translation area: visible during a request, with a
            // result, or with an error, but never on a deleted message.
            get { return !IsDeleted && (IsTranslating || HasVisibleTranslation || HasTranslationError); }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public string TranslationFooterLabel
        {
            get
            {
                // Both tags go through ShortCodeForLang. An arrow is shown only when the two short
                // codes are non-blank and differ ignoring case. Equal codes, or a missing source,
                // fall back to the target alone, and no target gives the bare "Translated".
                string sourceShort = Services.ChatTranslationService.ShortCodeForLang(TranslationSourceLang);
                string targetShort = Services.ChatTranslationService.ShortCodeForLang(TranslationTargetLang);
                if (!string.IsNullOrWhiteSpace(sourceShort) && !string.IsNullOrWhiteSpace(targetShort)
                    && !string.Equals(sourceShort, targetShort, StringComparison.OrdinalIgnoreCase))
                {
                    return $"Translated · {sourceShort} → {targetShort}";
                }

                if (!string.IsNullOrWhiteSpace(targetShort))
                {
                    return $"Translated · {targetShort}";
                }

                return "Translated";
            }
        }

        /// <summary>
        /// Extract the plain-text body of this message that should be translated.
        /// </summary>
        public string GetTranslatablePlainText()
        {
            // Deleted and call messages have no user-authored text to translate.
            if (IsDeleted || IsCallMessage)
            {
                return null;
            }

            // Normalised to upper case so "voice", " Voice " and "VOICE" compare equal below; a
            // null type becomes empty and matches nothing.
            string messageType = (MessageType ?? string.Empty).Trim().ToUpperInvariant();
            if (messageType == "SYSTEM_EVENT")
            {
                return null;
            }

            // A voice or audio note whose content is an automatic caption is translated through
            // its transcript; with no transcript yet there is nothing to translate. Audio whose
            // content is a real caption falls through and is handled like normal text.
            if (IsAudioMedia || messageType == "VOICE" || messageType == "AUDIO")
            {
                if (IsAutoVoiceCaption(Content))
                {
                    return !HasTranscription ? null : Transcription.Trim();
                }
            }

            // Messages whose text body is not shown get no translation either, so hidden text is
            // never sent out.
            if (!ShowTextContent)
            {
                return null;
            }

            // EffectiveContent is trimmed first so the exact-match placeholder checks below work
            // on surrounding whitespace too.
            string raw = (EffectiveContent ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            // Generated media and attachment labels are not user text; translating them would only
            // turn the placeholder into another language. The emoji forms are matched exactly or
            // by prefix, and the plain forms ignore case.
            if (raw == "📷 Site photo"
                || raw.Equals("Site photo", StringComparison.OrdinalIgnoreCase)
                || raw == "🎥 Site video"
                || raw.Equals("Site video", StringComparison.OrdinalIgnoreCase)
                || raw.StartsWith("▶ Video", StringComparison.Ordinal)
                || raw.StartsWith("📄 ", StringComparison.Ordinal)
                || raw.StartsWith("📎 ", StringComparison.Ordinal))
            {
                return null;
            }

            // Formatting is reduced by ToPlainText before the text is returned. A body that
            // becomes blank after this, for example one made only of markup, yields null.
            string plain = Services.TelegramMessageFormatter.ToPlainText(raw).Trim();
            return string.IsNullOrWhiteSpace(plain) ? null : plain;
        }

        /// <summary>
        /// Marks a translation request as started or stopped. Notifications are raised only when
        /// the busy flag changes, or when starting clears a leftover error. Example: a failed item
        /// with an error calls this with true, the error is wiped and the UI updates even if the
        /// flag was already set. Calling false when idle changes nothing and keeps any error.
        /// </summary>
        public void SetTranslatingState(bool isTranslating)
        {
            bool wasStale = _isTranslating != isTranslating
                || (isTranslating && !string.IsNullOrEmpty(_translationError));

            _isTranslating = isTranslating;
            if (isTranslating)
            {
                _translationError = string.Empty;
            }

            if (wasStale)
            {
                OnPropertyChanged("IsTranslating");
                OnPropertyChanged("TranslationError");
                NotifyTranslationUiChanged();
            }
        }

        public void ApplyTranslationResult(
            string translatedText,
            string sourceLang,
            string targetLang,
            string sourceTextHash)
        {
            // Fields are written directly rather than through setters so the full batch of
            // notifications is raised once, after every field is consistent.
            _isTranslating = false;
            _translationError = string.Empty;
            _translatedText = translatedText ?? string.Empty;
            _translationSourceLang = sourceLang ?? string.Empty;
            // The target tag is normalised by NormalizeLangTag when it can be; if that returns
            // null the raw tag is trimmed and lower-cased, so a null target ends up as an empty
            // string.
            _translationTargetLang = Services.ChatTranslationService.NormalizeLangTag(targetLang)
                                     ?? (targetLang ?? string.Empty).Trim().ToLowerInvariant();
            _translationSourceTextHash = sourceTextHash ?? string.Empty;
            // A blank translated text stores the result but keeps the section hidden, and a
            // deleted message never shows a translation.
            _isTranslationVisible = !IsDeleted && !string.IsNullOrWhiteSpace(_translatedText);

            OnPropertyChanged("IsTranslating");
            OnPropertyChanged("TranslationError");
            OnPropertyChanged("TranslatedText");
            OnPropertyChanged("TranslationSourceLang");
            OnPropertyChanged("TranslationTargetLang");
            OnPropertyChanged("TranslationSourceTextHash");
            OnPropertyChanged("IsTranslationVisible");
            NotifyTranslationUiChanged();
        }

        /// <summary>
        /// Ends a request with a failure: the busy flag and visibility are cleared, and a blank
        /// message is replaced by a generic one so the error row never renders empty. Earlier
        /// translated text and language fields are left as they were.
        /// </summary>
        public void SetTranslationError(string errorMessage)
        {
            _isTranslating = false;
            _isTranslationVisible = false;
            _translationError = string.IsNullOrWhiteSpace(errorMessage)
                ? "Unable to translate message right now."
                : errorMessage.Trim();

            OnPropertyChanged("IsTranslating");
            OnPropertyChanged("IsTranslationVisible");
            OnPropertyChanged("TranslationError");
            NotifyTranslationUiChanged();
        }

        /// <summary>
        /// Drops every piece of translation state, including the stored source hash, so a later
        /// request starts from scratch.
        /// </summary>
        public void HideTranslation()
        {
            // When there is nothing to hide, return early so repeated calls do not raise a dozen
            // change events for no change.
            if (!_isTranslating && !_isTranslationVisible
                && string.IsNullOrEmpty(_translationError) && string.IsNullOrEmpty(_translatedText))
            {
                return;
            }

            _isTranslating = false;
            _isTranslationVisible = false;
            _translationError = string.Empty;
            _translatedText = string.Empty;
            _translationSourceLang = string.Empty;
            _translationTargetLang = string.Empty;
            _translationSourceTextHash = string.Empty;

            OnPropertyChanged("IsTranslating");
            OnPropertyChanged("IsTranslationVisible");
            OnPropertyChanged("TranslationError");
            OnPropertyChanged("TranslatedText");
            OnPropertyChanged("TranslationSourceLang");
            OnPropertyChanged("TranslationTargetLang");
            OnPropertyChanged("TranslationSourceTextHash");
            NotifyTranslationUiChanged();
        }

        /// <summary>
        /// Invalidates a translation whose source text has changed. If the message no longer has
        /// translatable text, everything is hidden. With a stored hash, a mismatch against the hash
        /// of the current text hides the translation. With no stored hash, the translation is kept,
        /// since there is nothing to compare.
        /// </summary>
        public void ClearTranslationIfSourceChanged()
        {
            // Same idle check as HideTranslation: an item with no translation state skips the text
            // extraction and hashing below.
            if (!_isTranslating && !_isTranslationVisible
                && string.IsNullOrEmpty(_translationError) && string.IsNullOrEmpty(_translatedText))
            {
                return;
            }

            string current = GetTranslatablePlainText();
            if (string.IsNullOrWhiteSpace(current))
            {
                HideTranslation();
                return;
            }

            if (!string.IsNullOrEmpty(_translationSourceTextHash))
            {
                // Hashes are compared ordinally, so any change in the extracted text, including
                // case, counts as a different source.
                string currentHash = Services.ChatTranslationService.ComputeSourceTextHash(current);
                if (!string.Equals(currentHash, _translationSourceTextHash, StringComparison.Ordinal))
                {
                    HideTranslation();
                }
            }
        }

        /// <summary>
        /// Carries translation state over from another item. Nothing is copied onto a deleted item
        /// or from a source without a visible translation section. A busy source only marks this
        /// item busy. A finished translation is applied only if this item's current text hashes to
        /// the source's stored hash, or the source has no hash.
        /// </summary>
        public void CopyTranslationStateFrom(DiscussMessageItem source)
        {
            if (source == null || !source.ShowTranslationSection || IsDeleted)
            {
                return;
            }

            if (source.IsTranslating)
            {
                // Only the busy flag is copied. The source's request is not tied to this item, so
                // this item stays busy until another call settles it.
                SetTranslatingState(true);
                return;
            }

            // The source's section may be showing only an error; errors are not copied.
            if (!source.HasVisibleTranslation)
            {
                return;
            }

            string currentSource = GetTranslatablePlainText();
            if (string.IsNullOrWhiteSpace(currentSource))
            {
                return;
            }

            string currentHash = Services.ChatTranslationService.ComputeSourceTextHash(currentSource);
            if (!string.IsNullOrEmpty(source._translationSourceTextHash)
                && !string.Equals(currentHash, source._translationSourceTextHash, StringComparison.Ordinal))
            {
                return;
            }

            // The hash computed from this item's own text is stored, not the source's hash, so
            // later ClearTranslationIfSourceChanged calls compare against what this item shows.
            ApplyTranslationResult(
                source.TranslatedText,
                source.TranslationSourceLang,
                source.TranslationTargetLang,
                currentHash);
        }

        /// <summary>
        /// Computed properties raise no events of their own. Every derived name a binding might
        /// read must be listed here, or views bound to it keep stale values after a translation
        /// change. This includes the footer, margin and timestamp-placement names.
        /// </summary>
        private void NotifyTranslationUiChanged()
        {
            OnPropertyChanged("HasVisibleTranslation");
            OnPropertyChanged("HasTranslationError");
            OnPropertyChanged("ShowTranslationSection");
            OnPropertyChanged("TranslationFooterLabel");
            OnPropertyChanged("ShowInlineVoiceTimestamp");
            OnPropertyChanged("ShowInlineSingleFileTimestamp");
            OnPropertyChanged("SingleFileContainerMargin");
            OnPropertyChanged("VoiceContainerMargin");
            OnPropertyChanged("ShowBottomFooterRow");
            OnPropertyChanged("ShowOverlayTimeOnHover");
            OnPropertyChanged("BottomFooterMargin");
            OnPropertyChanged("VisualMediaCornerRadius");
        }

        /// <summary>
        /// Setting the transcript raises only the property's own events and the transcript-derived
        /// ones. It never changes the expanded flag, so a new transcript stays collapsed unless
        /// expansion is set separately.
        /// </summary>
        public string Transcription
        {
            get { return _transcription; }
            set
            {
                // Null is stored as empty so the ordinal comparison and the blank checks elsewhere
                // never see null; assigning null over an empty value raises nothing.
                string normalized = value ?? string.Empty;
                if (!string.Equals(_transcription, normalized, StringComparison.Ordinal))
                {
                    _transcription = normalized;
                    OnPropertyChanged("Transcription");
                    OnPropertyChanged("HasCopyableTextOrCaption");
                    NotifyTranscriptionUiChanged();
                }
            }
        }

        /// <summary>
        /// Comma-separated language tags found in the transcript. Only TranscriptionFooterLabel
        /// reads them, so that is the only derived property raised.
        /// </summary>
        public string TranscriptionLangs
        {
            get { return _transcriptionLangs; }
            set
            {
                string normalized = value ?? string.Empty;
                if (!string.Equals(_transcriptionLangs, normalized, StringComparison.Ordinal))
                {
                    _transcriptionLangs = normalized;
                    OnPropertyChanged("TranscriptionLangs");
                    OnPropertyChanged("TranscriptionFooterLabel");
                }
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsTranscribing
        {
            get { return _isTranscribing; }
            // The private setter notifies on real changes only. SetTranscribingState writes the
            // field directly instead, so it can clear the error in the same batch.
            private set
            {
                if (_isTranscribing != value)
                {
                    _isTranscribing = value;
                    OnPropertyChanged("IsTranscribing");
                    NotifyTranscriptionUiChanged();
                }
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsTranscriptionExpanded
        {
            get { return _isTranscriptionExpanded; }
            private set
            {
                if (_isTranscriptionExpanded != value)
                {
                    _isTranscriptionExpanded = value;
                    OnPropertyChanged("IsTranscriptionExpanded");
                    NotifyTranscriptionUiChanged();
                }
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public string TranscriptionError
        {
            get { return _transcriptionError; }
            private set
            {
                string normalized = value ?? string.Empty;
                if (!string.Equals(_transcriptionError, normalized, StringComparison.Ordinal))
                {
                    _transcriptionError = normalized;
                    OnPropertyChanged("TranscriptionError");
                    NotifyTranscriptionUiChanged();
                }
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool HasTranscription
        {
            // Whitespace-only transcripts count as none, and a deleted message never reports one.
            get { return !IsDeleted && !string.IsNullOrWhiteSpace(Transcription); }
        }

        // Surface the per-voice inline transcribe affordance once the server has registered
        // this message (Id > 0) and it is neither pending nor failed.
        [System.Text.Json.Serialization.JsonIgnore]
        public bool ShowVoiceTranscribeButton
        {
            get
            {
                // Id > 0 is used as the sign the server has stored the message. Pending and failed
                // sends are excluded as well, so the button never appears for a local-only item.
                return IsAudioMedia && !IsDeleted && Id > 0
                    && DeliveryState != MessageDeliveryState.Sending
                    && DeliveryState != MessageDeliveryState.Failed;
            }
        }

        // Panel is visible only when explicitly expanded + has text + not currently transcribing.
        [System.Text.Json.Serialization.JsonIgnore]
        public bool HasVisibleVoiceTranscription
        {
            get
            {
                return IsAudioMedia && !IsDeleted && !IsTranscribing && IsTranscriptionExpanded && HasTranscription;
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool HasVoiceTranscriptionError
        {
            get
            {
                // An error is shown only for undeleted audio and only while no new attempt is
                // running.
                return IsAudioMedia && !IsDeleted && !IsTranscribing
                    && !string.IsNullOrWhiteSpace(TranscriptionError);
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool ShowVoiceTranscriptionSection
        {
            get
            {
                // Umbrella flag for the voice transcript area. It is true while transcribing, on
                // error, or when an expanded transcript exists. A collapsed transcript alone keeps
                // it hidden.
                return IsAudioMedia && !IsDeleted
                    && (IsTranscribing || HasVoiceTranscriptionError || HasVisibleVoiceTranscription);
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public string VoiceTranscribeButtonLabel
        {
            // While busy the button shows an ellipsis; otherwise the "A" glyph is used whether or
            // not a transcript exists.
            get { return IsTranscribing ? "…" : "A"; }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public string VoiceTranscribeButtonTooltip
        {
            get
            {
                // Priority order: busy first, then no transcript yet, then the expand or collapse
                // action for an existing one.
                if (IsTranscribing) return "Transcribing voice note...";
                if (!HasTranscription) return "Transcribe voice message (AI)";
                return IsTranscriptionExpanded ? "Hide transcript" : "Show transcript";
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public string VoiceTranscribeBtnBgHex
        {
            get
            {
                // The highlight applies while busy or while the transcript is open. Own messages
                // use the green palette and others the blue one, so the button matches its bubble.
                // An idle button uses muted colours.
                if (IsTranscribing || HasVisibleVoiceTranscription)
                    return Themes.ThemePalette.GetHex(IsOwnMessage ? "Evtarel.Soft.GreenBg" : "Evtarel.Soft.BlueBg");
                return Themes.ThemePalette.GetHex("Evtarel.Surface.Muted");
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public string VoiceTranscribeBtnBorderHex
        {
            get
            {
                if (IsTranscribing || HasVisibleVoiceTranscription)
                    return Themes.ThemePalette.GetHex(IsOwnMessage ? "Evtarel.Soft.GreenBrightBorder" : "Evtarel.Border.BlueMedium");
                return Themes.ThemePalette.GetHex("Evtarel.Border.Subtle");
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public string VoiceTranscribeBtnFgHex
        {
            get
            {
                if (IsTranscribing || HasVisibleVoiceTranscription)
                    return Themes.ThemePalette.GetHex(IsOwnMessage ? "Evtarel.Soft.GreenFg" : "Evtarel.Accent.Blue");
                return Themes.ThemePalette.GetHex("Evtarel.Text.Muted");
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public string TranscriptionFooterLabel
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_transcriptionLangs)) return "Transcript";
                // Tags are split and trimmed, upper-cased and de-duplicated. Example: " en, de
                // ,EN," becomes EN, DE, giving "Transcript · EN, DE". A value made only of commas
                // leaves nothing and falls back to the bare label.
                string[] langs = _transcriptionLangs
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(l => l.ToUpperInvariant())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                return langs.Length == 0 ? "Transcript" : "Transcript · " + string.Join(", ", langs);
            }
        }

        /// <summary>
        /// Mirrors SetTranslatingState. Events fire when the busy flag flips, or when starting a
        /// new attempt wipes a previous error.
        /// </summary>
        public void SetTranscribingState(bool isTranscribing)
        {
            bool wasStale = _isTranscribing != isTranscribing
                || (isTranscribing && !string.IsNullOrEmpty(_transcriptionError));

            _isTranscribing = isTranscribing;
            if (isTranscribing)
                _transcriptionError = string.Empty;

            if (wasStale)
            {
                OnPropertyChanged("IsTranscribing");
                OnPropertyChanged("TranscriptionError");
                NotifyTranscriptionUiChanged();
            }
        }

        /// <summary>
        /// Ends a transcription with its text. Null detectedLangs keeps the existing tags.
        /// Otherwise blanks are dropped, tags are trimmed, lower-cased and de-duplicated, for
        /// example [" EN", "", "de", "en"] becomes "en,de". The panel opens only when expand is
        /// true, the message is not deleted and the trimmed text is non-blank.
        /// </summary>
        public void ApplyTranscriptionResult(string transcript, System.Collections.Generic.IEnumerable<string> detectedLangs = null, bool expand = true)
        {
            _isTranscribing = false;
            _transcriptionError = string.Empty;
            // Written to the field, not the property, so the setter's partial notifications do not
            // fire ahead of the full batch below.
            _transcription = (transcript ?? string.Empty).Trim();

            if (detectedLangs != null)
            {
                _transcriptionLangs = string.Join(",",
                    detectedLangs
                        .Where(l => !string.IsNullOrWhiteSpace(l))
                        .Select(l => l.Trim().ToLowerInvariant())
                        .Distinct(StringComparer.OrdinalIgnoreCase));
            }

            _isTranscriptionExpanded = expand && !IsDeleted && !string.IsNullOrWhiteSpace(_transcription);

            OnPropertyChanged("IsTranscribing");
            OnPropertyChanged("TranscriptionError");
            OnPropertyChanged("Transcription");
            OnPropertyChanged("TranscriptionLangs");
            OnPropertyChanged("IsTranscriptionExpanded");
            OnPropertyChanged("HasCopyableTextOrCaption");
            NotifyTranscriptionUiChanged();
        }

        /// <summary>
        /// Stops the busy state and records a trimmed error, or a generic message when the error is
        /// blank. The transcript and expanded flag are left untouched.
        /// </summary>
        public void SetTranscriptionError(string errorMessage)
        {
            _isTranscribing = false;
            _transcriptionError = string.IsNullOrWhiteSpace(errorMessage)
                ? "Unable to transcribe voice message right now."
                : errorMessage.Trim();

            OnPropertyChanged("IsTranscribing");
            OnPropertyChanged("TranscriptionError");
            NotifyTranscriptionUiChanged();
        }

        /// <summary>
        /// Expansion is allowed only when a transcript exists, so expanding an item without one
        /// stores false. Any error is cleared here too. The early return skips events only when the
        /// flag is already correct and no error is showing.
        /// </summary>
        public void SetTranscriptionExpanded(bool expanded)
        {
            bool normalized = expanded && HasTranscription;
            if (_isTranscriptionExpanded == normalized && string.IsNullOrEmpty(_transcriptionError)) return;
            _isTranscriptionExpanded = normalized;
            _transcriptionError = string.Empty;
            OnPropertyChanged("IsTranscriptionExpanded");
            OnPropertyChanged("TranscriptionError");
            NotifyTranscriptionUiChanged();
        }

        /// <summary>
        /// Because of the normalisation in SetTranscriptionExpanded, toggling an item with no
        /// transcript leaves it collapsed and only clears a leftover error.
        /// </summary>
        public void ToggleTranscriptionExpanded()
        {
            SetTranscriptionExpanded(!IsTranscriptionExpanded);
        }

        /// <summary>
        /// Carries transcription state over from another item. A busy source marks this one busy. A
        /// transcript is copied only when this item has none, keeping this item's own tags if it
        /// already has some. When both have transcripts, only an open panel is carried over. Errors
        /// are never copied.
        /// </summary>
        public void CopyTranscriptionStateFrom(DiscussMessageItem source)
        {
            if (source == null || IsDeleted) return;

            if (source.IsTranscribing)
            {
                SetTranscribingState(true);
                return;
            }

            if (source.HasTranscription && !HasTranscription)
            {
                // The source's expanded flag is copied as-is. HasTranscription in the source
                // already rules out an empty transcript.
                _transcription = source.Transcription;
                if (string.IsNullOrWhiteSpace(_transcriptionLangs))
                    _transcriptionLangs = source.TranscriptionLangs;
                _isTranscriptionExpanded = source.IsTranscriptionExpanded;
                OnPropertyChanged("Transcription");
                OnPropertyChanged("TranscriptionLangs");
                OnPropertyChanged("IsTranscriptionExpanded");
                OnPropertyChanged("HasCopyableTextOrCaption");
                NotifyTranscriptionUiChanged();
                return;
            }

            // Transfer expanded state if source is expanded but we're not
            if (source.HasTranscription && HasTranscription && source.IsTranscriptionExpanded && !_isTranscriptionExpanded)
            {
                SetTranscriptionExpanded(true);
            }
        }

        /// <summary>
        /// Lists every transcript-derived name a binding may read. A new derived property must be
        /// added here or its view will not refresh.
        /// </summary>
        private void NotifyTranscriptionUiChanged()
        {
            OnPropertyChanged("HasTranscription");
            OnPropertyChanged("ShowVoiceTranscribeButton");
            OnPropertyChanged("HasVisibleVoiceTranscription");
            OnPropertyChanged("HasVoiceTranscriptionError");
            OnPropertyChanged("ShowVoiceTranscriptionSection");
            OnPropertyChanged("VoiceTranscribeButtonLabel");
            OnPropertyChanged("VoiceTranscribeButtonTooltip");
            OnPropertyChanged("VoiceTranscribeBtnBgHex");
            OnPropertyChanged("VoiceTranscribeBtnBorderHex");
            OnPropertyChanged("VoiceTranscribeBtnFgHex");
            OnPropertyChanged("TranscriptionFooterLabel");
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public DiscussLinkPreviewData LinkPreview
        {
            get { return _linkPreview; }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public BitmapSource LinkPreviewThumbnail
        {
            get { return _linkPreviewThumbnail; }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool ShowLinkPreview
        {
            get
            {
                // A card appears only for plain text messages that are not deleted. Calls, visual,
                // file and audio media, and image albums never show one, even when a preview
                // object is attached.
                return _linkPreview != null
                    && _linkPreview.HasPreview
                    && !IsDeleted
                    && !IsCallMessage
                    && !IsVisualMedia
                    && !IsFileMedia
                    && !IsAudioMedia
                    && !IsImageAlbumGroup;
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsEvtarelEntityPreview
        {
            // Entity previews are recognised by the "evtarel_" prefix on Kind, ignoring case; a
            // null preview or Kind yields false.
            get { return _linkPreview?.Kind?.StartsWith("evtarel_", StringComparison.OrdinalIgnoreCase) ?? false; }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public string LinkPreviewSiteLabel
        {
            get
            {
                // An explicit site name wins. Otherwise the host is taken from the canonical URL,
                // or from the original URL when no canonical one exists.
                if (!string.IsNullOrWhiteSpace(_linkPreview?.SiteName))
                {
                    return _linkPreview.SiteName;
                }

                return Services.LinkPreviewService.ExtractDisplayHost(_linkPreview?.CanonicalUrl ?? _linkPreview?.Url);
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public string LinkPreviewBadge
        {
            get { return _linkPreview?.Badge ?? string.Empty; }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool HasLinkPreviewBadge
        {
            get { return ShowLinkPreview && !string.IsNullOrWhiteSpace(LinkPreviewBadge); }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public string LinkPreviewTitle
        {
            get { return _linkPreview?.Title ?? string.Empty; }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public string LinkPreviewDescription
        {
            get { return _linkPreview?.Description ?? string.Empty; }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool HasLinkPreviewDescription
        {
            get { return ShowLinkPreview && !string.IsNullOrWhiteSpace(LinkPreviewDescription); }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool HasLinkPreviewThumbnail
        {
            get { return ShowLinkPreview && _linkPreviewThumbnail != null; }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsVideoLinkPreview
        {
            get
            {
                return ShowLinkPreview
                    && Services.LinkPreviewService.IsVideoPreviewUrl(LinkPreviewUrl, _linkPreview?.Kind);
            }
        }

        /// <summary>
        /// True when the preview thumbnail should render as a full-width "hero" card
        /// at the top of the preview — either because the target is a video or because
        /// the image is clearly landscape/banner shaped.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsHeroLinkPreviewThumbnail
        {
            get
            {
                if (!HasLinkPreviewThumbnail)
                {
                    return false;
                }

                if (IsVideoLinkPreview)
                {
                    return true;
                }

                // Video targets are always hero. Other images must be at least 200 pixels wide and
                // wider than 1.15 times their height. Example: 400x300 gives 345, and 400 > 345
                // makes it hero. 300x280 gives 322, so the image stays compact. 180x100 fails the
                // minimum width.
                return _linkPreviewThumbnail != null
                    && _linkPreviewThumbnail.PixelWidth >= 200
                    && _linkPreviewThumbnail.PixelWidth > (_linkPreviewThumbnail.PixelHeight * 1.15);
            }
        }

        /// <summary>Alias of <see cref="IsHeroLinkPreviewThumbnail"/> used by XAML setters.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool ShowHeroLinkPreviewThumbnail
        {
            get { return IsHeroLinkPreviewThumbnail; }
        }

        /// <summary>True when the preview has a thumb and should still render it alongside its text (not as the hero).</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool ShowCompactLinkPreviewThumbnail
        {
            get { return HasLinkPreviewThumbnail && !IsHeroLinkPreviewThumbnail; }
        }

        /// <summary>Meta lines provided by the preview.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public IReadOnlyList<string> LinkPreviewMetaChips
        {
            // An empty array stands in for null so bindings can enumerate the chips without a null
            // check.
            get { return (IReadOnlyList<string>?)_linkPreview?.MetaChips ?? Array.Empty<string>(); }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool HasLinkPreviewMetaChips
        {
            get { return ShowLinkPreview && (_linkPreview?.MetaChips?.Count ?? 0) > 0; }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public string LinkPreviewAccentKind
        {
            // A missing or blank accent defaults to "blue".
            get { return string.IsNullOrWhiteSpace(_linkPreview?.Accent) ? "blue" : _linkPreview.Accent; }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public string LinkPreviewIconKind
        {
            get
            {
                // Kind is lower-cased so the mapping ignores case. Known entity kinds get their
                // own icon, other "evtarel_" kinds share a generic one, and everything else,
                // including a null preview, is "web".
                string kind = (_linkPreview?.Kind ?? string.Empty).ToLowerInvariant();
                return kind switch
                {
                    "evtarel_schedule" or "evtarel_shared_schedule" => "schedule",
                    "evtarel_wms" => "wms",
                    "evtarel_transmittal" => "transmittal",
                    "evtarel_drawing" => "drawing",
                    _ when kind.StartsWith("evtarel_", StringComparison.Ordinal) => "evtarel",
                    _ => "web"
                };
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public string LinkPreviewUrl
        {
            get
            {
                // The canonical URL is preferred, then the original URL. Each must pass
                // TryValidateSafeExternalUrl with custom schemes disallowed, and the validated
                // output is returned rather than the raw string. If neither passes, the result is
                // empty, so the tooltip is empty and the video check receives an empty URL.
                if (!string.IsNullOrWhiteSpace(_linkPreview?.CanonicalUrl) &&
                    Services.TelegramMessageFormatter.TryValidateSafeExternalUrl(
                        _linkPreview.CanonicalUrl,
                        out string canonical))
                {
                    return canonical;
                }

                if (!string.IsNullOrWhiteSpace(_linkPreview?.Url) &&
                    Services.TelegramMessageFormatter.TryValidateSafeExternalUrl(
                        _linkPreview.Url,
                        out string primary))
                {
                    return primary;
                }

                return string.Empty;
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public string LinkPreviewTooltip
        {
            get { return LinkPreviewUrl; }
        }

        /// <summary>
        /// Attaches a fetched preview. The same kind gates as ShowLinkPreview apply here, so a
        /// rejected preview also clears any preview already stored. The URL key stored with it is
        /// what ClearLinkPreviewIfUrlChanged compares against later.
        /// </summary>
        public void ApplyLinkPreview(DiscussLinkPreviewData preview, BitmapSource thumbnail = null)
        {
            if (preview == null || !preview.HasPreview || IsDeleted || IsCallMessage || IsVisualMedia || IsFileMedia || IsAudioMedia || IsImageAlbumGroup)
            {
                ClearLinkPreview();
                return;
            }

            // The preview's own normalised URL is used when present; otherwise the raw URL is
            // normalised here.
            string key = !string.IsNullOrWhiteSpace(preview.NormalizedUrl)
                ? preview.NormalizedUrl
                : Services.LinkPreviewService.NormalizeUrlKey(preview.Url);

            _linkPreview = preview;
            _linkPreviewUrlKey = key;
            // With no new thumbnail, the current bitmap is kept when the preview names an image
            // URL and dropped when it names none. An earlier thumbnail therefore survives a
            // re-apply that carries no image.
            if (thumbnail != null)
            {
                _linkPreviewThumbnail = thumbnail;
            }
            else if (string.IsNullOrWhiteSpace(preview.ImageUrl))
            {
                _linkPreviewThumbnail = null;
            }

            NotifyLinkPreviewUiChanged();
        }

        /// <summary>
        /// Swaps only the thumbnail and raises only the thumbnail-dependent names. The reference
        /// check skips work when the same bitmap, or null over null, is set again.
        /// </summary>
        public void SetLinkPreviewThumbnail(BitmapSource thumbnail)
        {
            if (ReferenceEquals(_linkPreviewThumbnail, thumbnail))
            {
                return;
            }

            _linkPreviewThumbnail = thumbnail;
            OnPropertyChanged("LinkPreviewThumbnail");
            OnPropertyChanged("HasLinkPreviewThumbnail");
            OnPropertyChanged("IsVideoLinkPreview");
            OnPropertyChanged("IsHeroLinkPreviewThumbnail");
            OnPropertyChanged("ShowHeroLinkPreviewThumbnail");
            OnPropertyChanged("ShowCompactLinkPreviewThumbnail");
        }

        /// <summary>True when this instance still owns a decoded bitmap (main, reply-quote, link-preview, or blur).</summary>
        private bool HasOwnDecodedBitmap(bool includeBlur)
        {
            // A single non-null field is enough. Blur is included only on request, since it is
            // counted separately from full decodes.
            return _thumbnailSource != null
                || _replyToThumbnailSource != null
                || _linkPreviewThumbnail != null
                || (includeBlur && _blurThumbnailSource != null);
        }

        /// <summary>Unconditionally drops every main/reply-quote/link-preview (and optionally blur) bitmap this instance owns.</summary>
        private void ReleaseOwnDecodedBitmaps(bool includeBlur)
        {
            if (_thumbnailSource != null)
            {
                // Cleared through the property setters so any bindings are notified and let go of
                // the bitmap. Assigning the fields directly would leave views holding it.
                ThumbnailSource = null;
            }

            if (_replyToThumbnailSource != null)
            {
                ReplyToThumbnailSource = null;
            }

            if (_linkPreviewThumbnail != null)
            {
                SetLinkPreviewThumbnail(null);
            }

            if (includeBlur && _blurThumbnailSource != null)
            {
                // Resetting the attempt flag together with the blur image means the blur counts as
                // not yet tried, so it can be decoded again later.
                _blurThumbnailSource = null;
                _blurDecodeAttempted = false;
                OnPropertyChanged("BlurThumbnailSource");
                OnPropertyChanged("HasBlurThumbnail");
                OnPropertyChanged("ShowPhotoBlurPlaceholder");
            }
        }

        /// <summary>Yields the items reachable through this item's group members (depth-first, de-duplicated by reference). Exclusive of <c>this</c>.</summary>
        private IEnumerable<DiscussMessageItem> EnumerateReachableGroupItems()
        {
            // This is an iterator, so none of this runs until enumeration starts, and callers that
            // stop early never walk the rest of the tree.
            List<DiscussMessageItem> direct = _groupMediaItems;
            if (direct == null || direct.Count == 0)
            {
                yield break;
            }

            // Seeding the visited set with this item excludes it from the results and stops cycles
            // that point back to it. Reference equality keeps two distinct instances apart even if
            // Equals is overridden.
            var visited = new HashSet<DiscussMessageItem>(ReferenceEqualityComparer.Instance) { this };
            // Despite its name this is a stack, so members come out depth-first in reverse push
            // order. Each one is yielded before its own members are queued.
            var queue = new Stack<DiscussMessageItem>(direct.Count);
            for (int i = 0; i < direct.Count; i++)
            {
                DiscussMessageItem member = direct[i];
                if (member != null && visited.Add(member))
                {
                    queue.Push(member);
                }
            }

            while (queue.Count > 0)
            {
                DiscussMessageItem current = queue.Pop();
                yield return current;

                List<DiscussMessageItem> nested = current._groupMediaItems;
                if (nested == null || nested.Count == 0)
                {
                    continue;
                }

                for (int i = 0; i < nested.Count; i++)
                {
                    DiscussMessageItem member = nested[i];
                    // Each item is yielded at most once, however many groups contain it, and null
                    // members are skipped.
                    if (member != null && visited.Add(member))
                    {
                        queue.Push(member);
                    }
                }
            }
        }

        /// <summary>
        /// Reports whether this item or any member reachable through its groups still holds a
        /// decoded bitmap. It stops at the first one found.
        /// </summary>
        public bool HasAnyDecodedBitmap(bool includeBlur = false)
        {
            if (HasOwnDecodedBitmap(includeBlur))
            {
                return true;
            }

            foreach (DiscussMessageItem group in EnumerateReachableGroupItems())
            {
                if (group.HasOwnDecodedBitmap(includeBlur))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Frees bitmaps on this item, then on every reachable group member. Each release notifies
        /// bindings through the member's own setters.
        /// </summary>
        public void ReleaseDecodedBitmaps(bool includeBlur = false)
        {
            ReleaseOwnDecodedBitmaps(includeBlur);
            foreach (DiscussMessageItem group in EnumerateReachableGroupItems())
            {
                group.ReleaseOwnDecodedBitmaps(includeBlur);
            }
        }

        public void ClearLinkPreview()
        {
            // Early return when nothing is set, so repeated clears raise no events.
            if (_linkPreview == null && _linkPreviewThumbnail == null && string.IsNullOrEmpty(_linkPreviewUrlKey))
            {
                return;
            }

            _linkPreview = null;
            _linkPreviewThumbnail = null;
            // The key is reset to empty, not null, matching the IsNullOrEmpty check above.
            _linkPreviewUrlKey = string.Empty;
            NotifyLinkPreviewUiChanged();
        }

        /// <summary>
        /// Drops a stored preview once the message no longer links to the same place. A message
        /// with no previewable URL loses the preview. Otherwise the new URL is normalised and
        /// compared with the stored key ignoring case, so a change only in the case of the link
        /// keeps the card.
        /// </summary>
        public void ClearLinkPreviewIfUrlChanged()
        {
            if (_linkPreview == null)
            {
                return;
            }

            string url = Services.LinkPreviewService.ExtractPreviewableUrl(this);
            if (string.IsNullOrWhiteSpace(url))
            {
                ClearLinkPreview();
                return;
            }

            string key = Services.LinkPreviewService.NormalizeUrlKey(url);
            if (!string.Equals(key, _linkPreviewUrlKey, StringComparison.OrdinalIgnoreCase))
            {
                ClearLinkPreview();
            }
        }
    }
}
