using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using EVTAREL.Discuss.Models;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace EVTAREL.Discuss.Services;

public sealed partial class DiscussApiClient : IDisposable
{
    private const long MaxExternalPreviewImageBytes = 2097152L;
    private const long MaxJsonResponseBytes = 16777216L;
    private const long MaxErrorBodyBytes = 8192L;
    internal const long MaxMediaDownloadBytes = 524288000L;
    private const int MaxRedirects = 2;
    private readonly DiscussAuthService _auth;
    private readonly HttpClient _http;
    private readonly HttpClient _mediaHttp;
    private readonly string _clientId;
    internal const string TrustedR2AccountHost = "YOUR_R2_ACCOUNT_ID.r2.cloudflarestorage.com";
    private const int MaxPhotoScanAttachments = 3;

    #region ═══# REGION: TELEGRAM SESSION (/api/mobile/v1/telegram-session/*) ════════════════════════
    public async Task<TelegramSessionStatusInfo> GetTelegramSessionStatusAsync(CancellationToken ct = default)
    {
        var baseUri = _auth.ServerUrl.TrimEnd('/');
        var url = baseUri + "/api/mobile/v1/telegram-session/status";

        using var resp = await SendWithBestTokenAsync(
            () => new HttpRequestMessage(HttpMethod.Get, url),
            ct);

        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
            resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
        {
            await InspectSingleAuthFailureAsync(resp, ct, true).ConfigureAwait(false);
        }

        var body = await SafeReadBodyAsync(resp, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var detail = SanitizeAndTruncateError(TryExtractDetail(body));
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(detail)
                ? $"Failed to load Telegram status (HTTP {(int)resp.StatusCode})."
                : detail);
        }

        if (string.IsNullOrWhiteSpace(body))
        {
            return new TelegramSessionStatusInfo();
        }

        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        return new TelegramSessionStatusInfo
        {
            Configured = GetBool(root, "configured"),
            Linked = GetBool(root, "linked"),
            LinkedAt = GetStr(root, "linked_at"),
            BotLinked = GetBool(root, "bot_linked"),
            TelegramUsername = GetStr(root, "telegram_username"),
        };
    }

    public async Task<TelegramSendCodeResult> SendTelegramSessionCodeAsync(string phoneNumber, CancellationToken ct = default)
    {
        var baseUri = _auth.ServerUrl.TrimEnd('/');
        var url = baseUri + "/api/mobile/v1/telegram-session/send-code";
        var payload = JsonSerializer.Serialize(new { phone_number = (phoneNumber ?? string.Empty).Trim() });

        using var resp = await SendWithBestTokenAsync(
            () => new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(payload, Encoding.UTF8, "application/json"),
            },
            ct);

        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
            resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
        {
            await InspectSingleAuthFailureAsync(resp, ct, true).ConfigureAwait(false);
        }

        var body = await SafeReadBodyAsync(resp, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var detail = SanitizeAndTruncateError(TryExtractDetail(body));
            return new TelegramSendCodeResult
            {
                Success = false,
                ErrorMessage = string.IsNullOrWhiteSpace(detail)
                    ? $"Failed to send verification code (HTTP {(int)resp.StatusCode})."
                    : detail,
            };
        }

        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
        var root = doc.RootElement;
        return new TelegramSendCodeResult
        {
            Success = true,
            Status = GetStr(root, "status", "code_sent"),
            PhoneMasked = GetStr(root, "phone_masked"),
            ExpiresInSeconds = GetInt(root, "expires_in_seconds", 300),
        };
    }

    public async Task<TelegramVerifyCodeResult> VerifyTelegramSessionCodeAsync(string code, string password = null, CancellationToken ct = default)
    {
        var baseUri = _auth.ServerUrl.TrimEnd('/');
        var url = baseUri + "/api/mobile/v1/telegram-session/verify-code";
        var normalizedPassword = string.IsNullOrWhiteSpace(password) ? null : password;
        var payload = JsonSerializer.Serialize(new { code = (code ?? string.Empty).Trim(), password = normalizedPassword });

        using var resp = await SendWithBestTokenAsync(
            () => new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(payload, Encoding.UTF8, "application/json"),
            },
            ct);

        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
            resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
        {
            await InspectSingleAuthFailureAsync(resp, ct, true).ConfigureAwait(false);
        }

        var body = await SafeReadBodyAsync(resp, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var detail = SanitizeAndTruncateError(TryExtractDetail(body));
            return new TelegramVerifyCodeResult
            {
                Success = false,
                ErrorMessage = string.IsNullOrWhiteSpace(detail)
                    ? $"Verification failed (HTTP {(int)resp.StatusCode})."
                    : detail,
            };
        }

        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
        var root = doc.RootElement;
        var status = GetStr(root, "status");
        var linked = GetBool(root, "linked");
        var twoFactorRequired = string.Equals(status, "2fa_required", StringComparison.OrdinalIgnoreCase);

        return new TelegramVerifyCodeResult
        {
            Success = linked || twoFactorRequired,
            Status = status,
            Linked = linked,
            TwoFactorRequired = twoFactorRequired,
            Message = GetStr(root, "message"),
            ErrorMessage = !linked && !twoFactorRequired ? GetStr(root, "message", "Verification incomplete.") : string.Empty,
        };
    }

    public async Task<TelegramDisconnectResult> DisconnectTelegramSessionAsync(CancellationToken ct = default)
    {
        var baseUri = _auth.ServerUrl.TrimEnd('/');
        var url = baseUri + "/api/mobile/v1/telegram-session/disconnect";

        using var resp = await SendWithBestTokenAsync(
            () => new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent("{}", Encoding.UTF8, "application/json"),
            },
            ct);

        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
            resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
        {
            await InspectSingleAuthFailureAsync(resp, ct, true).ConfigureAwait(false);
        }

        var body = await SafeReadBodyAsync(resp, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var detail = SanitizeAndTruncateError(TryExtractDetail(body));
            return new TelegramDisconnectResult
            {
                Success = false,
                ErrorMessage = string.IsNullOrWhiteSpace(detail)
                    ? $"Failed to disconnect Telegram session (HTTP {(int)resp.StatusCode})."
                    : detail,
            };
        }

        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
        var root = doc.RootElement;
        return new TelegramDisconnectResult
        {
            Success = true,
            Revoked = GetBool(root, "revoked"),
            RemoteLoggedOut = GetBool(root, "remote_logged_out"),
            Linked = GetBool(root, "linked"),
        };
    }
    #endregion ═══# END REGION: TELEGRAM SESSION ═════════════════════════════════════

    #region ═══# REGION: PROFILE & TRANSLATION ════════════════════════════════
    public async Task<string> GetProfilePlanTierAsync(CancellationToken ct = default)
    {
        var profile = await GetProfileEntitlementAsync(ct).ConfigureAwait(false);
        return profile?.PlanTier;
    }

    public async Task<DiscussProfileEntitlement> GetProfileEntitlementAsync(CancellationToken ct = default)
    {
        try
        {
            var baseUri = _auth.ServerUrl.TrimEnd('/');
            var url = baseUri + "/api/mobile/v1/profile";
            using var resp = await SendWithBestTokenAsync(
                () => new HttpRequestMessage(HttpMethod.Get, url),
                ct).ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
            {
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
                    resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    await InspectSingleAuthFailureAsync(resp, ct, false).ConfigureAwait(false);
                }

                return null;
            }

            var body = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
            return ParseProfileEntitlement(body);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }

    internal static DiscussProfileEntitlement ParseProfileEntitlement(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            var licenseActive = !root.TryGetProperty("license_active", out var licenseActiveEl) ||
                                licenseActiveEl.ValueKind != JsonValueKind.False;
            var licenseExpired = root.TryGetProperty("license_expired", out var licenseExpiredEl) &&
                                 licenseExpiredEl.ValueKind == JsonValueKind.True;

            var storedTier = GetStr(root, "plan_tier").Trim().ToLowerInvariant();
            var effectivePlanTier = !licenseActive || licenseExpired
                ? CloudPlanCatalog.FreeTier
                : string.IsNullOrWhiteSpace(storedTier)
                    ? CloudPlanCatalog.FreeTier
                    : storedTier;

            bool? chatTranslationAllowed = null;
            if (root.TryGetProperty("chat_translation_allowed", out var translationFlagEl) &&
                (translationFlagEl.ValueKind == JsonValueKind.True || translationFlagEl.ValueKind == JsonValueKind.False))
            {
                chatTranslationAllowed = translationFlagEl.GetBoolean();
            }

            var chatTranslationTier = GetStr(root, "chat_translation_tier").Trim().ToLowerInvariant();
            var translatedTier = string.IsNullOrWhiteSpace(chatTranslationTier)
                ? effectivePlanTier
                : chatTranslationTier;

            int? userId = null;
            if (root.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number && idEl.TryGetInt32(out var idv) && idv > 0)
            {
                userId = idv;
            }
            else if (root.TryGetProperty("user_id", out var uidEl) && uidEl.ValueKind == JsonValueKind.Number && uidEl.TryGetInt32(out var uidv) && uidv > 0)
            {
                userId = uidv;
            }

            return new DiscussProfileEntitlement(effectivePlanTier, chatTranslationAllowed, translatedTier, userId);
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("api", "profile_entitlement_parse", ex);
            return null;
        }
    }

    public async Task<DiscussTranslateResponse> TranslateDiscussionMessagesAsync(
        string threadId,
        string targetLang,
        IReadOnlyList<(string Id, string Text)> items,
        CancellationToken ct = default)
    {
        var normTarget = ChatTranslationService.NormalizeLangTag(targetLang) ?? "en";
        if (items == null || items.Count == 0)
        {
            return new DiscussTranslateResponse
            {
                Success = false,
                TargetLang = normTarget,
                ErrorMessage = "Nothing to translate.",
            };
        }

        var baseUri = _auth.ServerUrl.TrimEnd('/');
        var url = baseUri + "/api/mobile/v1/discussion/translate";
        var requestPayload = new
        {
            thread_id = string.IsNullOrWhiteSpace(threadId) ? null : threadId.Trim(),
            target_lang = normTarget,
            items = items
                .Where(it => !string.IsNullOrWhiteSpace(it.Id))
                .Take(20)
                .Select(it => new
                {
                    id = it.Id.Trim(),
                    text = (it.Text ?? string.Empty).Length <= 4000
                        ? (it.Text ?? string.Empty)
                        : (it.Text ?? string.Empty).Substring(0, 4000),
                })
                .ToArray(),
        };
        var requestJson = JsonSerializer.Serialize(requestPayload);

        using var resp = await SendWithBestTokenAsync(
            () => new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(requestJson, Encoding.UTF8, "application/json"),
            },
            ct).ConfigureAwait(false);

        var respBody = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
            resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
        {
            InspectSingleAuthFailureFromBody(resp.StatusCode, respBody, false);
        }

        return ParseTranslateResponse(resp.StatusCode, respBody, normTarget);
    }

    internal static DiscussTranslateResponse ParseTranslateResponse(HttpStatusCode statusCode, string rawBody, string fallbackTargetLang = "en")
    {
        var fallbackNorm = ChatTranslationService.NormalizeLangTag(fallbackTargetLang) ?? "en";
        var code = (int)statusCode;

        if (statusCode == HttpStatusCode.Forbidden)
        {
            var planTier = "free";
            var message = "Chat translation is available on Plus, Pro, Team, and Enterprise plans.";
            var paidRequired = false;

            if (!string.IsNullOrWhiteSpace(rawBody) && rawBody.TrimStart().StartsWith("{", StringComparison.Ordinal))
            {
                try
                {
                    using var doc = JsonDocument.Parse(rawBody);
                    if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                        doc.RootElement.TryGetProperty("detail", out var detailEl))
                    {
                        if (detailEl.ValueKind == JsonValueKind.Object)
                        {
                            if (string.Equals(GetStr(detailEl, "code"), "PAID_PLAN_REQUIRED", StringComparison.OrdinalIgnoreCase))
                            {
                                paidRequired = true;
                            }

                            var planTierRaw = GetStr(detailEl, "plan_tier").Trim().ToLowerInvariant();
                            if (!string.IsNullOrWhiteSpace(planTierRaw))
                            {
                                planTier = planTierRaw;
                            }

                            var messageRaw = GetStr(detailEl, "message");
                            if (!string.IsNullOrWhiteSpace(messageRaw))
                            {
                                message = messageRaw;
                            }
                        }
                        else if (detailEl.ValueKind == JsonValueKind.String)
                        {
                            message = detailEl.GetString() ?? message;
                        }
                    }
                }
                catch (Exception ex)
                {
                    DiscussDiagnosticLogger.TraceSwallowed("api", "parse_translate_response", ex);
                }
            }

            if (paidRequired)
            {
                return new DiscussTranslateResponse
                {
                    Success = false,
                    TargetLang = fallbackNorm,
                    IsPaidPlanRequired = true,
                    PlanTier = planTier,
                    ErrorMessage = SanitizeAndTruncateError(message),
                };
            }

            return new DiscussTranslateResponse
            {
                Success = false,
                TargetLang = fallbackNorm,
                ErrorMessage = SanitizeAndTruncateError(message),
            };
        }

        if (statusCode == HttpStatusCode.TooManyRequests)
        {
            return new DiscussTranslateResponse
            {
                Success = false,
                TargetLang = fallbackNorm,
                IsRateLimited = true,
                ErrorMessage = "Too many translation requests. Please wait a moment.",
            };
        }

        if (code < 200 || code >= 300)
        {
            var detail = SanitizeAndTruncateError(TryExtractDetail(rawBody));
            return new DiscussTranslateResponse
            {
                Success = false,
                TargetLang = fallbackNorm,
                ErrorMessage = string.IsNullOrWhiteSpace(detail) ? $"Translation failed (HTTP {code})." : detail,
            };
        }

        if (string.IsNullOrWhiteSpace(rawBody))
        {
            return new DiscussTranslateResponse
            {
                Success = false,
                TargetLang = fallbackNorm,
                ErrorMessage = "Empty translation response from server.",
            };
        }

        try
        {
            using var doc = JsonDocument.Parse(rawBody);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return new DiscussTranslateResponse
                {
                    Success = false,
                    TargetLang = fallbackNorm,
                    ErrorMessage = "Invalid translation response format.",
                };
            }

            var actualTgt = ChatTranslationService.NormalizeLangTag(GetStr(root, "target_lang")) ?? fallbackNorm;
            var outItems = new List<DiscussTranslatedItem>();
            if (root.TryGetProperty("translations", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in arr.EnumerateArray())
                {
                    if (el.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    string detectedLang = null;
                    if (el.TryGetProperty("detected_lang", out var detEl) && detEl.ValueKind == JsonValueKind.String)
                    {
                        detectedLang = detEl.GetString();
                    }

                    outItems.Add(new DiscussTranslatedItem
                    {
                        Id = GetStr(el, "id"),
                        DetectedLang = detectedLang,
                        TranslatedText = GetStr(el, "translated_text"),
                        Cached = GetBool(el, "cached"),
                    });
                }
            }

            return new DiscussTranslateResponse
            {
                Success = true,
                TargetLang = actualTgt,
                Translations = outItems,
            };
        }
        catch
        {
            return new DiscussTranslateResponse
            {
                Success = false,
                TargetLang = fallbackNorm,
                ErrorMessage = "Failed to parse translation response.",
            };
        }
    }
    #endregion ═══# END REGION: PROFILE & TRANSLATION ═══════════════════════════

    #region ═══# REGION: AI ASSIST ════════════════════════════════════════════════
    public async Task<DiscussAiAssistResponse> AssistDiscussionDraftAsync(
        DiscussAiAssistRequest req,
        CancellationToken ct = default)
    {
        if (req == null)
            return new DiscussAiAssistResponse { Success = false, ErrorMessage = "Request cannot be empty." };

        var mode = string.IsNullOrWhiteSpace(req.Mode) ? "proofread" : req.Mode.Trim().ToLowerInvariant();
        var text = (req.Text ?? string.Empty).Trim();
        if (text.Length > 4000) text = text[..4000];
        var replyContext = string.IsNullOrWhiteSpace(req.ReplyContext) ? null : req.ReplyContext.Trim();
        if (replyContext is not null && replyContext.Length > 1200) replyContext = replyContext[..1200];
        var customDirective = string.IsNullOrWhiteSpace(req.CustomInstruction) ? null : req.CustomInstruction.Trim();
        if (customDirective is not null && customDirective.Length > 300) customDirective = customDirective[..300];

        var composeOrCustom = string.Equals(mode, "reply", StringComparison.Ordinal) ||
            (string.Equals(mode, "custom", StringComparison.Ordinal) &&
             !string.IsNullOrWhiteSpace(replyContext));
        if (!composeOrCustom && string.IsNullOrWhiteSpace(text))
            return new DiscussAiAssistResponse { Success = false, Mode = mode, ErrorMessage = "Write a draft message first." };

        var baseUri = _auth.ServerUrl.TrimEnd('/');
        var url = baseUri + "/api/mobile/v1/discussion/ai-assist";
        var requestPayload = new
        {
            thread_id = string.IsNullOrWhiteSpace(req.ThreadId) ? null : req.ThreadId.Trim(),
            text,
            mode,
            tone = string.IsNullOrWhiteSpace(req.Tone) ? null : req.Tone.Trim().ToLowerInvariant(),
            target_lang = string.IsNullOrWhiteSpace(req.TargetLang)
                ? null
                : ChatTranslationService.NormalizeLangTag(req.TargetLang) ?? req.TargetLang.Trim().ToLowerInvariant(),
            custom_instruction = customDirective,
            reply_context = replyContext,
            force_refresh = req.ForceRefresh,
        };
        var requestJson = JsonSerializer.Serialize(requestPayload);

        using var resp = await SendWithBestTokenAsync(
            () => new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(requestJson, Encoding.UTF8, "application/json"),
            },
            ct).ConfigureAwait(false);

        var respBody = await ReadBoundedStringAsync(resp.Content, MaxJsonResponseBytes, ct).ConfigureAwait(false);
        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
            resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
        {
            InspectSingleAuthFailureFromBody(resp.StatusCode, respBody, false);
        }

        return ParseAiAssistResponse(resp.StatusCode, respBody, mode);
    }
    #endregion ═══# END REGION: AI ASSIST ════════════════════════════════════════
}
