/*
 * Stand-in for the maker's backend: sign-in and licence routes (LicenseApiClient,
 * SuiteAuthCoordinator, DesktopOAuthRelayService). Sign-in accepts the user it is given and issues
 * an access and a refresh token (JWT form, signed by the server); the desktop seat in its answer is always refused, as are the
 * licence routes (activate, heartbeat, deactivate, public key, voucher), in the error shape
 * LicenseApiClient.ParseActivateError reads. No licence token is ever issued.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace EVTAREL.ServerStandIn;

public static class AuthRoutes
{
    private const string SeatRefused = "This server grants no EVTAREL Scheduler desktop seat.";

    private static object RefusedSeat() => new
    {
        status = "NoSeat",
        errorCode = "NO_DESKTOP_SEAT",
        message = SeatRefused,
        maxDevices = 0,
        activeDevices = Array.Empty<object>()
    };

    private static IResult LicenceRefused() => Http.Ok(new
    {
        success = false,
        error = new { ErrorCode = "NO_DESKTOP_SEAT", message = SeatRefused, activeDevices = Array.Empty<object>() }
    }, 403);

    private static readonly byte[] SigningKey = RandomNumberGenerator.GetBytes(32);

    /// <summary>
    /// A token in the JWT form the clients' session vault reads (header.payload.signature, base64url): the payload
    /// names the user (sub, u), the kind (typ access or refresh), a random id and the expiry; HMAC-SHA256 signs it.
    /// </summary>
    private static string NewToken(string username, string typ, TimeSpan lifetime)
    {
        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        string head = B64(JsonSerializer.SerializeToUtf8Bytes(new { alg = "HS256", typ = "JWT" }));
        string body = B64(JsonSerializer.SerializeToUtf8Bytes(new
        {
            sub = username,
            u = username,
            typ,
            jti = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant(),
            iat = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            exp = DateTimeOffset.UtcNow.Add(lifetime).ToUnixTimeSeconds()
        }));
        return head + "." + body + "." + B64(HMACSHA256.HashData(SigningKey, System.Text.Encoding.ASCII.GetBytes(head + "." + body)));
    }

    private static void Issue(Session session)
    {
        session.AccessToken = NewToken(session.Username, "access", TimeSpan.FromDays(7));
        session.RefreshToken = NewToken(session.Username, "refresh", TimeSpan.FromDays(30));
    }

    private static object SignedIn(Session session, User user) => new
    {
        accessToken = session.AccessToken,
        refreshToken = session.RefreshToken,
        user = new { id = user.Id, username = user.Username, role = user.Role, planTier = "free" },
        desktopSeat = RefusedSeat()
    };

    public static void Map(WebApplication app, RouteGroupBuilder api, Store store)
    {
        app.MapPost("/api/suite-auth/login", async (HttpContext http) =>
        {
            var body = await Http.Body(http);
            string username = Http.Str(body, "username")?.Trim();
            if (string.IsNullOrEmpty(username))
                return Http.Ok(new { error = new { ErrorCode = "INVALID_CREDENTIALS", message = "Enter a username." } }, 400);
            lock (store.Gate)
            {
                var user = store.UserNamed(username);
                if (user == null)
                {
                    user = new User { Id = store.NewId(), Username = username, FirstSeenAt = Store.Now() };
                    store.Users.Add(user);
                }
                var session = new Session
                {
                    Username = user.Username,
                    MachineId = Http.Str(body, "machineId"),
                    CreatedAt = Store.Now()
                };
                Issue(session);
                store.Sessions.Add(session);
                store.Save();
                return Http.Ok(SignedIn(session, user));
            }
        });

        app.MapPost("/api/suite-auth/refresh", async (HttpContext http) =>
        {
            var body = await Http.Body(http);
            string refresh = Http.Str(body, "refreshToken");
            lock (store.Gate)
            {
                var session = store.Sessions.FirstOrDefault(s => !string.IsNullOrEmpty(refresh) && s.RefreshToken == refresh);
                if (session == null)
                    return Http.Ok(new { error = new { ErrorCode = "SESSION_EXPIRED", message = "Sign in again." } }, 401);
                // A new refresh token; the access token stays valid until sign-out, so requests already sent with it
                // (the Scheduler and Discuss share the session) are not refused while the refresh is under way.
                session.RefreshToken = NewToken(session.Username, "refresh", TimeSpan.FromDays(30));
                store.Save();
                return Http.Ok(SignedIn(session, store.UserNamed(session.Username)));
            }
        });

        // Both logouts end the session named by the bearer token or the refresh token in the body.
        async Task<IResult> Logout(HttpContext http)
        {
            var body = await Http.Body(http);
            string refresh = Http.Str(body, "refreshToken");
            string access = http.Request.Headers.Authorization.ToString().Replace("Bearer ", "", StringComparison.OrdinalIgnoreCase).Trim();
            lock (store.Gate)
            {
                int removed = store.Sessions.RemoveAll(s => (!string.IsNullOrEmpty(refresh) && s.RefreshToken == refresh)
                                                         || (!string.IsNullOrEmpty(access) && s.AccessToken == access));
                store.Save();
                return Http.Ok(new { success = true, message = removed > 0 ? "Signed out." : "No session to end." });
            }
        }
        app.MapPost("/api/suite-auth/logout", (Delegate)Logout);
        app.MapPost("/api/suite/logout", (Delegate)Logout);

        app.MapPost("/api/licenses/activate", LicenceRefused);
        app.MapPost("/api/licenses/heartbeat", LicenceRefused);
        app.MapPost("/api/licenses/deactivate", LicenceRefused);
        app.MapGet("/api/licenses/public-key", LicenceRefused);
        api.MapPost("/api/licenses/redeem-voucher", () => Http.Ok(new
        {
            success = false,
            error = "This server redeems no vouchers.",
            message = "This server redeems no vouchers."
        }, 403));

        // The browser page of the Google sign-in. The stand-in has no Google sign-in, so it sends
        // nothing to the desktop relay, which waits and times out as its code says.
        app.MapGet("/api/oauth/launch-browser", () => Results.Content(
            "<html><body><h3>EVTAREL server stand-in</h3><p>Google sign-in is not available here. " +
            "Close this page and sign in with a username and password.</p></body></html>", "text/html"));
    }
}
