/*
 * Activates a device licence by posting the user's credentials with machine id, machine name and
 * OS details to the service's activation endpoint, then reading the token, company name, seat text
 * and device limit from the JSON reply. Every failure path returns the same unactivated tuple of
 * empty strings and zero: an error status, cancellation, unreadable JSON or an exception. Callers
 * therefore cannot tell these causes apart.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EVTAREL.Discuss.Services;

public sealed partial class DiscussAuthService
{
    public async Task<(string PackageSyncKey, string Status, string CompanyName, string SeatDisplay, int MaxDevices)>
        ValidateOfflineWebLicenseAsync(string username, string password, string baseUrl, CancellationToken ct)
    {
        try
        {
            var body = JsonSerializer.Serialize(new
            {
                username,
                password,
                machine_id = GetMachineId(),
                machine_name = Environment.MachineName,
                os_info = GetOsInfo()
            });

            using var request = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/api/desktop/v1/license/activate");
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            // Cancellation noticed after the send is treated as a failure instead of throwing.
            if (!response.IsSuccessStatusCode || ct.IsCancellationRequested)
                return (string.Empty, "unactivated", string.Empty, string.Empty, 0);

            // The reply is capped at 128 × 1024 = 131,072 bytes before it is parsed.
            var raw = await ReadBoundedResponseStringAsync(response.Content, 128 * 1024, ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            var packageKey = root.TryGetProperty("license_token", out var packageKeyEl) &&
                             packageKeyEl.ValueKind == JsonValueKind.String
                ? (packageKeyEl.GetString() ?? string.Empty).Trim()
                : string.Empty;
            var company = root.TryGetProperty("company_name", out var companyEl) &&
                          companyEl.ValueKind == JsonValueKind.String
                ? (companyEl.GetString() ?? string.Empty).Trim()
                : string.Empty;
            var seatDisplay = root.TryGetProperty("seat_display", out var seatEl) &&
                              seatEl.ValueKind == JsonValueKind.String
                ? (seatEl.GetString() ?? string.Empty).Trim()
                : string.Empty;
            // Only a JSON number that fits in an int counts. A negative value such as -3 becomes
            // 0, and 2.5 or the string "5" also gives 0.
            var maxDevices = root.TryGetProperty("max_devices", out var maxEl) &&
                             maxEl.ValueKind == JsonValueKind.Number &&
                             maxEl.TryGetInt32(out var maxValue)
                ? Math.Max(0, maxValue)
                : 0;
            // Status depends on the trimmed token alone: a token of only spaces trims to empty and
            // yields "unactivated", even if company or seat text came back.
            return (packageKey, string.IsNullOrWhiteSpace(packageKey) ? "unactivated" : "active", company, seatDisplay, maxDevices);
        }
        catch
        {
            return (string.Empty, "unactivated", string.Empty, string.Empty, 0);
        }
    }
}
