/*
 * Prepares site photos and open schedule tasks for the cloud photo-scan endpoint, sends them, and
 * turns the reply into a result object for review. Photos go through
 * PrepareImageAttachmentFromFile, or through CreateThumbnailDataUrlFromFile for the saved
 * evidence, and both use EncodeJpeg. The two Build methods shape plain dictionaries that
 * JavaScriptSerializer writes as JSON. ScanSitePhotoProgressAsync and SavePhotoScanEvidenceAsync
 * each resolve the server and token through GetEffectiveAuth, post over HTTPS, and on a 401 retry
 * once after re-authorization. Scan replies are read by ParsePhotoScanResponseJson, which reports
 * every failure as an unsuccessful result rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using EVTAREL.Scheduler.Utilities;

namespace EVTAREL.Scheduler.Services
{
    /// <summary>
    /// Holds no per-call state; every member is static, and the only process-wide effect is the TLS
    /// setting made in the static constructor.
    /// </summary>
    public static class PhotoScanApiClient
    {
        /// <summary>
        /// Counted against attachments that pass validation, so skipped entries don't use up a
        /// slot; valid photos beyond the third are dropped without notice.
        /// </summary>
        private const int MaxPhotoAttachments = 3;
        /// <summary>
        /// Raises JavaScriptSerializer's default limit of 2,097,152 characters, which a few base64
        /// photos would exceed; the limit applies both when requests are serialized and when
        /// responses are deserialized.
        /// </summary>
        private const int MaxJsonLengthBytes = 64 * 1024 * 1024;

        /// <summary>
        /// Runs once, before the first member is used; OR-ing in Tls12 keeps whatever protocols
        /// were already enabled.
        /// </summary>
        static PhotoScanApiClient()
        {
            // Any failure is swallowed so that type initialization cannot throw; a
            // TypeInitializationException would make every member of this class unusable.
            try
            {
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            }
            catch { }
        }

        /// <summary>
        /// A new serializer is built for each call, so no serializer instance is shared between
        /// concurrent requests.
        /// </summary>
        private static JavaScriptSerializer CreateSerializer()
        {
            return new JavaScriptSerializer
            {
                MaxJsonLength = MaxJsonLengthBytes
            };
        }

        /// <summary>
        /// Returns (base URL, token); an empty token means no login is available, and callers check
        /// for this before they send anything.
        /// </summary>
        public static Tuple<string, string> GetEffectiveAuth()
        {
            try
            {
                // The second source is consulted only when the first returns null, not when it
                // returns a tuple with a blank token.
                var suitePat = LicenseService.LoadEffectiveSuiteBearerToken() ?? LicenseService.LoadEncryptedToken();
                if (suitePat != null && !string.IsNullOrWhiteSpace(suitePat.Item2))
                {
                    return Tuple.Create(
                        !string.IsNullOrWhiteSpace(suitePat.Item1)
                            ? suitePat.Item1.TrimEnd('/')
                            : AigisIntegrationCloudConfiguration.HostedCloudBaseUrl,
                        suitePat.Item2.Trim());
                }
            }
            catch { }

            // Reached when nothing usable is stored or when loading throws; the token is empty
            // here.
            return Tuple.Create(AigisIntegrationCloudConfiguration.HostedCloudBaseUrl, string.Empty);
        }

        /// <summary>
        /// Decides by extension only, never by file content; ".JPG", ".jpeg", ".tiff" and files
        /// with no extension all map to image/jpeg.
        /// </summary>
        public static string GuessImageMimeType(string filePath)
        {
            var ext = Path.GetExtension(filePath ?? string.Empty).ToLowerInvariant();
            if (ext == ".png")
                return "image/png";
            if (ext == ".webp")
                return "image/webp";
            if (ext == ".gif")
                return "image/gif";
            if (ext == ".bmp")
                return "image/bmp";
            return "image/jpeg";
        }

        /// <summary>
        /// Strips a data-URL prefix, so "data:image/png;base64,AAAA" becomes "AAAA"; input that
        /// does not start with "data:" is only trimmed, even if it contains a comma.
        /// </summary>
        public static string NormalizeRawBase64(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return string.Empty;

            var payload = raw.Trim();
            int comma = payload.IndexOf(',');
            // The comma check keeps a bare "data:" string with no comma from being cut.
            if (payload.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma >= 0)
                payload = payload.Substring(comma + 1).Trim();

            return payload;
        }

        /// <summary>
        /// Returns a yyyy-MM-dd string or null; a null value is serialized as JSON null in both
        /// request payloads.
        /// </summary>
        public static string NormalizeDataDate(string rawDataDate)
        {
            if (string.IsNullOrWhiteSpace(rawDataDate))
                return null;

            var raw = rawDataDate.Trim();
            DateTime parsed;
            // The exact ISO form is tried first so that it never depends on the looser parser.
            if (DateTime.TryParseExact(raw, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsed))
                return parsed.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

            DateTime fallback;
            // The fallback accepts other invariant-culture forms, including ones that carry a time
            // of day, and the time is dropped on output.
            if (DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out fallback))
                return fallback.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

            return null;
        }

        /// <summary>
        /// Returns null only for a missing path or an empty file; otherwise it always returns an
        /// attachment, re-encoded when it is large and passed through unchanged when it is small.
        /// </summary>
        public static SchedulerPhotoAttachmentDto PrepareImageAttachmentFromFile(string filePath, int maxDimension = 1600, long jpegQuality = 82L)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return null;

            var name = Path.GetFileName(filePath);
            var mimeType = GuessImageMimeType(filePath);
            // The read happens outside the try, so I/O errors here reach the caller instead of
            // falling back.
            var originalBytes = File.ReadAllBytes(filePath);
            if (originalBytes == null || originalBytes.Length == 0)
                return null;

            try
            {
                // Image.FromStream needs its stream to stay open for the image's lifetime, which
                // the nested usings ensure.
                using (var ms = new MemoryStream(originalBytes))
                using (var image = Image.FromStream(ms))
                {
                    var needsResize = image.Width > maxDimension || image.Height > maxDimension;
                    // Files above 2 MB are re-encoded as JPEG even when their dimensions fit; for
                    // example, a 1200×900 photo of 3 MB keeps scale 1.0 and only changes encoding.
                    var shouldNormalizeFormat = needsResize || originalBytes.Length > 2 * 1024 * 1024;

                    if (!shouldNormalizeFormat)
                    {
                        // The original bytes are sent with the extension-based MIME type.
                        return new SchedulerPhotoAttachmentDto
                        {
                            Name = name,
                            MimeType = mimeType,
                            Base64Data = Convert.ToBase64String(originalBytes)
                        };
                    }

                    // For example, 4000×3000 with maxDimension 1600 gives min(0.4, 0.533) = 0.4
                    // and a result of 1600×1200; Math.Max(1, …) prevents division by zero.
                    double scale = needsResize ? Math.Min((double)maxDimension / Math.Max(1, image.Width), (double)maxDimension / Math.Max(1, image.Height)) : 1.0;
                    int targetWidth = Math.Max(1, (int)Math.Round(image.Width * scale));
                    int targetHeight = Math.Max(1, (int)Math.Round(image.Height * scale));

                    using (var canvas = new Bitmap(targetWidth, targetHeight))
                    {
                        using (var graphics = Graphics.FromImage(canvas))
                        {
                            graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                            graphics.DrawImage(image, 0, 0, targetWidth, targetHeight);
                        }

                        // The output is always JPEG, so the MIME type is fixed to image/jpeg
                        // whatever the source format was.
                        var jpegBytes = EncodeJpeg(canvas, jpegQuality);
                        return new SchedulerPhotoAttachmentDto
                        {
                            Name = name,
                            MimeType = "image/jpeg",
                            Base64Data = Convert.ToBase64String(jpegBytes)
                        };
                    }
                }
            }
            catch
            {
                // If GDI+ cannot decode or redraw the file, the photo is still attached as its
                // original bytes rather than being lost.
                return new SchedulerPhotoAttachmentDto
                {
                    Name = name,
                    MimeType = mimeType,
                    Base64Data = Convert.ToBase64String(originalBytes)
                };
            }
        }

        /// <summary>
        /// Returns a JPEG data URL, or an empty string on any failure; unlike
        /// PrepareImageAttachmentFromFile, the file read is inside the try here.
        /// </summary>
        public static string CreateThumbnailDataUrlFromFile(string filePath, int maxWidth = 160, int maxHeight = 120, long jpegQuality = 75L)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return string.Empty;

            try
            {
                var originalBytes = File.ReadAllBytes(filePath);
                if (originalBytes == null || originalBytes.Length == 0)
                    return string.Empty;

                using (var ms = new MemoryStream(originalBytes))
                using (var image = Image.FromStream(ms))
                {
                    // Never enlarges, because the scale is capped at 1.0, and bounds below 16 are
                    // raised to 16. For example, 4000×3000 into 160×120 gives scale 0.04 and
                    // 160×120, while a 100×50 image stays 100×50.
                    double scale = Math.Min(1.0, Math.Min((double)Math.Max(16, maxWidth) / Math.Max(1, image.Width), (double)Math.Max(16, maxHeight) / Math.Max(1, image.Height)));
                    int targetWidth = Math.Max(1, (int)Math.Round(image.Width * scale));
                    int targetHeight = Math.Max(1, (int)Math.Round(image.Height * scale));

                    using (var canvas = new Bitmap(targetWidth, targetHeight))
                    {
                        using (var graphics = Graphics.FromImage(canvas))
                        {
                            graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                            graphics.DrawImage(image, 0, 0, targetWidth, targetHeight);
                        }

                        var jpegBytes = EncodeJpeg(canvas, jpegQuality);
                        // The "data:image/jpeg;base64," prefix is the same form that
                        // NormalizeRawBase64 strips.
                        return "data:image/jpeg;base64," + Convert.ToBase64String(jpegBytes);
                    }
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Quality is clamped to 40–95, so 100 becomes 95 and 10 becomes 40.
        /// </summary>
        private static byte[] EncodeJpeg(Bitmap bitmap, long jpegQuality)
        {
            var quality = Math.Max(40L, Math.Min(95L, jpegQuality));
            ImageCodecInfo jpegCodec = null;
            // Looks for the installed JPEG encoder, because only that overload takes a quality
            // parameter; without it the bitmap is saved at GDI+'s default quality.
            var codecs = ImageCodecInfo.GetImageEncoders();
            for (int i = 0; i < codecs.Length; i++)
            {
                if (codecs[i].FormatID == ImageFormat.Jpeg.Guid)
                {
                    jpegCodec = codecs[i];
                    break;
                }
            }

            using (var ms = new MemoryStream())
            {
                if (jpegCodec != null)
                {
                    using (var encoderParams = new EncoderParameters(1))
                    using (var encoderParam = new EncoderParameter(Encoder.Quality, quality))
                    {
                        // The quality is passed as a long, the type GDI+ expects for
                        // Encoder.Quality.
                        encoderParams.Param[0] = encoderParam;
                        bitmap.Save(ms, jpegCodec, encoderParams);
                    }
                }
                else
                {
                    bitmap.Save(ms, ImageFormat.Jpeg);
                }

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Builds the scan request: at most three valid image attachments, the eligible tasks with
        /// percent complete as a 0–1 fraction, and an optional normalized data date.
        /// </summary>
        public static string BuildPhotoScanRequestJson(
            string filename,
            IList<SchedulerPhotoAttachmentDto> attachments,
            IList<SchedulerPhotoScanTaskDto> tasks,
            string dataDate)
        {
            // Backslashes become forward slashes, so a Windows path is sent in a single consistent
            // form.
            var safeFilename = (filename ?? string.Empty).Replace('\\', '/').Trim();
            var normalizedAttachments = new List<Dictionary<string, object>>();
            if (attachments != null)
            {
                for (int i = 0; i < attachments.Count && normalizedAttachments.Count < MaxPhotoAttachments; i++)
                {
                    var attachment = attachments[i];
                    if (attachment == null)
                        continue;

                    var mimeType = (attachment.MimeType ?? string.Empty).Trim().ToLowerInvariant();
                    // Anything whose MIME type does not start with "image/" is skipped, including
                    // blank types.
                    if (!mimeType.StartsWith("image/", StringComparison.Ordinal))
                        continue;

                    var normalized = NormalizeRawBase64(attachment.Base64Data);
                    if (string.IsNullOrWhiteSpace(normalized))
                        continue;

                    // The default name uses the count of accepted photos, so if the first
                    // attachment is skipped and the second has no name, it becomes "photo-1.jpg".
                    normalizedAttachments.Add(new Dictionary<string, object>
                    {
                        ["name"] = string.IsNullOrWhiteSpace(attachment.Name)
                            ? ("photo-" + (normalizedAttachments.Count + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + ".jpg")
                            : attachment.Name.Trim(),
                        ["mime_type"] = mimeType,
                        ["data"] = normalized
                    });
                }
            }

            var normalizedTasks = new List<Dictionary<string, object>>();
            if (tasks != null)
            {
                for (int i = 0; i < tasks.Count; i++)
                {
                    var task = tasks[i];
                    // Only active tasks with an id are sent; summary tasks and milestones are left
                    // out.
                    if (task == null || task.IsSummary || task.IsMilestone || !task.IsActive || string.IsNullOrWhiteSpace(task.Id))
                        continue;

                    // Percent is clamped to 0–100 and scaled to a fraction with four decimals:
                    // 37.5 becomes 0.375, 150 becomes 1, and NaN or infinity becomes 0.
                    var normalizedPercent = Math.Round(
                        (Double.IsNaN(task.PercentComplete) || Double.IsInfinity(task.PercentComplete) ? 0 : Math.Max(0, Math.Min(100, task.PercentComplete))) / 100.0,
                        4);

                    // The status and evidence_conflict values are constants, the same for every
                    // task.
                    normalizedTasks.Add(new Dictionary<string, object>
                    {
                        ["unique_id"] = task.Id.Trim(),
                        ["name"] = string.IsNullOrWhiteSpace(task.Name) ? "Untitled Task" : task.Name.Trim(),
                        ["percent_complete"] = normalizedPercent,
                        ["status"] = "Not Started",
                        ["evidence_conflict"] = false
                    });
                }
            }

            var serializer = CreateSerializer();
            // data_date is null when the input date is missing or unparseable.
            var payload = new Dictionary<string, object>
            {
                ["filename"] = safeFilename,
                ["attachments"] = normalizedAttachments,
                ["tasks"] = normalizedTasks,
                ["data_date"] = NormalizeDataDate(dataDate)
            };

            return serializer.Serialize(payload);
        }

        /// <summary>
        /// Builds the save request; unlike the scan request, the percentages here stay on the 0–100
        /// scale instead of being converted to fractions.
        /// </summary>
        public static string BuildPhotoScanSaveRequestJson(
            string filename,
            string photoThumb,
            IList<SchedulerPhotoScanSaveUpdateDto> taskUpdates,
            string aiSummary,
            string dataDate)
        {
            var safeFilename = (filename ?? string.Empty).Replace('\\', '/').Trim();
            var normalizedTaskUpdates = new List<Dictionary<string, object>>();
            if (taskUpdates != null)
            {
                for (int i = 0; i < taskUpdates.Count; i++)
                {
                    var update = taskUpdates[i];
                    // Updates without a task id are dropped; the number of updates has no cap.
                    if (update == null || string.IsNullOrWhiteSpace(update.TaskId))
                        continue;

                    normalizedTaskUpdates.Add(new Dictionary<string, object>
                    {
                        ["unique_id"] = update.TaskId.Trim(),
                        ["task_name"] = (update.TaskName ?? string.Empty).Trim(),
                        ["old_pct"] = Math.Max(0, Math.Min(100, update.OldPct)),
                        ["new_pct"] = Math.Max(0, Math.Min(100, update.NewPct)),
                        ["ai_reason"] = (update.AiReason ?? string.Empty).Trim()
                    });
                }
            }

            var serializer = CreateSerializer();
            var payload = new Dictionary<string, object>
            {
                ["filename"] = safeFilename,
                ["photo_thumb"] = (photoThumb ?? string.Empty).Trim(),
                ["task_updates"] = normalizedTaskUpdates,
                ["ai_summary"] = (aiSummary ?? string.Empty).Trim(),
                ["data_date"] = NormalizeDataDate(dataDate)
            };

            return serializer.Serialize(payload);
        }

        /// <summary>
        /// Checks run in order: a non-2xx status first, then an empty body, then JSON content.
        /// Every outcome is returned as a result object, and exceptions from parsing are caught.
        /// </summary>
        public static SchedulerPhotoScanResultDto ParsePhotoScanResponseJson(string json, HttpStatusCode statusCode)
        {
            var serializer = CreateSerializer();
            if ((int)statusCode < 200 || (int)statusCode >= 300)
            {
                // The error body is parsed for a server message so that it can replace the generic
                // status-code text.
                var serverError1 = ExtractServerError(serializer, json);
                return new SchedulerPhotoScanResultDto
                {
                    Success = false,
                    ErrorMessage = !string.IsNullOrWhiteSpace(serverError1)
                        ? serverError1
                        : "PhotoScan HTTP request failed with status code " + ((int)statusCode).ToString(System.Globalization.CultureInfo.InvariantCulture) + "."
                };
            }

            if (string.IsNullOrWhiteSpace(json))
            {
                return new SchedulerPhotoScanResultDto
                {
                    Success = false,
                    ErrorMessage = "PhotoScan server returned an empty response body."
                };
            }

            try
            {
                var root = serializer.Deserialize<Dictionary<string, object>>(json);
                if (root == null)
                {
                    return new SchedulerPhotoScanResultDto
                    {
                        Success = false,
                        ErrorMessage = "PhotoScan server returned an unexpected response body."
                    };
                }

                // A reply that lacks "success", or has it as null, counts as successful.
                var success = true;
                if (root.ContainsKey("success") && root["success"] != null)
                    success = Convert.ToBoolean(root["success"], System.Globalization.CultureInfo.InvariantCulture);

                if (!success)
                {
                    var serverError2 = ExtractServerError(serializer, json);
                    return new SchedulerPhotoScanResultDto
                    {
                        Success = false,
                        ErrorMessage = !string.IsNullOrWhiteSpace(serverError2)
                            ? serverError2
                            : "AI analyzed the photo but no valid task matches were returned."
                    };
                }

                var photoSummary = root.ContainsKey("photo_summary") && root["photo_summary"] != null
                    ? root["photo_summary"].ToString().Trim()
                    : string.Empty;

                var matches = new List<SchedulerPhotoScanMatchDto>();
                if (root.ContainsKey("matches"))
                {
                    // Arrays arrive as enumerable collections. A string value is also enumerable,
                    // so its characters fail the dictionary cast below and are all skipped.
                    var rawMatches = root["matches"] as System.Collections.IEnumerable;
                    if (rawMatches != null)
                    {
                        foreach (var item in rawMatches)
                        {
                            var obj = item as Dictionary<string, object>;
                            if (obj == null)
                                continue;

                            // Matches without a unique_id are dropped; ids are not checked against
                            // the tasks that were sent, and duplicates are kept.
                            var taskId = GetString(obj, "unique_id");
                            if (string.IsNullOrWhiteSpace(taskId))
                                continue;

                            var taskName = GetString(obj, "task_name");
                            // Both percentages come back as integers from 0 to 100, and a missing
                            // value becomes 0.
                            var estimatedPct = GetInt(obj, "estimated_progress_pct");
                            var currentPct = GetInt(obj, "current_progress_pct");
                            var confidence = NormalizeConfidence(GetString(obj, "confidence"));
                            var visualReason = GetString(obj, "visual_reason");

                            matches.Add(new SchedulerPhotoScanMatchDto
                            {
                                TaskId = taskId,
                                TaskName = string.IsNullOrWhiteSpace(taskName) ? ("Task " + taskId) : taskName,
                                EstimatedProgressPct = estimatedPct,
                                CurrentProgressPct = currentPct,
                                Confidence = confidence,
                                VisualReason = visualReason
                            });
                        }
                    }
                }

                return new SchedulerPhotoScanResultDto
                {
                    Success = true,
                    PhotoSummary = photoSummary,
                    Matches = matches
                };
            }
            catch (Exception parseException)
            {
                // Covers malformed JSON and unconvertible values; the exception text goes into the
                // message.
                return new SchedulerPhotoScanResultDto
                {
                    Success = false,
                    ErrorMessage = "Failed to parse PhotoScan response body: " + parseException.Message
                };
            }
        }

        /// <summary>
        /// Accepts {"error":{"message":"x"}}, {"error":"x"} or {"message":"x"} and returns "x"; a
        /// body that is not JSON, or that matches none of these, yields an empty string.
        /// </summary>
        private static string ExtractServerError(JavaScriptSerializer serializer, string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return string.Empty;

            try
            {
                var root = serializer.Deserialize<Dictionary<string, object>>(json);
                if (root != null && root.ContainsKey("error") && root["error"] != null)
                {
                    var errorObj = root["error"] as Dictionary<string, object>;
                    if (errorObj != null && errorObj.ContainsKey("message") && errorObj["message"] != null)
                    {
                        return errorObj["message"].ToString().Trim();
                    }
                    return root["error"].ToString().Trim();
                }
                if (root != null && root.ContainsKey("message") && root["message"] != null)
                {
                    return root["message"].ToString().Trim();
                }
            }
            catch { }

            return string.Empty;
        }

        /// <summary>
        /// Explicit serverUrl and token override the stored login. The token is checked before the
        /// photos, and the photos before the HTTPS check; network errors and timeouts from
        /// SendAsync are not caught and reach the caller.
        /// </summary>
        public static async Task<SchedulerPhotoScanResultDto> ScanSitePhotoProgressAsync(
            string filename,
            IList<SchedulerPhotoAttachmentDto> attachments,
            IList<SchedulerPhotoScanTaskDto> tasks,
            string dataDate = null,
            string serverUrl = null,
            string token = null,
            bool allowRetry = true)
        {
            var auth = GetEffectiveAuth();
            var effectiveServer = !string.IsNullOrWhiteSpace(serverUrl) ? serverUrl : auth.Item1;
            var normalizedServer = effectiveServer.TrimEnd('/');

            var effectiveToken = !string.IsNullOrWhiteSpace(token) ? token : auth.Item2;
            if (string.IsNullOrWhiteSpace(effectiveToken))
            {
                return new SchedulerPhotoScanResultDto
                {
                    Success = false,
                    ErrorMessage = "田中PMへのログインが必要です。"
                };
            }
            // Only the count is checked here; if every attachment is later filtered out, the
            // request is still sent with an empty attachment list.
            if (attachments == null || attachments.Count == 0)
            {
                return new SchedulerPhotoScanResultDto
                {
                    Success = false,
                    ErrorMessage = "PhotoScan には写真が 1 枚以上必要です。"
                };
            }

            var requestUrl = normalizedServer + "/api/photo-scan";
            // The request is refused unless CloudSyncApiClient.IsHttpsUrl accepts the URL, so the
            // token is never posted to it.
            if (!CloudSyncApiClient.IsHttpsUrl(requestUrl))
            {
                return new SchedulerPhotoScanResultDto
                {
                    Success = false,
                    ErrorMessage = "田中PMのURLは HTTPS で入力してください。"
                };
            }

            var json = BuildPhotoScanRequestJson(filename, attachments, tasks, dataDate);

            // A three-minute timeout is requested for the scan; the save call uses the factory's
            // default.
            var client = HttpClientFactory.Get(TimeSpan.FromMinutes(3));
            HttpResponseMessage response = null;
            
            // The request is disposed once it is sent, and the response is disposed in the next
            // block, after any retry has finished.
            using (var request = HttpClientFactory.CreateRequest(HttpMethod.Post, requestUrl, effectiveToken))
            {
                request.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                response = await client.SendAsync(request).ConfigureAwait(false);
            }

            using (response)
            {
                // The handler's result decides the retry: if it returns true, the login is re-read
                // and the method runs again with allowRetry false, so there is at most one retry.
                // If it returns false, the 401 is parsed below as a failure.
                if (response.StatusCode == HttpStatusCode.Unauthorized && allowRetry)
                {
                    var reauthorized = await LicenseService.Instance.HandleUnauthorizedAsync(normalizedServer, null, "PhotoScan", true).ConfigureAwait(false);
                    if (reauthorized)
                    {
                        var refreshedAuth = GetEffectiveAuth();
                        return await ScanSitePhotoProgressAsync(filename, attachments, tasks, dataDate, refreshedAuth.Item1, refreshedAuth.Item2, false).ConfigureAwait(false);
                    }
                }

                // The body is read even for error statuses so that a server message can be shown.
                string body = response.Content != null ? await response.Content.ReadAsStringAsync().ConfigureAwait(false) : string.Empty;
                return ParsePhotoScanResponseJson(body, response.StatusCode);
            }
        }
        /// <summary>
        /// Reports success only as a boolean. It returns false for a missing filename, no updates,
        /// no token, a non-HTTPS URL or a non-2xx reply; network exceptions reach the caller.
        /// </summary>
        public static async Task<bool> SavePhotoScanEvidenceAsync(
            string filename,
            string photoThumb,
            IList<SchedulerPhotoScanSaveUpdateDto> taskUpdates,
            string aiSummary,
            string dataDate = null,
            string serverUrl = null,
            string token = null,
            bool allowRetry = true)
        {
            // These checks run before any login lookup, so an empty update list never causes a
            // network call.
            if (string.IsNullOrWhiteSpace(filename) || taskUpdates == null || taskUpdates.Count == 0)
                return false;

            var auth = GetEffectiveAuth();
            var effectiveServer = !string.IsNullOrWhiteSpace(serverUrl) ? serverUrl : auth.Item1;
            var normalizedServer = effectiveServer.TrimEnd('/');

            var effectiveToken = !string.IsNullOrWhiteSpace(token) ? token : auth.Item2;
            if (string.IsNullOrWhiteSpace(effectiveToken))
                return false;

            var requestUrl = normalizedServer + "/api/photo-scan/save-progress";
            if (!CloudSyncApiClient.IsHttpsUrl(requestUrl))
                return false;

            var json = BuildPhotoScanSaveRequestJson(filename, photoThumb, taskUpdates, aiSummary, dataDate);

            var client = HttpClientFactory.Get();
            HttpResponseMessage response = null;

            using (var request = HttpClientFactory.CreateRequest(HttpMethod.Post, requestUrl, effectiveToken))
            {
                request.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                response = await client.SendAsync(request).ConfigureAwait(false);
            }

            using (response)
            {
                if (response.StatusCode == HttpStatusCode.Unauthorized && allowRetry)
                {
                    // This retry follows the same single-attempt rule as the scan call, because
                    // allowRetry is false on the recursive call.
                    var reauthorized = await LicenseService.Instance.HandleUnauthorizedAsync(normalizedServer, null, "PhotoScan", false).ConfigureAwait(false);
                    if (reauthorized)
                    {
                        var refreshedAuth = GetEffectiveAuth();
                        return await SavePhotoScanEvidenceAsync(filename, photoThumb, taskUpdates, aiSummary, dataDate, refreshedAuth.Item1, refreshedAuth.Item2, false).ConfigureAwait(false);
                    }
                }

                // The response body is ignored; only the status code decides the result.
                return response.IsSuccessStatusCode;
            }
        }

        /// <summary>
        /// Any value is turned into text, so a number 42 becomes "42"; a missing key or a null
        /// value gives an empty string.
        /// </summary>
        private static string GetString(Dictionary<string, object> obj, string key)
        {
            if (obj == null || !obj.ContainsKey(key) || obj[key] == null)
                return string.Empty;

            return obj[key].ToString().Trim();
        }

        /// <summary>
        /// JavaScriptSerializer produces int, long or decimal for JSON numbers, and other values
        /// are parsed as text with an optional trailing percent sign. For example, "87.5%" becomes
        /// 88, 150 becomes 100, -3 becomes 0, and "abc" becomes 0.
        /// </summary>
        private static int GetInt(Dictionary<string, object> obj, string key)
        {
            if (obj == null || !obj.ContainsKey(key) || obj[key] == null)
                return 0;

            try
            {
                var raw = obj[key];
                double value;

                if (raw is int) value = (int)raw;
                else if (raw is long) value = (long)raw;
                else if (raw is double) value = (double)raw;
                else if (raw is decimal) value = (double)(decimal)raw;
                else
                {
                    var text = raw.ToString().Trim().TrimEnd('%').Trim();
                    if (!Double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value))
                        return 0;
                }

                if (Double.IsNaN(value) || Double.IsInfinity(value))
                    return 0;

                // AwayFromZero makes 2.5 round to 3 rather than the banker's 2.
                var rounded = (int)Math.Round(value, MidpointRounding.AwayFromZero);
                return Math.Max(0, Math.Min(100, rounded));
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// The match is case-insensitive after trimming, so "High " becomes "high"; empty or
        /// unknown values become "medium".
        /// </summary>
        private static string NormalizeConfidence(string rawConfidence)
        {
            var normalized = (rawConfidence ?? string.Empty).Trim().ToLowerInvariant();
            if (normalized == "high")
                return "high";
            if (normalized == "low")
                return "low";
            return "medium";
        }
    }
}
