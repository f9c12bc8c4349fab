/*
 * Turns a recorded meeting WAV into discussion messages on the project server through a fixed
 * chain of authorized HTTP calls. UploadTranscribeAndSummarizeAsync uploads the audio, registers a
 * VOICE message that points at the returned media URL, asks the server to transcribe that message
 * by its id, and then requests a formatted brief. When formatting fails or returns nothing, it
 * substitutes a transcript brief built locally. The caller gets the result and later sends the
 * brief through PostMeetingBriefMessageAsync as a separate TEXT message. Every request is built by
 * CreateAuthorizedRequest and sent over the one HttpClient the instance holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using EVTAREL.Screencast.Audio;

namespace EVTAREL.Screencast.Services
{
    public sealed class MeetingBriefClient : IDisposable
    {
        /// <summary>
        /// Upper bound on transcript characters sent for formatting. For example, a 5,000-character
        /// transcript sends only its first 3,900, while the fallback brief still embeds the full
        /// transcript.
        /// </summary>
        public const int MaxAiAssistInputChars = 3900;

        private readonly string _serverUrl;
        private readonly string _bearerToken;
        private readonly HttpClient _http;
        /// <summary>
        /// True only when the constructor built its own handler, so Dispose releases the HttpClient
        /// only in that case and never a handler supplied by the caller.
        /// </summary>
        private readonly bool _ownsHttp;

        public MeetingBriefClient(string serverUrl, string bearerToken, HttpMessageHandler? handler = null)
        {
            _serverUrl = App.SanitizeTrustedServerUrl(serverUrl, "https://app.example");
            _bearerToken = (bearerToken ?? string.Empty).Trim();
            _ownsHttp = handler is null;
            // A supplied handler is wrapped with disposeHandler false, so the caller keeps
            // ownership of it. The self-built handler neither follows redirects nor keeps cookies.
            _http = handler is not null
                ? new HttpClient(handler, disposeHandler: false)
                : new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false }, disposeHandler: true);
            // The timeout applies to each request separately, so the four calls in the upload flow
            // can together run longer than 150 seconds.
            _http.Timeout = TimeSpan.FromSeconds(150);
        }

        /// <summary>
        /// Builds the thread id from only the file name of the project path plus the task id. For
        /// example, "C:\plans\Tower?A.mpp" with a blank task id gives "thread_Tower_A.mpp_GENERAL".
        /// A blank or whitespace project path returns an empty string, which
        /// UploadTranscribeAndSummarizeAsync and PostMeetingBriefMessageAsync both reject.
        /// </summary>
        public static string ResolveTargetThreadId(string projectFile, string taskId)
        {
            string safeProjectBase = Path.GetFileName((projectFile ?? string.Empty).Trim());
            if (string.IsNullOrWhiteSpace(safeProjectBase)) return string.Empty;

            foreach (char invalid in Path.GetInvalidFileNameChars())
                safeProjectBase = safeProjectBase.Replace(invalid, '_');

            string safeTask = string.IsNullOrWhiteSpace(taskId) ? "GENERAL" : taskId.Trim();
            return $"thread_{safeProjectBase}_{safeTask}";
        }

        private HttpRequestMessage CreateAuthorizedRequest(HttpMethod method, string relativePath)
        {
            string root = _serverUrl.TrimEnd('/');
            string path = relativePath.TrimStart('/');
            var req = new HttpRequestMessage(method, $"{root}/{path}");
            // The Authorization header is set only when a non-blank token exists. Otherwise the
            // request goes out without credentials.
            if (!string.IsNullOrWhiteSpace(_bearerToken))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _bearerToken);
            req.Headers.TryAddWithoutValidation("X-Requested-With", "XMLHttpRequest");
            return req;
        }

        public async Task<MeetingBriefGenerationResult> UploadTranscribeAndSummarizeAsync(
            MeetingRecordingArtifact artifact,
            string threadId,
            string projectFile,
            string taskId,
            string taskName,
            string wbs,
            IProgress<string>? progress = null,
            CancellationToken ct = default)
        {
            // The file is checked up front so that a missing recording fails before any network
            // call is made.
            if (artifact is null || string.IsNullOrWhiteSpace(artifact.FilePath) || !File.Exists(artifact.FilePath))
                throw new FileNotFoundException("Meeting recording WAV file was not found.", artifact?.FilePath);

            if (string.IsNullOrWhiteSpace(threadId))
                throw new InvalidOperationException("No project discussion thread is associated with this call.");

            // ── 1. Upload audio via multipart/form-data ─────
            progress?.Report("Uploading meeting audio...");
            byte[] audioBytes = await File.ReadAllBytesAsync(artifact.FilePath, ct).ConfigureAwait(false);
            string fileName = Path.GetFileName(artifact.FilePath);
            // Duration is rounded to whole seconds and never reported below 1. For example, 0.4 s
            // becomes 1 and 90.4 s becomes 90.
            var durationSecs = Math.Max(1, (int)Math.Round(artifact.Duration.TotalSeconds));
            long uploadedSizeBytes = audioBytes.Length;

            string mediaUrl;
            using (var uploadForm = new MultipartFormDataContent())
            {
                uploadForm.Add(new StringContent(threadId), "thread_id");
                uploadForm.Add(new StringContent("VOICE"), "message_type");

                var fileContent = new ByteArrayContent(audioBytes);
                fileContent.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
                uploadForm.Add(fileContent, "file", fileName);

                using var uploadReq = CreateAuthorizedRequest(HttpMethod.Post, "/api/mobile/v1/discussion/upload");
                uploadReq.Content = uploadForm;
                using var uploadResp = await _http.SendAsync(uploadReq, ct).ConfigureAwait(false);
                string uploadRaw = await uploadResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (!uploadResp.IsSuccessStatusCode)
                    throw new InvalidOperationException($"Audio upload failed ({(int)uploadResp.StatusCode}): {ExtractErrorDetail(uploadRaw)}");

                var uploadNode = JsonNode.Parse(uploadRaw);
                mediaUrl = uploadNode?["media_url"]?.GetValue<string>() ?? string.Empty;
                // When the server reports a file size, it replaces the locally read byte count in
                // the message payload.
                if (uploadNode?["file_size_bytes"] is not null)
                    uploadedSizeBytes = uploadNode["file_size_bytes"]!.GetValue<long>();

                // Step 2 cannot reference the audio without media_url, so an upload that returns
                // no URL is treated as a failure even on a success status.
                if (string.IsNullOrWhiteSpace(mediaUrl))
                    throw new InvalidOperationException("Server upload response did not return media_url.");
            }

            // ── 2. Create VOICE message ───────────────────
            progress?.Report("Registering recording in discussion...");
            // A fresh local_temp_id on each call gives every created message a distinct
            // client-side id.
            var localTempId = $"meeting_{Guid.NewGuid():N}";
            var msgPayload = new JsonObject
            {
                ["thread_id"] = threadId,
                ["local_temp_id"] = localTempId,
                ["message_type"] = "VOICE",
                ["content"] = $"🎙️ Recorded Meeting Audio ({artifact.Duration:mm\\:ss})",
                ["media_url"] = mediaUrl,
                ["file_name"] = fileName,
                ["file_size_bytes"] = uploadedSizeBytes,
                ["audio_duration_seconds"] = durationSecs,
                ["status_date_ms"] = 0
            };
            if (!string.IsNullOrWhiteSpace(projectFile)) msgPayload["project_file"] = Path.GetFileName(projectFile);
            if (!string.IsNullOrWhiteSpace(taskId)) msgPayload["task_id"] = taskId;
            if (!string.IsNullOrWhiteSpace(taskName)) msgPayload["task_name"] = taskName;
            if (!string.IsNullOrWhiteSpace(wbs)) msgPayload["wbs"] = wbs;

            long messageId = 0;
            using (var msgReq = CreateAuthorizedRequest(HttpMethod.Post, "/api/mobile/v1/discussion/messages"))
            {
                msgReq.Content = new StringContent(msgPayload.ToJsonString(), Encoding.UTF8, "application/json");
                using var msgResp = await _http.SendAsync(msgReq, ct).ConfigureAwait(false);
                string msgRaw = await msgResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (!msgResp.IsSuccessStatusCode)
                    throw new InvalidOperationException($"Failed creating voice message ({(int)msgResp.StatusCode}): {ExtractErrorDetail(msgRaw)}");

                var msgNode = JsonNode.Parse(msgRaw);
                // The id is read either from the top level or from a nested "message" object. If
                // both are missing, it becomes 0 and the next line rejects it.
                messageId = msgNode?["id"]?.GetValue<long>() ?? msgNode?["message"]?["id"]?.GetValue<long>() ?? 0;
                if (messageId <= 0)
                    throw new InvalidOperationException("Discussion message creation did not return a valid message id.");
            }

            // ── 3. Transcribe via POST /discussion/messages/{id}/transcribe
            progress?.Report("Transcribing audio via Gemini...");
            var languages = new List<string>();
            string transcriptStr;
            using (var transReq = CreateAuthorizedRequest(HttpMethod.Post, $"/api/mobile/v1/discussion/messages/{messageId}/transcribe"))
            {
                transReq.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                using var transResp = await _http.SendAsync(transReq, ct).ConfigureAwait(false);
                string transRaw = await transResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (!transResp.IsSuccessStatusCode)
                    throw new InvalidOperationException($"Transcription failed ({(int)transResp.StatusCode}): {ExtractErrorDetail(transRaw)}");

                var transNode = JsonNode.Parse(transRaw);
                transcriptStr = (transNode?["transcription"]?.GetValue<string>() ?? string.Empty).Trim();
                if (transNode?["detected_languages"] is JsonArray langArray)
                {
                    foreach (var lNode in langArray)
                    {
                        var l = lNode?.GetValue<string>();
                        if (!string.IsNullOrWhiteSpace(l)) languages.Add(l.Trim());
                    }
                }
            }

            // This check runs after step 2, so on this failure the voice message already exists on
            // the server without a brief.
            if (string.IsNullOrWhiteSpace(transcriptStr))
                throw new InvalidOperationException("No speech detected in the recorded meeting audio.");

            progress?.Report("Formatting AI Meeting Brief...");

            // ── 4. AI Assist format request ─────────────────────────
            string inputText = transcriptStr.Length > MaxAiAssistInputChars 
                ? transcriptStr.Substring(0, MaxAiAssistInputChars) 
                : transcriptStr;

            string briefMarkdown;
            bool isFallback = false;

            var aiPayload = new JsonObject
            {
                ["thread_id"] = threadId,
                ["text"] = inputText,
                ["mode"] = "concise",
                ["custom_instruction"] = "Format this construction project meeting transcript into a structured Meeting Brief with Key Decisions, Action Items, and Next Steps."
            };

            using (var aiReq = CreateAuthorizedRequest(HttpMethod.Post, "/api/mobile/v1/discussion/ai-assist"))
            {
                aiReq.Content = new StringContent(aiPayload.ToJsonString(), Encoding.UTF8, "application/json");
                using var aiResp = await _http.SendAsync(aiReq, ct).ConfigureAwait(false);
                string aiRaw = await aiResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

                // Any status other than success leads to the locally built transcript brief rather
                // than an exception. Only a failed upload, message creation or transcription
                // aborts the flow.
                if (aiResp.IsSuccessStatusCode)
                {
                    var aiNode = JsonNode.Parse(aiRaw);
                    briefMarkdown = ExtractAiText(aiNode) ?? string.Empty;
                }
                else if (aiResp.StatusCode == System.Net.HttpStatusCode.Forbidden || (int)aiResp.StatusCode >= 500)
                {
                    isFallback = true;
                    briefMarkdown = BuildFallbackBriefMarkdown(transcriptStr, artifact.Duration, languages);
                }
                else
                {
                    isFallback = true;
                    briefMarkdown = BuildFallbackBriefMarkdown(transcriptStr, artifact.Duration, languages);
                }

                // A success response whose text keys are all blank also falls back, so the
                // returned brief is never empty.
                if (string.IsNullOrWhiteSpace(briefMarkdown))
                {
                    isFallback = true;
                    briefMarkdown = BuildFallbackBriefMarkdown(transcriptStr, artifact.Duration, languages);
                }
            }

            // isFallback tells the caller whether the brief came from the server or from
            // BuildFallbackBriefMarkdown.
            return new MeetingBriefGenerationResult(messageId, transcriptStr, languages, briefMarkdown, isFallback);
        }

        /// <summary>
        /// Posts the brief as its own TEXT message in the thread. It repeats the optional project,
        /// task and WBS fields the same way the voice message did, and it throws with the server's
        /// error detail when the post fails.
        /// </summary>
        public async Task PostMeetingBriefMessageAsync(
            string threadId,
            string briefMarkdown,
            string projectFile,
            string taskId,
            string taskName,
            string wbs,
            CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(threadId))
                throw new InvalidOperationException("Target discussion thread is required.");
            if (string.IsNullOrWhiteSpace(briefMarkdown))
                throw new InvalidOperationException("Meeting brief cannot be empty.");

            var payload = new JsonObject
            {
                ["thread_id"] = threadId,
                ["local_temp_id"] = $"brief_{Guid.NewGuid():N}",
                ["message_type"] = "TEXT",
                ["content"] = briefMarkdown.Trim(),
                ["status_date_ms"] = 0
            };
            // Only the file name of the project path is sent, and optional fields are left out
            // entirely when blank rather than sent empty.
            if (!string.IsNullOrWhiteSpace(projectFile)) payload["project_file"] = Path.GetFileName(projectFile);
            if (!string.IsNullOrWhiteSpace(taskId)) payload["task_id"] = taskId;
            if (!string.IsNullOrWhiteSpace(taskName)) payload["task_name"] = taskName;
            if (!string.IsNullOrWhiteSpace(wbs)) payload["wbs"] = wbs;

            using (var req = CreateAuthorizedRequest(HttpMethod.Post, "/api/mobile/v1/discussion/messages"))
            {
                req.Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json");
                using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
                string raw = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    throw new InvalidOperationException($"Failed posting meeting brief ({(int)resp.StatusCode}): {ExtractErrorDetail(raw)}");
            }
        }

        /// <summary>
        /// Builds a header line with the duration as minutes:seconds and any detected languages,
        /// followed by the full verbatim transcript. For example, 3 min 7 s with languages en and
        /// hi gives "(03:07 • Languages: en, hi)". With no languages, the label is omitted.
        /// </summary>
        internal static string BuildFallbackBriefMarkdown(string transcript, TimeSpan duration, IReadOnlyList<string> langs)
        {
            var langLabel = langs != null && langs.Count > 0 ? $" • Languages: {string.Join(", ", langs)}" : string.Empty;
            var sb = new StringBuilder();
            sb.AppendLine($"### 📋 Meeting Transcript Brief ({duration:mm\\:ss}{langLabel})");
            sb.AppendLine();
            sb.AppendLine("**Verbatim Transcript:**");
            sb.AppendLine(transcript.Trim());
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Tries the response keys in a fixed order and returns the first non-blank string,
        /// trimmed. It returns null when none match.
        /// </summary>
        private static string? ExtractAiText(JsonNode? node)
        {
            if (node == null) return null;
            foreach (var key in new[] { "rewritten_text", "result_text", "text", "result", "output" })
            {
                var strVal = node[key]?.GetValue<string>();
                if (!string.IsNullOrWhiteSpace(strVal)) return strVal.Trim();
            }
            return null;
        }

        /// <summary>
        /// Prefers a JSON "detail" string, then "detail.message". Anything unparseable or shaped
        /// differently falls through to the raw body, cut to 200 characters.
        /// </summary>
        private static string ExtractErrorDetail(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "Unknown error";
            try
            {
                var node = JsonNode.Parse(raw);
                var detailElem = node?["detail"];
                if (detailElem is JsonValue dVal) return dVal.ToString();
                if (detailElem?["message"] != null) return detailElem["message"]!.ToString();
            }
            catch { }
            return raw.Length > 200 ? raw.Substring(0, 200) : raw;
        }

        /// <summary>
        /// A caller-supplied handler is left untouched here, so the caller must dispose it.
        /// </summary>
        public void Dispose()
        {
            if (_ownsHttp) _http.Dispose();
        }
    }
}
