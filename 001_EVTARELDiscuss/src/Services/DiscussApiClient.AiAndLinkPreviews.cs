/*
 * Sends AI rewrite, voice transcription, thread catch-up, link preview and preview image requests
 * to the configured server, and turns each HTTP reply into a result object instead of throwing on
 * bad replies. Each public async method checks its input, builds the URL from _auth.ServerUrl and
 * sends through SendWithBestTokenAsync. It then reads the body through ReadBoundedStringAsync with
 * the MaxJsonResponseBytes cap and hands 401 and 403 replies to the auth-failure inspectors.
 * Finally it passes the status and body to a matching internal static Parse method. The parsers
 * check in a fixed order: plan gate on 403 where the feature has one, then 429, other non-2xx,
 * empty body, and the JSON last. Every failure becomes Success false with a readable ErrorMessage.
 * Link and image URLs pass through LinkPreviewService checks before they reach a result or the
 * image proxy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Services
{
    public sealed partial class DiscussApiClient
    {
        /// <summary>
        /// Maps an AI-assist reply to a DiscussAiAssistResponse, and a bad body never escapes as an
        /// exception because the JSON path ends in a catch-all. The 403 branch comes first so the
        /// plan gate is not swallowed by the generic non-2xx branch further down.
        /// </summary>
        internal static DiscussAiAssistResponse ParseAiAssistResponse(
            System.Net.HttpStatusCode statusCode,
            string rawBody,
            string fallbackMode = "proofread")
        {
            // Mode is echoed on every failure result. Null or blank gives "proofread", and "
            // Rewrite " gives "rewrite".
            string mode = string.IsNullOrWhiteSpace(fallbackMode)
                ? "proofread"
                : fallbackMode.Trim().ToLowerInvariant();

            // The integer form drives the range checks below, so any 2xx counts as success. For
            // example, 204 passes the range check and then fails on the empty-body check.
            int code = (int)statusCode;

            // Plan-gate (403). Server returns a structured detail object:
            //   {"detail": {"code": "PAID_PLAN_REQUIRED", "plan_tier": "free", "message": "..."}}
            if (statusCode == System.Net.HttpStatusCode.Forbidden)
            {
                // These defaults are returned when the body gives nothing usable. paidPlanRequired
                // stays false unless the server sends the exact gate code.
                string planTier = "free";
                string message = "AI writing assistant is available on Plus, Pro, Team, and Enterprise plans.";
                bool paidPlanRequired = false;
                // Only bodies that begin with an object brace are parsed, so an HTML or plain-text
                // 403 page skips JSON parsing and keeps the defaults.
                if (!string.IsNullOrWhiteSpace(rawBody) && rawBody.TrimStart().StartsWith("{", StringComparison.Ordinal))
                {
                    try
                    {
                        using JsonDocument gateDoc = JsonDocument.Parse(rawBody);
                        if (gateDoc.RootElement.ValueKind == JsonValueKind.Object
                            && gateDoc.RootElement.TryGetProperty("detail", out JsonElement detail))
                        {
                            // An object detail can set the code, tier and message. A string detail
                            // only replaces the message and never marks a plan gate.
                            if (detail.ValueKind == JsonValueKind.Object)
                            {
                                string gateCode = GetStr(detail, "code", "");
                                // The code is compared ignoring case, so "paid_plan_required" also
                                // counts. Any other code, or none, leaves this an ordinary 403,
                                // though tier and message may still be taken.
                                if (string.Equals(gateCode, "PAID_PLAN_REQUIRED", StringComparison.OrdinalIgnoreCase))
                                {
                                    paidPlanRequired = true;
                                }
                                // The tier is lowercased, so "Pro" is stored as "pro". A blank
                                // tier keeps "free".
                                string serverPlan = GetStr(detail, "plan_tier", "").Trim().ToLowerInvariant();
                                if (!string.IsNullOrWhiteSpace(serverPlan))
                                {
                                    planTier = serverPlan;
                                }
                                string serverMessage = GetStr(detail, "message", "");
                                if (!string.IsNullOrWhiteSpace(serverMessage))
                                {
                                    message = serverMessage;
                                }
                            }
                            else if (detail.ValueKind == JsonValueKind.String)
                            {
                                message = detail.GetString() ?? message;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        DiscussDiagnosticLogger.TraceSwallowed("api", "parse_ai_assist_response", ex);
                        // Best-effort; we already logged the failure above.
                    }
                }

                // Only this result sets IsPaidPlanRequired and PlanTier. Both 403 results pass the
                // message through SanitizeAndTruncateError with a 300 limit.
                if (paidPlanRequired)
                {
                    return new DiscussAiAssistResponse
                    {
                        Success = false,
                        Mode = mode,
                        IsPaidPlanRequired = true,
                        PlanTier = planTier,
                        ErrorMessage = SanitizeAndTruncateError(message, maxLen: 300),
                    };
                }

                // A bare 403 is not a plan gate.
                return new DiscussAiAssistResponse
                {
                    Success = false,
                    Mode = mode,
                    ErrorMessage = SanitizeAndTruncateError(message, maxLen: 300),
                };
            }
            // 429 is tested before the range check because it is also non-2xx. Its message is
            // fixed and the body is not looked at.
            if (code == 429)
            {
                return new DiscussAiAssistResponse
                {
                    Success = false,
                    Mode = mode,
                    IsRateLimited = true,
                    ErrorMessage = "Too many AI requests. Please wait a moment.",
                };
            }
            // Other failures prefer the detail from TryExtractDetail. For a 404 with no usable
            // detail, the message becomes "AI writing assistant failed (HTTP 404)."
            if (code < 200 || code >= 300)
            {
                string detail = SanitizeAndTruncateError(TryExtractDetail(rawBody), maxLen: 300);
                return new DiscussAiAssistResponse
                {
                    Success = false,
                    Mode = mode,
                    ErrorMessage = string.IsNullOrWhiteSpace(detail)
                        ? $"AI writing assistant failed (HTTP {code})."
                        : detail,
                };
            }

            // A 2xx with a blank body is treated as a failure, so a result never has Success true
            // without text.
            if (string.IsNullOrWhiteSpace(rawBody))
            {
                return new DiscussAiAssistResponse
                {
                    Success = false,
                    Mode = mode,
                    ErrorMessage = "Empty AI response from server.",
                };
            }

            // Any exception while reading the JSON, including malformed text, lands in the bare
            // catch below and becomes a parse-failure result.
            try
            {
                using JsonDocument doc = JsonDocument.Parse(rawBody);
                JsonElement root = doc.RootElement;
                // An array or scalar root is rejected, since every field below is read as an
                // object property.
                if (root.ValueKind != JsonValueKind.Object)
                {
                    return new DiscussAiAssistResponse
                    {
                        Success = false,
                        Mode = mode,
                        ErrorMessage = "Invalid AI response format.",
                    };
                }

                // Quick replies are optional: a missing or non-array quick_replies leaves the list
                // empty rather than failing the reply.
                var quickReplies = new List<DiscussAiQuickReply>();
                if (root.TryGetProperty("quick_replies", out JsonElement qrEl)
                    && qrEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement item in qrEl.EnumerateArray())
                    {
                        // Entries that are not objects, or whose trimmed text is blank, are
                        // skipped. The key is lowercased and the label kept as sent, so
                        // {"key":"YES","text":"Sure"} gives key "yes".
                        if (item.ValueKind != JsonValueKind.Object) continue;
                        string text = GetStr(item, "text", "").Trim();
                        if (string.IsNullOrWhiteSpace(text)) continue;
                        string key = GetStr(item, "key", "").Trim().ToLowerInvariant();
                        string label = GetStr(item, "label", "").Trim();
                        quickReplies.Add(new DiscussAiQuickReply
                        {
                            Key = key,
                            Label = label,
                            Text = text,
                        });
                    }
                }

                // When rewritten_text is blank, the first kept quick reply supplies the text. For
                // example, rewritten_text "" with quick_replies [{"text":"Sure!"}] yields "Sure!".
                string rewritten = GetStr(root, "rewritten_text", "").Trim();
                if (string.IsNullOrWhiteSpace(rewritten) && quickReplies.Count > 0)
                {
                    rewritten = quickReplies[0].Text;
                }
                // Success needs text from one of the two sources. With neither, the reply is
                // reported as an empty suggestion even though the HTTP call succeeded.
                if (string.IsNullOrWhiteSpace(rewritten))
                {
                    return new DiscussAiAssistResponse
                    {
                        Success = false,
                        Mode = mode,
                        ErrorMessage = "AI returned an empty suggestion.",
                    };
                }

                // These three values stay null unless the property is a JSON string, so a number
                // or null in the body does not throw here.
                string? detectedLang = null;
                if (root.TryGetProperty("detected_lang", out JsonElement dlEl)
                    && dlEl.ValueKind == JsonValueKind.String)
                {
                    detectedLang = dlEl.GetString();
                }
                string? tone = null;
                if (root.TryGetProperty("tone", out JsonElement toneEl)
                    && toneEl.ValueKind == JsonValueKind.String)
                {
                    tone = toneEl.GetString();
                }
                string? targetLang = null;
                if (root.TryGetProperty("target_lang", out JsonElement tlEl)
                    && tlEl.ValueKind == JsonValueKind.String)
                {
                    targetLang = tlEl.GetString();
                }

                // The server's mode is used as sent, without trimming or lowercasing. Only a blank
                // one falls back to the normalised request mode.
                string serverMode = GetStr(root, "mode", "");
                var resp = new DiscussAiAssistResponse
                {
                    Success = true,
                    RewrittenText = rewritten,
                    DetectedLang = detectedLang,
                    Mode = string.IsNullOrWhiteSpace(serverMode) ? mode : serverMode,
                    Tone = tone,
                    TargetLang = targetLang,
                    Cached = GetBool(root, "cached", false),
                    Model = GetStr(root, "model", ""),
                    QuickReplies = quickReplies,
                };
                return resp;
            }
            catch
            {
                return new DiscussAiAssistResponse
                {
                    Success = false,
                    Mode = mode,
                    ErrorMessage = "Failed to parse AI writing response.",
                };
            }
        }

        /// <summary>
        /// Ask the server to transcribe a voice message that was already uploaded.
        /// </summary>
        public async Task<DiscussVoiceTranscriptionResponse> TranscribeVoiceMessageAsync(
            long messageId,
            CancellationToken ct = default)
        {
            // Ids of zero or below return at once without a network call, and the early result
            // keeps the given id.
            if (messageId <= 0)
            {
                return new DiscussVoiceTranscriptionResponse
                {
                    Success = false,
                    MessageId = messageId,
                    ErrorMessage = "Voice message is not uploaded yet.",
                };
            }

            string root = _auth.ServerUrl.TrimEnd('/');
            string url = $"{root}/api/mobile/v1/discussion/messages/{messageId}/transcribe";

            // A factory is passed rather than a built request, because an HttpRequestMessage can
            // be sent only once; a new one can be made whenever SendWithBestTokenAsync asks for
            // it.
            HttpResponseMessage resp = await SendWithBestTokenAsync(
                    () => new HttpRequestMessage(HttpMethod.Post, url),
                    ct)
                .ConfigureAwait(false);
            string body;
            try
            {
                // The body is always read before the status is examined, so even an error reply's
                // detail text reaches the parser.
                body = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct)
                    .ConfigureAwait(false);
                // 401 and 403 bodies are handed to InspectSingleAuthFailureFromBody, but parsing
                // still follows, so the caller gets a result object for these statuses too.
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized
                    || resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    InspectSingleAuthFailureFromBody(resp.StatusCode, body);
                }
                // The finally block disposes the response on every path, including when reading
                // the body throws.
                return ParseVoiceTranscriptionResponse(resp.StatusCode, body, messageId);
            }
            finally { resp?.Dispose(); }
        }

        /// <summary>
        /// Maps a transcription reply to a result. There is no plan-gate branch here, so a 403 goes
        /// to the generic failure path. fallbackMessageId is used whenever the body gives no
        /// positive id.
        /// </summary>
        internal static DiscussVoiceTranscriptionResponse ParseVoiceTranscriptionResponse(
            System.Net.HttpStatusCode statusCode,
            string rawBody,
            long fallbackMessageId = 0)
        {
            int code = (int)statusCode;
            // Rate limiting is checked first, so the generic branch below never handles a 429.
            if (code == 429)
            {
                return new DiscussVoiceTranscriptionResponse
                {
                    Success = false,
                    MessageId = fallbackMessageId,
                    IsRateLimited = true,
                    ErrorMessage = "Too many transcription requests. Please wait a minute.",
                };
            }
            // For example, a 500 with no extractable detail gives "Transcription failed (HTTP
            // 500)."
            if (code < 200 || code >= 300)
            {
                string detail = SanitizeAndTruncateError(TryExtractDetail(rawBody), maxLen: 300);
                return new DiscussVoiceTranscriptionResponse
                {
                    Success = false,
                    MessageId = fallbackMessageId,
                    ErrorMessage = string.IsNullOrWhiteSpace(detail)
                        ? $"Transcription failed (HTTP {code})."
                        : detail,
                };
            }
            if (string.IsNullOrWhiteSpace(rawBody))
            {
                return new DiscussVoiceTranscriptionResponse
                {
                    Success = false,
                    MessageId = fallbackMessageId,
                    ErrorMessage = "Empty transcription response from server.",
                };
            }

            try
            {
                using JsonDocument doc = JsonDocument.Parse(rawBody);
                JsonElement root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    return new DiscussVoiceTranscriptionResponse
                    {
                        Success = false,
                        MessageId = fallbackMessageId,
                        ErrorMessage = "Invalid transcription response format.",
                    };
                }

                // A missing, zero or negative id falls back to the requested id on both the
                // success and no-speech results.
                long id = GetLong(root, "id", 0L);
                string transcription = GetStr(root, "transcription", "").Trim();
                // A blank transcription after trimming is reported as no speech rather than as
                // success with empty text.
                if (string.IsNullOrWhiteSpace(transcription))
                {
                    return new DiscussVoiceTranscriptionResponse
                    {
                        Success = false,
                        MessageId = id > 0 ? id : fallbackMessageId,
                        ErrorMessage = "No speech detected in audio.",
                    };
                }

                // Language tags are trimmed, lowercased and de-duplicated in first-seen order, and
                // non-strings and blanks are dropped. For example, ["EN", "en", " fr ", 3] gives
                // ["en", "fr"].
                var detected = new List<string>();
                if (root.TryGetProperty("detected_languages", out JsonElement langs)
                    && langs.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement item in langs.EnumerateArray())
                    {
                        if (item.ValueKind != JsonValueKind.String) continue;
                        string tag = item.GetString()?.Trim().ToLowerInvariant() ?? "";
                        if (!string.IsNullOrWhiteSpace(tag)
                            && !detected.Contains(tag, StringComparer.OrdinalIgnoreCase))
                        {
                            detected.Add(tag);
                        }
                    }
                }

                // Cached defaults to false when the server leaves it out.
                return new DiscussVoiceTranscriptionResponse
                {
                    Success = true,
                    MessageId = id > 0 ? id : fallbackMessageId,
                    Transcription = transcription,
                    DetectedLanguages = detected,
                    Cached = GetBool(root, "cached", false),
                };
            }
            catch
            {
                return new DiscussVoiceTranscriptionResponse
                {
                    Success = false,
                    MessageId = fallbackMessageId,
                    ErrorMessage = "Failed to parse transcription response.",
                };
            }
        }

        /// <summary>
        /// Ask the server for a thread catch-up. Returns a structured response whose
        /// <see cref="DiscussCatchUpResponse.IsPaidPlanRequired"/> is true when an HTTP 403
        /// carries the paid-plan code and whose <see cref="DiscussCatchUpResponse.IsRateLimited"/>
        /// is true on HTTP 429, matching the AI-assist 403/429 contract.
        /// </summary>
        public async Task<DiscussCatchUpResponse> RequestThreadCatchUpAsync(
            DiscussCatchUpRequest req,
            CancellationToken ct = default)
        {
            // A null request or blank ThreadId returns at once with no network call, and Scope and
            // BriefStyle stay unset on that result.
            if (req == null || string.IsNullOrWhiteSpace(req.ThreadId))
            {
                return new DiscussCatchUpResponse
                {
                    Success = false,
                    ErrorMessage = "Select a conversation first.",
                };
            }
            // A blank scope becomes "recent" and a blank style becomes "catchup". Both are
            // lowercased and used in the payload and as parser fallbacks.
            string scope = string.IsNullOrWhiteSpace(req.Scope)
                ? "recent"
                : req.Scope.Trim().ToLowerInvariant();
            string briefStyle = string.IsNullOrWhiteSpace(req.BriefStyle)
                ? "catchup"
                : req.BriefStyle.Trim().ToLowerInvariant();

            string serverRoot = _auth.ServerUrl.TrimEnd('/');
            string url = serverRoot + "/api/mobile/v1/discussion/catchup";

            // targetLang stays null when none was given. Otherwise NormalizeLangTag's result is
            // used, and if that is null the tag is only trimmed and lowercased.
            string? targetLang = null;
            if (!string.IsNullOrWhiteSpace(req.TargetLang))
            {
                targetLang = ChatTranslationService.NormalizeLangTag(req.TargetLang)
                             ?? req.TargetLang.Trim().ToLowerInvariant();
            }

            // The anonymous type's member names become the JSON keys as written, so these
            // snake_case names must match the server; null values such as target_lang are written
            // as JSON null under default options. The limit is clamped to 5..80, so a Limit of 0
            // is sent as 5 and 200 as 80.
            var payload = new
            {
                thread_id = req.ThreadId.Trim(),
                scope,
                brief_style = briefStyle,
                limit = Math.Clamp(req.Limit, 5, 80),
                since_timestamp_ms = req.SinceTimestampMs,
                target_lang = targetLang,
                force_refresh = req.ForceRefresh,
            };
            // The payload is serialised once outside the factory, so every request the factory
            // builds carries the same JSON.
            string requestJson = JsonSerializer.Serialize(payload);

            // Each call of the factory wraps the same string in a fresh StringContent, since
            // content belongs to the single request it is sent with.
            HttpResponseMessage resp = await SendWithBestTokenAsync(() =>
            {
                var msg = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(requestJson, System.Text.Encoding.UTF8, "application/json"),
                };
                return msg;
            }, ct).ConfigureAwait(false);

            string body;
            try
            {
                body = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct)
                    .ConfigureAwait(false);
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized
                    || resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    InspectSingleAuthFailureFromBody(resp.StatusCode, body);
                }
                // The normalised scope and style are passed in, so failure results still carry
                // what was asked for.
                return ParseCatchUpResponse(resp.StatusCode, body, scope, briefStyle);
            }
            finally { resp?.Dispose(); }
        }

        /// <summary>
        /// Maps a catch-up reply to a DiscussCatchUpResponse in the same order as the AI parser:
        /// plan gate on 403, then 429, other non-2xx, empty body, then the JSON. Scope and style
        /// come from the server when present, otherwise from the normalised fallbacks.
        /// </summary>
        internal static DiscussCatchUpResponse ParseCatchUpResponse(
            System.Net.HttpStatusCode statusCode,
            string rawBody,
            string fallbackScope = "recent",
            string fallbackStyle = "catchup")
        {
            string scope = string.IsNullOrWhiteSpace(fallbackScope)
                ? "recent"
                : fallbackScope.Trim().ToLowerInvariant();
            string style = string.IsNullOrWhiteSpace(fallbackStyle)
                ? "catchup"
                : fallbackStyle.Trim().ToLowerInvariant();

            // A static local helper shared by the four item lists. A missing or non-array property
            // yields an empty list, never null.
            static List<DiscussCatchUpItem> ParseCatchUpItems(JsonElement obj, string propName)
            {
                var list = new List<DiscussCatchUpItem>();
                if (!obj.TryGetProperty(propName, out JsonElement element)
                    || element.ValueKind != JsonValueKind.Array)
                {
                    return list;
                }
                foreach (JsonElement item in element.EnumerateArray())
                {
                    // Non-object entries and entries with blank text are dropped silently, so the
                    // list can be shorter than the server's array.
                    if (item.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }
                    string text = GetStr(item, "text", "").Trim();
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        continue;
                    }
                    // message_id is kept only as a positive JSON number that fits in Int64. A
                    // string "42", a 0 or a 4.5 leaves it null.
                    long? messageId = null;
                    if (item.TryGetProperty("message_id", out JsonElement midEl)
                        && midEl.ValueKind == JsonValueKind.Number
                        && midEl.TryGetInt64(out long parsedId)
                        && parsedId > 0)
                    {
                        messageId = parsedId;
                    }
                    // Severity defaults to "medium" when missing and is forced to high, medium or
                    // low. "HIGH" becomes "high" and "urgent" becomes "medium".
                    string severity = GetStr(item, "severity", "medium").Trim().ToLowerInvariant();
                    if (severity is not ("high" or "medium" or "low"))
                    {
                        severity = "medium";
                    }
                    list.Add(new DiscussCatchUpItem
                    {
                        Text = text,
                        Owner = GetStr(item, "owner", "").Trim(),
                        Severity = severity,
                        MessageId = messageId,
                    });
                }
                return list;
            }

            int code = (int)statusCode;

            // Plan-gate (403). Server returns a structured detail object:
            //   {"detail": {"code": "PAID_PLAN_REQUIRED", "plan_tier": "free", "message": "..."}}
            if (statusCode == System.Net.HttpStatusCode.Forbidden)
            {
                string planTier = "free";
                string message = "AI Thread Catch-Up is available on Plus, Pro, Team, and Enterprise plans.";
                bool paidPlanRequired = false;
                // This is the same brace check as in the AI parser, so a non-JSON 403 body keeps
                // the catch-up default message and tier "free".
                if (!string.IsNullOrWhiteSpace(rawBody) && rawBody.TrimStart().StartsWith("{", StringComparison.Ordinal))
                {
                    try
                    {
                        using JsonDocument gateDoc = JsonDocument.Parse(rawBody);
                        if (gateDoc.RootElement.ValueKind == JsonValueKind.Object
                            && gateDoc.RootElement.TryGetProperty("detail", out JsonElement detail))
                        {
                            if (detail.ValueKind == JsonValueKind.Object)
                            {
                                string gateCode = GetStr(detail, "code", "");
                                // Only this code, ignoring case, sets the gate. plan_tier and
                                // message are still taken from a detail object carrying another
                                // code.
                                if (string.Equals(gateCode, "PAID_PLAN_REQUIRED", StringComparison.OrdinalIgnoreCase))
                                {
                                    paidPlanRequired = true;
                                }
                                string serverPlan = GetStr(detail, "plan_tier", "").Trim().ToLowerInvariant();
                                if (!string.IsNullOrWhiteSpace(serverPlan))
                                {
                                    planTier = serverPlan;
                                }
                                string serverMessage = GetStr(detail, "message", "");
                                if (!string.IsNullOrWhiteSpace(serverMessage))
                                {
                                    message = serverMessage;
                                }
                            }
                            else if (detail.ValueKind == JsonValueKind.String)
                            {
                                message = detail.GetString() ?? message;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        DiscussDiagnosticLogger.TraceSwallowed("api", "parse_catch_up_response", ex);
                        // Best-effort; we already logged the failure above.
                    }
                }

                // Both 403 results carry the normalised scope and style, but only this one sets
                // IsPaidPlanRequired and PlanTier.
                if (paidPlanRequired)
                {
                    return new DiscussCatchUpResponse
                    {
                        Success = false,
                        Scope = scope,
                        BriefStyle = style,
                        IsPaidPlanRequired = true,
                        PlanTier = planTier,
                        ErrorMessage = SanitizeAndTruncateError(message, maxLen: 300),
                    };
                }

                // A bare 403 is not a plan gate.
                return new DiscussCatchUpResponse
                {
                    Success = false,
                    Scope = scope,
                    BriefStyle = style,
                    ErrorMessage = SanitizeAndTruncateError(message, maxLen: 300),
                };
            }
            // Rate limiting returns a fixed message and ignores the body.
            if (code == 429)
            {
                return new DiscussCatchUpResponse
                {
                    Success = false,
                    Scope = scope,
                    BriefStyle = style,
                    IsRateLimited = true,
                    ErrorMessage = "Too many catch-up requests. Please wait a minute.",
                };
            }
            if (code < 200 || code >= 300)
            {
                // For example, a 502 with no extractable detail gives "AI catch-up failed (HTTP
                // 502)."
                string detail = SanitizeAndTruncateError(TryExtractDetail(rawBody), maxLen: 300);
                return new DiscussCatchUpResponse
                {
                    Success = false,
                    Scope = scope,
                    BriefStyle = style,
                    ErrorMessage = string.IsNullOrWhiteSpace(detail)
                        ? $"AI catch-up failed (HTTP {code})."
                        : detail,
                };
            }
            // A 2xx with a blank body is a failure here as well, keeping the scope and style.
            if (string.IsNullOrWhiteSpace(rawBody))
            {
                return new DiscussCatchUpResponse
                {
                    Success = false,
                    Scope = scope,
                    BriefStyle = style,
                    ErrorMessage = "Empty catch-up response from server.",
                };
            }

            try
            {
                using JsonDocument doc = JsonDocument.Parse(rawBody);
                JsonElement root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    return new DiscussCatchUpResponse
                    {
                        Success = false,
                        Scope = scope,
                        BriefStyle = style,
                        ErrorMessage = "Invalid catch-up response format.",
                    };
                }

                // The language fields stay null unless they are sent as JSON strings.
                string? detectedLang = null;
                if (root.TryGetProperty("detected_lang", out JsonElement dlEl)
                    && dlEl.ValueKind == JsonValueKind.String)
                {
                    detectedLang = dlEl.GetString();
                }
                string? targetLang = null;
                if (root.TryGetProperty("target_lang", out JsonElement tlEl)
                    && tlEl.ValueKind == JsonValueKind.String)
                {
                    targetLang = tlEl.GetString();
                }

                // The server's scope and style are used as sent, without lowercasing, whenever
                // they are non-blank.
                string serverScope = GetStr(root, "scope", "");
                string serverStyle = GetStr(root, "brief_style", "");

                // Missing numbers default to 0, text to empty and the four item lists to empty
                // lists, so a sparse body still gives Success true. Empty and Cached default to
                // false.
                var response = new DiscussCatchUpResponse
                {
                    Success = true,
                    ThreadId = GetStr(root, "thread_id", ""),
                    Scope = string.IsNullOrWhiteSpace(serverScope) ? scope : serverScope,
                    BriefStyle = string.IsNullOrWhiteSpace(serverStyle) ? style : serverStyle,
                    MessageCount = GetInt(root, "message_count", 0),
                    ParticipantCount = GetInt(root, "participant_count", 0),
                    TimeRangeStartMs = GetLong(root, "time_range_start_ms", 0L),
                    TimeRangeEndMs = GetLong(root, "time_range_end_ms", 0L),
                    Headline = GetStr(root, "headline", "").Trim(),
                    KeyDecisions = ParseCatchUpItems(root, "key_decisions"),
                    ActionItems = ParseCatchUpItems(root, "action_items"),
                    Blockers = ParseCatchUpItems(root, "blockers"),
                    SiteProgress = ParseCatchUpItems(root, "site_progress"),
                    ShareableBrief = GetStr(root, "shareable_brief", "").Trim(),
                    DetectedLang = detectedLang,
                    TargetLang = targetLang,
                    Empty = GetBool(root, "empty", false),
                    Cached = GetBool(root, "cached", false),
                    Model = GetStr(root, "model", ""),
                };
                return response;
            }
            catch
            {
                return new DiscussCatchUpResponse
                {
                    Success = false,
                    Scope = scope,
                    BriefStyle = style,
                    ErrorMessage = "Failed to parse catch-up response.",
                };
            }
        }

        /// <summary>
        /// Fetch rich preview metadata for one URL through the server's
        /// link-preview endpoint. Request failures return null so link rendering
        /// falls back to text/local previews.
        /// </summary>
        public async Task<DiscussLinkPreviewData?> FetchLinkPreviewAsync(
            string targetUrl,
            CancellationToken ct = default)
        {
            // Blank input returns null at once, with no placeholder built.
            if (string.IsNullOrWhiteSpace(targetUrl))
            {
                return null;
            }

            string cleanUrl = targetUrl.Trim();
            // With no server URL set, no request is made. Only links that IsEvtarelServerUrl
            // accepts get a local preview; everything else gets null.
            string baseUrl = _auth.ServerUrl.TrimEnd('/');
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                return LinkPreviewService.IsEvtarelServerUrl(cleanUrl, baseUrl)
                    ? LinkPreviewService.TryBuildLocalEvtarelPreview(cleanUrl, baseUrl)
                    : null;
            }

            // authFailed records a 401 or 403 so the local fallback below is skipped after one.
            DiscussLinkPreviewData? result = null;
            bool authFailed = false;
            try
            {
                string endpoint = baseUrl + "/api/v1/chat/link-preview?url=" + Uri.EscapeDataString(cleanUrl);
                using HttpResponseMessage resp = await SendWithBestTokenAsync(
                        () => new HttpRequestMessage(HttpMethod.Get, endpoint),
                        ct)
                    .ConfigureAwait(false);
                // Auth failures are inspected, but the body is still read and parsed, so the
                // result reflects what ParseLinkPreviewResponse builds for that status.
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized
                    || resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    authFailed = true;
                    await InspectSingleAuthFailureAsync(resp, ct, true).ConfigureAwait(false);
                }
                string body = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct)
                    .ConfigureAwait(false);
                // The status is passed on unchecked. For any non-2xx, the parser builds a
                // placeholder with HasPreview false rather than returning null.
                result = ParseLinkPreviewResponse(resp.StatusCode, body, cleanUrl, baseUrl);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation is rethrown only when the caller's token requested it. Other
                // cancellations, such as an HttpClient timeout, fall into the next catch and yield
                // null.
                throw;
            }
            catch
            {
                result = null;
            }

            // Server image URLs get the same NormalizeExternalPreviewImageUrl step that
            // FetchExternalPreviewImageBytesAsync applies before fetching.
            if (result != null && !string.IsNullOrWhiteSpace(result.ImageUrl))
            {
                result.ImageUrl = LinkPreviewService.NormalizeExternalPreviewImageUrl(result.ImageUrl);
            }

            // Fall back to a local preview for the server's own links, but not
            // after an authentication failure.
            if (result == null && !authFailed
                && LinkPreviewService.IsEvtarelServerUrl(cleanUrl, baseUrl))
            {
                // result is null here after a caught exception, or when ParseLinkPreviewResponse
                // itself returned null.
                return LinkPreviewService.TryBuildLocalEvtarelPreview(cleanUrl, baseUrl);
            }

            return result;
        }

        /// <summary>
        /// Builds a DiscussLinkPreviewData for one requested URL from the server reply. Every path
        /// stamps the same now and normalised key, and only the JSON path passes its result through
        /// MergeServerWithLocalFallback.
        /// </summary>
        internal static DiscussLinkPreviewData? ParseLinkPreviewResponse(
            System.Net.HttpStatusCode statusCode,
            string? rawBody,
            string requestedUrl,
            string? activeServerUrl = null)
        {
            // Taken once so all returned objects carry the same timestamp.
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            string key = LinkPreviewService.NormalizeUrlKey(requestedUrl);
            int code = (int)statusCode;
            // A non-2xx status or a blank body gives a bare placeholder. Its title is the raw URL,
            // its site name is that URL's display host, its accent is "neutral" and HasPreview is
            // false.
            if (code < 200 || code >= 300 || string.IsNullOrWhiteSpace(rawBody))
            {
                return new DiscussLinkPreviewData
                {
                    Url = requestedUrl,
                    NormalizedUrl = key,
                    CanonicalUrl = requestedUrl,
                    Kind = "web",
                    SiteName = LinkPreviewService.ExtractDisplayHost(requestedUrl),
                    Accent = "neutral",
                    Title = requestedUrl,
                    HasPreview = false,
                    UpdatedAtMs = now,
                };
            }

            try
            {
                using JsonDocument doc = JsonDocument.Parse(rawBody);
                JsonElement root = doc.RootElement;
                // A non-object root gives a smaller placeholder without title, site name or
                // accent.
                if (root.ValueKind != JsonValueKind.Object)
                {
                    return new DiscussLinkPreviewData
                    {
                        Url = requestedUrl,
                        NormalizedUrl = key,
                        CanonicalUrl = requestedUrl,
                        Kind = "web",
                        HasPreview = false,
                        UpdatedAtMs = now,
                    };
                }

                // The server's url is kept as canonical only if IsSafeCanonicalUrl accepts it.
                // Otherwise the trimmed requested URL is used if IsSafeCanonicalUrl or
                // TryValidateSafeExternalUrl accepts that. If both checks fail, the canonical is
                // empty.
                string canonical = GetStr(root, "url", requestedUrl).Trim();
                string safeCanonical = LinkPreviewService.IsSafeCanonicalUrl(canonical, requestedUrl, activeServerUrl)
                    ? canonical
                    : LinkPreviewService.IsSafeCanonicalUrl(requestedUrl, requestedUrl, activeServerUrl)
                        || TelegramMessageFormatter.TryValidateSafeExternalUrl(requestedUrl, out _)
                    ? requestedUrl.Trim()
                    : string.Empty;
                string title = GetStr(root, "title", "").Trim();
                string description = GetStr(root, "description", "").Trim();
                // This server placeholder text is dropped, so it is neither shown nor counted
                // toward hasPreview below.
                if (string.Equals(description, "No preview available", StringComparison.OrdinalIgnoreCase))
                {
                    description = string.Empty;
                }
                // "image" is preferred, and "image_url" is read only when image is empty. The
                // chosen value is kept only if IsSafePublicExternalImageUrl accepts it, else it
                // becomes empty.
                string image = GetStr(root, "image", "").Trim();
                if (string.IsNullOrEmpty(image))
                {
                    image = GetStr(root, "image_url", "").Trim();
                }
                string safeImage = LinkPreviewService.IsSafePublicExternalImageUrl(image)
                    ? image
                    : string.Empty;
                // kind is lowercased and defaults to "web". A blank site_name is filled from the
                // display host of the safe canonical URL.
                string kind = GetStr(root, "kind", "web").Trim().ToLowerInvariant();
                if (string.IsNullOrEmpty(kind)) kind = "web";
                string siteName = GetStr(root, "site_name", "").Trim();
                if (string.IsNullOrEmpty(siteName))
                {
                    siteName = LinkPreviewService.ExtractDisplayHost(safeCanonical);
                }
                string badge = GetStr(root, "badge", "").Trim();
                // The accent is limited to blue, green or neutral: "Green" becomes "green" and
                // "red" becomes "blue".
                string accent = GetStr(root, "accent", "blue").Trim().ToLowerInvariant();
                if (accent is not ("blue" or "green" or "neutral"))
                {
                    accent = "blue";
                }

                // Only the first three non-empty string chips are kept, and non-strings are
                // ignored. For example, ["a", "", "b", "c", "d"] gives ["a", "b", "c"].
                var chips = new List<string>();
                if (root.TryGetProperty("meta_chips", out JsonElement chipsEl) &&
                    chipsEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement chip in chipsEl.EnumerateArray())
                    {
                        if (chip.ValueKind == JsonValueKind.String)
                        {
                            string value = (chip.GetString() ?? string.Empty).Trim();
                            if (!string.IsNullOrEmpty(value) && chips.Count < 3)
                            {
                                chips.Add(value);
                            }
                        }
                    }
                }

                // A title counts as known only if it differs, ignoring case, from both the
                // requested and the canonical URL, so an echoed URL does not count as a real
                // title.
                bool titleKnown = !string.IsNullOrWhiteSpace(title) &&
                    !string.Equals(title, requestedUrl, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(title, safeCanonical, StringComparison.OrdinalIgnoreCase);
                bool hasPreview;
                // An explicit JSON boolean has_preview wins. Otherwise a preview exists if there
                // is a known title, a description or a safe image. For example, a title equal to
                // the URL with no description and no safe image gives false.
                if (root.TryGetProperty("has_preview", out JsonElement hasPreviewEl) &&
                    (hasPreviewEl.ValueKind == JsonValueKind.True || hasPreviewEl.ValueKind == JsonValueKind.False))
                {
                    hasPreview = hasPreviewEl.GetBoolean();
                }
                else
                {
                    hasPreview = titleKnown || !string.IsNullOrWhiteSpace(description) || !string.IsNullOrWhiteSpace(safeImage);
                }

                // A blank title falls back to safeCanonical, which is empty when neither URL
                // passed the checks above.
                var serverPreview = new DiscussLinkPreviewData
                {
                    Url = requestedUrl,
                    NormalizedUrl = key,
                    CanonicalUrl = safeCanonical,
                    Kind = kind,
                    SiteName = siteName,
                    Badge = badge,
                    Accent = accent,
                    Title = string.IsNullOrWhiteSpace(title) ? safeCanonical : title,
                    Description = description,
                    ImageUrl = safeImage,
                    MetaChips = chips,
                    HasPreview = hasPreview,
                    UpdatedAtMs = now,
                };

                return LinkPreviewService.MergeServerWithLocalFallback(
                    serverPreview,
                    requestedUrl,
                    activeServerUrl);
            }
            catch
            {
                // Any exception while parsing yields the same bare placeholder as a failed status.
                return new DiscussLinkPreviewData
                {
                    Url = requestedUrl,
                    NormalizedUrl = key,
                    CanonicalUrl = requestedUrl,
                    Kind = "web",
                    SiteName = LinkPreviewService.ExtractDisplayHost(requestedUrl),
                    Accent = "neutral",
                    Title = requestedUrl,
                    HasPreview = false,
                    UpdatedAtMs = now,
                };
            }
        }

        /// <summary>
        /// Returns the raw image bytes fetched through the server's preview proxy. It returns null
        /// when the URL is blank or rejected, when no server is set, or when every candidate fails.
        /// </summary>
        public async Task<byte[]?> FetchExternalPreviewImageBytesAsync(
            string? imageUrl,
            CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(imageUrl))
            {
                return null;
            }

            // The URL is normalised before the check, so the check and the fetch see the same
            // string.
            string cleanUrl = LinkPreviewService.NormalizeExternalPreviewImageUrl(imageUrl.Trim());
            // Only public external image URLs are fetched, and only through the
            // selected discuss server.
            if (!LinkPreviewService.IsSafePublicExternalImageUrl(cleanUrl))
            {
                return null;
            }

            // Unlike the other methods, this one also trims whitespace from the server URL before
            // use.
            string baseUrl = _auth.ServerUrl.Trim().TrimEnd('/');
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                return null;
            }

            // One linked source adds a 12-second limit on top of the caller's token. It is created
            // before the loop, so both candidates share the same 12 seconds.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(12));
            CancellationToken token = timeoutCts.Token;

            // If maxresdefault.jpg cannot be fetched, fall back to hqdefault.jpg.
            var candidates = new List<string>(capacity: 2) { cleanUrl };
            // For a host containing ytimg.com whose path ends in /maxresdefault.jpg, a second
            // candidate is added. For example, /vi/abc/maxresdefault.jpg becomes
            // /vi/abc/hqdefault.jpg, with scheme, host and query kept by UriBuilder.
            if (Uri.TryCreate(cleanUrl, UriKind.Absolute, out Uri? originalUri)
                && originalUri.Host.Contains("ytimg.com", StringComparison.OrdinalIgnoreCase)
                && originalUri.AbsolutePath.EndsWith("/maxresdefault.jpg", StringComparison.OrdinalIgnoreCase))
            {
                // The range drops the 18-character "/maxresdefault.jpg" suffix from the end of the
                // path before the new file name is appended.
                string hqPath = originalUri.AbsolutePath[..^"/maxresdefault.jpg".Length]
                                + "/hqdefault.jpg";
                var hqUri = new UriBuilder(originalUri) { Path = hqPath };
                candidates.Add(hqUri.Uri.AbsoluteUri);
            }

            // Candidates are tried in list order, the original URL first. Both the caller's token
            // and the timed token are passed to the proxy helper.
            foreach (string candidate in candidates)
            {
                (byte[]? bytes, bool shouldStopFallback) result =
                    await TryFetchPreviewImageViaProxyAsync(baseUrl, candidate, ct, token)
                        .ConfigureAwait(false);

                if (result.bytes != null)
                {
                    return result.bytes;
                }
                if (result.shouldStopFallback)
                {
                    // The proxy gave a final answer; do not try the next candidate.
                    return null;
                }
                // Otherwise try the next candidate.
            }

            // This is reached only when every candidate returned no bytes without asking to stop.
            return null;
        }
    }
}
