/*
 * Wraps the licensing server's HTTP API behind static async methods that each send one request,
 * parse the JSON reply into a result object, and turn most network and HTTP failures into a failed
 * result instead of throwing. The suite calls (login, refresh, logout) try the newer endpoints
 * first. When the server answers 404, they switch to the matching licence call (activate,
 * heartbeat, deactivate) and map its result back into the suite shape. Every call builds its URL
 * from NormalizeServerUrl, sends the same identifying headers through CreateRequest, and shares
 * one serializer. Error bodies are decoded by ParseActivateError, which both login paths reuse.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace EVTAREL.Scheduler.Services
{
    public static class LicenseApiClient
    {
        /// <summary>
        /// One serializer instance, created once in the static constructor, does all JSON encoding
        /// and decoding for every call.
        /// </summary>
        private static readonly JavaScriptSerializer _serializer;

        static LicenseApiClient()
        {
            _serializer = new JavaScriptSerializer();
            // The |= adds TLS 1.2 to the enabled protocols without removing any that are already
            // set. A failure here is ignored so the class still initializes.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        }

        public static async Task<SuiteAuthResult> SuiteLoginAsync(string serverUrl, string username, string password, string machineId, string machineName, string osInfo)
        {
            // The URL is normalized once here, and that value is reused for the legacy fallback
            // call below.
            var normalized = NormalizeServerUrl(serverUrl);
            var loginUrl = normalized + "/api/suite-auth/login";
            var requestObject = new System.Collections.Generic.Dictionary<string, object>
            {
                { "username", username },
                { "password", password },
                { "machineId", machineId },
                { "machineName", machineName },
                { "osInfo", osInfo }
            };
            try
            {
                // HttpWebRequest throws a WebException for an error status, so both a 404 and a
                // rejected login arrive in the catch below, not as a parsed body.
                var jsonResult = await PostJsonAsync(loginUrl, requestObject);
                return ParseSuiteAuthResult(jsonResult, username);
            }
            catch (WebException webEx)
            {
                // Response is null when no HTTP reply arrived (connection failure, timeout). Such
                // errors skip the fallback and go to FromWebException.
                HttpWebResponse response = webEx.Response as HttpWebResponse;
                if (response != null && response.StatusCode == HttpStatusCode.NotFound)
                {
                    // A 404 means the suite login endpoint is missing. The same credentials are
                    // sent to the licence activate call, and its fields are copied into a suite
                    // result flagged UsedLegacyFallback.
                    var legacy = await ActivateAsync(normalized, username, password, machineId, machineName, osInfo);
                    return new SuiteAuthResult
                    {
                        Success = legacy.Success,
                        UsedLegacyFallback = true,
                        Username = legacy.Username,
                        Role = legacy.Role,
                        PlanTier = legacy.LicenseType,
                        DesktopLicenseToken = legacy.LicenseToken,
                        DesktopSeatStatus = legacy.Success && !string.IsNullOrWhiteSpace(legacy.LicenseToken) ? "Active" : "ErrorCode",
                        DesktopSeatErrorCode = legacy.ErrorCode,
                        DesktopSeatMessage = legacy.ErrorMessage,
                        LicenseType = legacy.LicenseType,
                        LeaseExpiresAt = legacy.LeaseExpiresAt,
                        MaxDevices = legacy.MaxDevices,
                        CompanyName = legacy.CompanyName,
                        SeatDisplay = legacy.SeatDisplay,
                        IsTeamMember = legacy.IsTeamMember,
                        ActiveDevices = legacy.ActiveDevices,
                        ErrorMessage = legacy.ErrorMessage,
                        ErrorCode = legacy.ErrorCode
                    };
                }

                // Any other HTTP error has its body parsed for a message, an error code and the
                // list of active devices.
                return FromWebException(webEx);
            }
            catch (Exception ex)
            {
                // Non-web failures, such as a reply that is not valid JSON, become a failed result
                // with the activation-failed text prefixed to the exception message.
                return new SuiteAuthResult { Success = false, ErrorMessage = SchedulerText.SchedulerActivationFailed + ex.Message };
            }
        }

        public static async Task<SuiteAuthResult> SuiteRefreshAsync(
            string serverUrl,
            string machineId,
            string machineName,
            string osInfo,
            string refreshToken = null,
            string accessToken = null,
            string licenseToken = null)
        {
            // Null optional values are sent as empty strings, so the request body always carries
            // every key. The access token travels only in headers, through PostJsonAsync.
            string baseUrl = NormalizeServerUrl(serverUrl);
            var refreshUrl = baseUrl + "/api/suite-auth/refresh";
            var payload = new System.Collections.Generic.Dictionary<string, object>
            {
                { "machineId", machineId },
                { "machineName", machineName ?? string.Empty },
                { "osInfo", osInfo ?? string.Empty },
                { "refreshToken", refreshToken ?? string.Empty },
                { "licenseToken", licenseToken ?? string.Empty }
            };
            try
            {
                var jsonResult = await PostJsonAsync(refreshUrl, payload, accessToken);
                // No fallback username is passed, so after a refresh Username holds only what the
                // server returned.
                return ParseSuiteAuthResult(jsonResult, null);
            }
            catch (WebException webEx)
            {
                HttpWebResponse response = webEx.Response as HttpWebResponse;
                // Without an HTTP reply there is nothing to inspect, so only the exception message
                // is returned, with no fallback and no unauthorized flag.
                if (response == null)
                {
                    return new SuiteAuthResult { Success = false, ErrorMessage = webEx.Message };
                }

                // The legacy heartbeat is tried only on a 404 when a licence token exists. A 404
                // without a token falls through to the generic failure below.
                if (response.StatusCode == HttpStatusCode.NotFound && !string.IsNullOrWhiteSpace(licenseToken))
                {
                    var heartbeat = await HeartbeatAsync(baseUrl, machineId, licenseToken);
                    return new SuiteAuthResult
                    {
                        Success = heartbeat.Success,
                        IsRevoked = heartbeat.IsRevoked,
                        IsUnauthorized = heartbeat.IsUnauthorized,
                        UsedLegacyFallback = true,
                        DesktopLicenseToken = heartbeat.RenewedToken,
                        DesktopSeatStatus = heartbeat.IsRevoked ? "Revoked" : heartbeat.Success ? "Active" : "ErrorCode",
                        DesktopSeatMessage = heartbeat.Message,
                        LeaseExpiresAt = heartbeat.LeaseExpiresAt,
                        ErrorMessage = heartbeat.Message
                    };
                }

                // IsUnauthorized is set only for a 401. Every other status leaves it false.
                var failure = FromWebException(webEx);
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    failure.IsUnauthorized = true;
                }
                return failure;
            }
            catch (Exception ex)
            {
                return new SuiteAuthResult { Success = false, ErrorMessage = ex.Message };
            }
        }

        public static async Task<DeactivateResult> SuiteLogoutAsync(string serverUrl, string machineId, string accessToken = null, string refreshToken = null, string licenseToken = null)
        {
            string baseUrl = NormalizeServerUrl(serverUrl);
            var logoutUrl = baseUrl + "/api/suite-auth/logout";
            var payload = new System.Collections.Generic.Dictionary<string, object>
            {
                { "machineId", machineId ?? string.Empty },
                { "refreshToken", refreshToken ?? string.Empty },
                { "licenseToken", licenseToken ?? string.Empty }
            };
            try
            {
                var jsonResult = await PostJsonAsync(logoutUrl, payload, accessToken);
                // The server's "message" is used when present. Otherwise, including when the body
                // deserializes to null, the default logged-out text is used.
                var result = _serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(jsonResult);
                return new DeactivateResult
                {
                    Success = true,
                    Message = result != null && result.ContainsKey("message") ? result["message"]?.ToString() : SchedulerText.SchedulerSuiteLoggedOut
                };
            }
            catch (WebException webEx)
            {
                HttpWebResponse response = webEx.Response as HttpWebResponse;
                if (response != null && response.StatusCode == HttpStatusCode.NotFound)
                {
                    // On a legacy server with no licence token there is no seat to release, so the
                    // logout is reported as a success with the local-remembered text.
                    if (string.IsNullOrWhiteSpace(licenseToken))
                    {
                        return new DeactivateResult { Success = true, Message = SchedulerText.SchedulerSuiteLocalRemembered };
                    }

                    // The legacy deactivate result is returned unchanged, including its own
                    // success flag and message.
                    return await DeactivateAsync(baseUrl, machineId, licenseToken);
                }

                // For other HTTP errors the body is not read. The message is the logout-failed
                // text plus the exception message.
                response?.Close();
                return new DeactivateResult { Success = false, Message = SchedulerText.SchedulerSuiteLogoutFailed + webEx.Message };
            }
            catch (Exception ex)
            {
                return new DeactivateResult { Success = false, Message = SchedulerText.SchedulerSuiteLogoutFailed + ex.Message };
            }
        }

        private static SuiteAuthResult ParseSuiteAuthResult(string json, string fallbackUsername)
        {
            // Success is set to true whenever the body parses to a non-null map, even if the
            // tokens or nested sections are missing. A failure here must come from the caller's
            // catch.
            var result = _serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(json);
            if (result == null)
            {
                return new SuiteAuthResult { Success = false, ErrorMessage = SchedulerText.SchedulerSuiteResponseEmpty };
            }

            var response = new SuiteAuthResult
            {
                Success = true,
                AccessToken = SafeValue(result, "accessToken"),
                RefreshToken = SafeValue(result, "refreshToken")
            };

            object user;
            if (result.TryGetValue("user", out user))
            {
                // "user" and "desktopSeat" are each optional. If a value is not a JSON object,
                // that section is skipped and its fields keep their defaults.
                var userMap = user as System.Collections.Generic.Dictionary<string, object>;
                if (userMap != null)
                {
                    response.Username = SafeValue(userMap, "username");
                    response.UserId = SafeInt(userMap, "id");
                    response.Role = SafeValue(userMap, "role");
                    response.PlanTier = SafeValue(userMap, "planTier");
                    response.ChatTranslationAllowed = SafeBool(userMap, "chatTranslationAllowed");
                    response.ChatTranslationTier = SafeValue(userMap, "chatTranslationTier");
                }
            }

            // Login passes the typed username, so a reply without one still names the user.
            // Refresh passes null.
            if (string.IsNullOrWhiteSpace(response.Username))
            {
                response.Username = fallbackUsername;
            }

            object desktopSeat;
            if (result.TryGetValue("desktopSeat", out desktopSeat))
            {
                var seatMap = desktopSeat as System.Collections.Generic.Dictionary<string, object>;
                if (seatMap != null)
                {
                    response.DesktopSeatStatus = SafeValue(seatMap, "status");
                    response.DesktopLicenseToken = SafeValue(seatMap, "desktopLicenseToken");
                    // The lowercase key is read first. Because SafeValue trims rather than nulling
                    // blanks, a whitespace-only "errorCode" gives an empty string and the
                    // "ErrorCode" key is not consulted.
                    response.DesktopSeatErrorCode = SafeValue(seatMap, "errorCode") ?? SafeValue(seatMap, "ErrorCode");
                    response.DesktopSeatMessage = SafeValue(seatMap, "message");
                    response.LicenseType = SafeValue(seatMap, "licenseType");
                    response.LeaseExpiresAt = SafeValue(seatMap, "leaseExpiresAt");
                    response.MaxDevices = SafeInt(seatMap, "maxDevices");
                    response.CompanyName = SafeValue(seatMap, "companyName");
                    response.SeatDisplay = SafeValue(seatMap, "seatDisplay");
                    response.IsTeamMember = SafeBool(seatMap, "isTeamMember");
                    // The comparison ignores case, so "revoked" or "REVOKED" also sets IsRevoked.
                    if (string.Equals(response.DesktopSeatStatus, "Revoked", StringComparison.OrdinalIgnoreCase))
                    {
                        response.IsRevoked = true;
                    }

                    object devices;
                    if (seatMap.TryGetValue("activeDevices", out devices))
                    {
                        var list = devices as System.Collections.ArrayList;
                        if (list != null)
                        {
                            // ActiveDevices is assigned only when "activeDevices" is a list.
                            // Entries that are not JSON objects are dropped, so three entries with
                            // one string in them yield two devices.
                            response.ActiveDevices = new List<Dictionary<string, object>>();
                            foreach (var device in list)
                            {
                                var dict = device as System.Collections.Generic.Dictionary<string, object>;
                                if (dict != null)
                                {
                                    response.ActiveDevices.Add(dict);
                                }
                            }
                        }
                    }
                }
            }

            return response;
        }

        private static SuiteAuthResult FromWebException(WebException webEx)
        {
            // Legacy error parsing is reused, and only the message, code and device list are
            // carried over into the suite result.
            var activate = ParseActivateError(webEx);
            return new SuiteAuthResult
            {
                Success = false,
                ErrorMessage = activate.ErrorMessage,
                ErrorCode = activate.ErrorCode,
                ActiveDevices = activate.ActiveDevices
            };
        }

        private static string SafeValue(System.Collections.Generic.Dictionary<string, object> map, string key)
        {
            object value;
            // Returns null for a null map, a missing key or a null value. Otherwise it returns the
            // trimmed text, so " Active " becomes "Active" and "   " becomes an empty string.
            if (map == null || !map.TryGetValue(key, out value) || value == null) return null;
            return value.ToString().Trim();
        }

        private static int SafeInt(System.Collections.Generic.Dictionary<string, object> map, string key)
        {
            object value;
            if (map != null && map.TryGetValue(key, out value) && value != null)
            {
                // Unconvertible values are swallowed and fall through to 0. For example, "3" gives
                // 3 and "abc" gives 0.
                try { return Convert.ToInt32(value); } catch { }
            }
            return 0;
        }

        private static bool SafeBool(System.Collections.Generic.Dictionary<string, object> map, string key)
        {
            object value;
            if (map != null && map.TryGetValue(key, out value) && value != null)
            {
                // Returns false for missing or unconvertible values. The string "true" and a JSON
                // true both give true.
                try { return Convert.ToBoolean(value); } catch { }
            }
            return false;
        }

        /// <summary>Activate a license and obtain a license token.</summary>
        /// <param name="serverUrl">Desktop Update API base URL.</param>
        /// <param name="username">Web portal username.</param>
        /// <param name="password">Web portal password.</param>
        /// <param name="machineId">Hardware ID string.</param>
        /// <param name="machineName">Human-readable machine name.</param>
        /// <param name="osInfo">OS version info string.</param>
        public static async Task<ActivateResult> ActivateAsync(string serverUrl, string username, string password, string machineId, string machineName, string osInfo)
        {
            // Missing reply fields get defaults: the typed username, role "user", the perpetual
            // licence-type text, and two devices.
            var url = NormalizeServerUrl(serverUrl) + "/api/licenses/activate";
            var requestObject = new System.Collections.Generic.Dictionary<string, object>
            {
                { "username", username },
                { "password", password },
                { "machineId", machineId },
                { "machineName", machineName },
                { "osInfo", osInfo }
            };
            try
            {
                var jsonResult = await PostJsonAsync(url, requestObject);
                var result = _serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(jsonResult);

                return new ActivateResult
                {
                    Success = true,
                    LicenseToken = result.ContainsKey("licenseToken") ? result["licenseToken"]?.ToString() : null,
                    Username = result.ContainsKey("username") ? result["username"]?.ToString() : username,
                    Role = result.ContainsKey("role") ? result["role"]?.ToString() : "user",
                    LicenseType = result.ContainsKey("licenseType") ? result["licenseType"]?.ToString() : SchedulerText.SchedulerLicenseTypePerpetual,
                    LeaseExpiresAt = result.ContainsKey("leaseExpiresAt") ? result["leaseExpiresAt"]?.ToString() : null,
                    MaxDevices = result.ContainsKey("maxDevices") ? Convert.ToInt32(result["maxDevices"]) : 2,
                    CompanyName = result.ContainsKey("companyName") ? result["companyName"]?.ToString() : null,
                    SeatDisplay = result.ContainsKey("seatDisplay") ? result["seatDisplay"]?.ToString() : null,
                    IsTeamMember = result.ContainsKey("isTeamMember") && Convert.ToBoolean(result["isTeamMember"])
                };
            }
            catch (WebException webEx)
            {
                // HTTP errors keep the server's structured error, including the device list a
                // seat-limit reply may carry.
                return ParseActivateError(webEx);
            }
            catch (Exception ex)
            {
                return new ActivateResult { Success = false, ErrorMessage = SchedulerText.SchedulerActivationFailed + ex.Message };
            }
        }

        /// <summary>Send a heartbeat to verify the license token is still valid.</summary>
        /// <param name="serverUrl">Desktop Update API base URL.</param>
        /// <param name="machineId">Hardware ID.</param>
        /// <param name="licenseToken">Current license token.</param>
        public static async Task<HeartbeatResult> HeartbeatAsync(string serverUrl, string machineId, string licenseToken)
        {
            var url = NormalizeServerUrl(serverUrl) + "/api/licenses/heartbeat";
            var requestObject = new System.Collections.Generic.Dictionary<string, object>
            {
                { "machineId", machineId },
                { "licenseToken", licenseToken }
            };
            try
            {
                var jsonResult = await PostJsonAsync(url, requestObject);
                var result = _serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(jsonResult);

                // A reply without "status" is treated as Active. Only a case-insensitive "Revoked"
                // takes the revoked branch.
                var statusVal = result.ContainsKey("status") ? result["status"]?.ToString() : "Active";
                if (string.Equals(statusVal, "Revoked", StringComparison.OrdinalIgnoreCase))
                {
                    // A revoked seat reports Success false and IsRevoked true, and carries no
                    // renewed token or lease date.
                    return new HeartbeatResult
                    {
                        Success = false,
                        IsRevoked = true,
                        Message = result.ContainsKey("message") ? result["message"]?.ToString() : SchedulerText.SchedulerRevokedShort
                    };
                }

                return new HeartbeatResult
                {
                    Success = true,
                    IsRevoked = false,
                    RenewedToken = result.ContainsKey("licenseToken") ? result["licenseToken"]?.ToString() : null,
                    LeaseExpiresAt = result.ContainsKey("leaseExpiresAt") ? result["leaseExpiresAt"]?.ToString() : null,
                    Message = SchedulerText.SchedulerLicenseActive
                };
            }
            catch (WebException webEx)
            {
                // Only a 401 sets IsUnauthorized. Other HTTP errors and connection failures return
                // a plain failure with the exception message.
                bool isUnauthorized = false;
                var httpResp = webEx.Response as HttpWebResponse;
                if (httpResp != null && httpResp.StatusCode == HttpStatusCode.Unauthorized)
                    isUnauthorized = true;
                return new HeartbeatResult { Success = false, IsRevoked = false, IsUnauthorized = isUnauthorized, Message = webEx.Message };
            }
            catch (Exception ex)
            {
                return new HeartbeatResult { Success = false, IsRevoked = false, Message = ex.Message };
            }
        }

        /// <summary>Deactivate a license and free the seat.</summary>
        /// <param name="serverUrl">Desktop Update API base URL.</param>
        /// <param name="machineId">Hardware ID.</param>
        /// <param name="licenseToken">Current license token.</param>
        public static async Task<DeactivateResult> DeactivateAsync(string serverUrl, string machineId, string licenseToken)
        {
            // This method has a single catch, so every failure, HTTP or otherwise, becomes the
            // release-failed text plus the exception message. The error body is never read.
            var url = NormalizeServerUrl(serverUrl) + "/api/licenses/deactivate";
            var requestObject = new System.Collections.Generic.Dictionary<string, object>
            {
                { "machineId", machineId },
                { "licenseToken", licenseToken }
            };
            try
            {
                var jsonResult = await PostJsonAsync(url, requestObject);
                var result = _serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(jsonResult);
                return new DeactivateResult { Success = true, Message = result.ContainsKey("message") ? result["message"]?.ToString() : SchedulerText.SchedulerSeatReleased };
            }
            catch (Exception ex)
            {
                return new DeactivateResult { Success = false, Message = SchedulerText.SchedulerSeatReleaseFailed + ex.Message };
            }
        }

        /// <summary>Fetch the server's public key XML.</summary>
        public static async Task<string> FetchServerPublicKeyXmlAsync(string serverUrl)
        {
            var url = NormalizeServerUrl(serverUrl) + "/api/licenses/public-key";
            try
            {
                // A GET with an 8-second timeout and no body. The key is expected in the reply's
                // "xml" field.
                var request = CreateRequest(url, "GET", 8000);
                using (var response = await request.GetResponseAsync())
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                {
                    var json = await reader.ReadToEndAsync();
                    var result = _serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(json);
                    if (result != null && result.ContainsKey("xml"))
                    {
                        var xml = result["xml"]?.ToString();
                        // Returns the trimmed XML only when it is non-blank. A missing, null or
                        // blank value falls through to null.
                        if (!string.IsNullOrWhiteSpace(xml)) return xml.Trim();
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>Redeem a voucher code for a license.</summary>
        public static async Task<Tuple<bool, string>> RedeemVoucherAsync(string serverUrl, string token, string voucherCode)
        {
            // The code is trimmed and upper-cased before sending, so " ab-12 " is sent as "AB-12".
            // The token is sent as a bearer token.
            var url = NormalizeServerUrl(serverUrl) + "/api/licenses/redeem-voucher";
            var requestObject = new System.Collections.Generic.Dictionary<string, object>
            {
                { "code", voucherCode.Trim().ToUpperInvariant() }
            };
            try
            {
                var jsonResult = await PostJsonAsync(url, requestObject, token);
                var result = _serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(jsonResult);
                // A 200 reply counts as redeemed only if it has a "success" field that converts to
                // true. A reply without the field reports failure.
                bool success = result != null && result.ContainsKey("success") && Convert.ToBoolean(result["success"]);
                string message = result != null && result.ContainsKey("message") ? result["message"].ToString() : SchedulerText.SchedulerVoucherUnknown;
                return Tuple.Create(success, message);
            }
            catch (WebException webEx)
            {
                // Starts with the exception message and replaces it with the body's "error" value
                // when that value can be read. Any error while reading the body keeps the original
                // message.
                string message = webEx.Message;
                var httpResp = webEx.Response as HttpWebResponse;
                if (httpResp != null)
                {
                    try
                    {
                        using (var stream = httpResp.GetResponseStream())
                        using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                        {
                            var json = reader.ReadToEnd();
                            var parsed = _serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(json);
                            if (parsed != null && parsed.ContainsKey("error")) message = parsed["error"].ToString();
                        }
                    }
                    catch { }
                }
                return Tuple.Create(false, message);
            }
            catch (Exception ex)
            {
                return Tuple.Create(false, ex.Message);
            }
        }

        private static string NormalizeServerUrl(string serverUrl)
        {
            // Every endpoint URL is built by appending a path to this result, so the method
            // decides which server all calls reach.
            return SuiteAuthCoordinator.SanitizeTrustedServerUrl(serverUrl);
        }

        private static HttpWebRequest CreateRequest(string url, string method, int timeoutMs)
        {
            // Redirects are not followed, so the reply comes from the first server contacted. The
            // machine-id and OS headers take their values from the resource text, not from method
            // arguments.
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.AllowAutoRedirect = false;
            req.Headers.Add(SchedulerText.SchedulerHeaderMachineId, SchedulerText.SchedulerMachineId);
            req.Headers.Add(SchedulerText.SchedulerHeaderOsInfo, SchedulerText.SchedulerOsInfo);
            req.UserAgent = SchedulerText.SchedulerUserAgent;
            // The same limit applies to getting the response and to reading or writing the
            // streams.
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            return req;
        }

        private static async Task<string> PostJsonAsync(string url, object bodyObject, string bearerToken = null)
        {
            // POST requests use a 10-second timeout. The bearer token, when given, is sent both as
            // a standard Authorization header and as X-Suite-Access-Token.
            var req = CreateRequest(url, "POST", 10000);
            req.ContentType = "application/json";
            if (!string.IsNullOrEmpty(bearerToken))
            {
                req.Headers.Add("Authorization", "Bearer " + bearerToken);
                req.Headers.Add("X-Suite-Access-Token", bearerToken);
            }
            // The body is serialized to JSON and sent as UTF-8 bytes, matching the declared
            // content type.
            var json = _serializer.Serialize(bodyObject);
            var bytes = System.Text.Encoding.UTF8.GetBytes(json);

            // The request stream must be written and disposed before GetResponseAsync, or the body
            // is never sent.
            using (var stream = await req.GetRequestStreamAsync())
            {
                await stream.WriteAsync(bytes, 0, bytes.Length);
            }

            // Only a success status returns the raw reply text here. An error status throws a
            // WebException, which each caller inspects.
            using (var response = await req.GetResponseAsync())
            using (var stream = response.GetResponseStream())
            using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
            {
                return await reader.ReadToEndAsync();
            }
        }

        private static ActivateResult ParseActivateError(WebException webEx)
        {
            // Defaults to the exception message. The error code and device list stay null unless
            // the body supplies them.
            string message = webEx.Message;
            string errorCode = null;
            List<Dictionary<string, object>> activeDevices = null;
            var httpResp = webEx.Response as HttpWebResponse;
            if (httpResp != null)
            {
                try
                {
                    using (var stream = httpResp.GetResponseStream())
                    using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                    {
                        var json = reader.ReadToEnd();
                        var parsed = _serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(json);
                        if (parsed != null && parsed.ContainsKey("error"))
                        {
                            // "error" may be an object holding ErrorCode, message and
                            // activeDevices, or a plain value. For example, {"error":"Seat limit"}
                            // sets the message to "Seat limit".
                            var err = parsed["error"];
                            var dict = err as System.Collections.Generic.Dictionary<string, object>;
                            if (dict != null)
                            {
                                // This parser reads only the capitalized "ErrorCode" key inside
                                // the error object.
                                if (dict.ContainsKey("ErrorCode"))
                                    errorCode = dict["ErrorCode"]?.ToString();
                                if (dict.ContainsKey("message"))
                                    message = dict["message"]?.ToString();
                                if (dict.ContainsKey("activeDevices"))
                                {
                                    var devs = dict["activeDevices"] as ArrayList;
                                    if (devs != null)
                                    {
                                        activeDevices = new List<Dictionary<string, object>>();
                                        foreach (var d in devs)
                                        {
                                            var dd = d as Dictionary<string, object>;
                                            if (dd != null)
                                                activeDevices.Add(dd);
                                        }
                                    }
                                }
                            }
                            else if (err != null)
                            {
                                message = err.ToString();
                            }
                        }
                    }
                }
                catch { }
            }
            return new ActivateResult { Success = false, ErrorMessage = message, ErrorCode = errorCode, ActiveDevices = activeDevices };
        }
    }
}
