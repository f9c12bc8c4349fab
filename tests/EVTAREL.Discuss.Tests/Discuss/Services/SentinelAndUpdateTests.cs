using System.Net;
using EVTAREL.Discuss.Services;
using Xunit;

namespace EVTAREL.Discuss.Tests.Discuss.Services;

public sealed class DiscussSentinelServiceTests : IDisposable
{
    private readonly DirectoryInfo _spool = Directory.CreateTempSubdirectory("evtarel-sentinel-");
    private readonly List<string> _posted = new();
    private HttpStatusCode _answer = HttpStatusCode.OK;
    private DateTime _now = new(2026, 6, 10, 12, 0, 0, DateTimeKind.Utc);

    private sealed class Handler(Func<HttpRequestMessage, HttpStatusCode> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Task.FromResult(new HttpResponseMessage(answer(request)));
    }

    private DiscussSentinelService NewSentinel(string account = "https://srv|ann")
    {
        var s = new DiscussSentinelService(_spool.FullName) { UtcNowProvider = () => _now };
        s.HttpHandlerOverrideForTests = new Handler(req =>
        {
            _posted.Add(req.RequestUri + " " + req.Headers.Authorization + " " + req.Content!.ReadAsStringAsync().Result);
            return _answer;
        });
        s.ConfigureSession(() => "https://srv.example", () => "tok-1", () => null, () => "pro", () => 125, () => account);
        return s;
    }

    private static Exception Thrown(string message, int variant = 0)
    {
        try
        {
            if (variant == 0) throw new InvalidOperationException(message);
            throw new ArgumentException(message);
        }
        catch (Exception ex)
        {
            return ex;
        }
    }

    public void Dispose() => _spool.Delete(true);

    [Fact]
    public void Secrets_are_masked_out_of_any_text()
    {
        var masked = DiscussSentinelService.SanitizeText(
            "GET https://ann:hunter2@srv/x Authorization: Bearer abc.def-ghi password=s3cret; token eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiIxMjM0NTY3ODkwIn0.sig C:\\Users\\ann\\Desktop");
        foreach (var secret in new[] { "hunter2", "abc.def-ghi", "s3cret", "eyJhbGciOiJIUzI1NiJ9", "\\ann\\" })
            Assert.DoesNotContain(secret, masked);
        Assert.Contains("https://[REDACTED]@srv/x", masked);
        Assert.Equal(string.Empty, DiscussSentinelService.SanitizeText(null));
    }

    [Fact]
    public void Breadcrumbs_keep_the_newest_25_as_single_masked_lines()
    {
        var s = NewSentinel();
        for (int i = 0; i < 30; i++) s.RecordBreadcrumb("cat", "step " + i);
        s.RecordBreadcrumb(new string('c', 40), "line1\nline2 password=x");
        var crumbs = s.GetBreadcrumbsSnapshot();
        Assert.Equal(DiscussSentinelService.MaxBreadcrumbs, crumbs.Count);
        Assert.EndsWith("step 6", crumbs[0]);
        Assert.Contains("[" + new string('c', 32) + "] line1 line2 password=[REDACTED]", crumbs[^1]);
    }

    [Fact]
    public void Repeats_within_ten_minutes_and_more_than_ten_an_hour_are_dropped()
    {
        var s = NewSentinel();
        Assert.True(s.CaptureException(Thrown("disk full"), "ctx", flush: false));
        Assert.False(s.CaptureException(Thrown("disk full"), "ctx", flush: false));
        Assert.True(s.CaptureException(Thrown("disk full"), "ctx", isFatal: true, flush: false));
        Assert.False(s.CaptureException(new OperationCanceledException(), "ctx", flush: false));
        _now = _now.AddMinutes(11);
        Assert.True(s.CaptureException(Thrown("disk full"), "ctx", flush: false));
        for (int i = 0; i < 8; i++) Assert.True(s.CaptureException(Thrown("other " + i, 1), "ctx", flush: false));
        Assert.False(s.CaptureException(Thrown("one too many", 1), "ctx", flush: false));
        _now = _now.AddHours(1).AddMinutes(1);
        Assert.True(s.CaptureException(Thrown("one too many", 1), "ctx", flush: false));
    }

    [Fact]
    public async Task Flush_sends_only_the_signed_in_accounts_reports_and_keeps_them_on_a_server_error()
    {
        var bob = NewSentinel("https://srv|bob");
        Assert.True(bob.CaptureException(Thrown("bob error"), "ctx", flush: false));
        var ann = NewSentinel();
        Assert.True(ann.CaptureException(Thrown("ann error password=pw1"), "ctx", flush: false));

        _answer = HttpStatusCode.InternalServerError;
        Assert.Equal(0, await ann.FlushPendingReportsAsync());
        Assert.Equal(2, _spool.GetFiles("*.report").Length);

        _answer = HttpStatusCode.OK;
        _posted.Clear();
        Assert.Equal(1, await ann.FlushPendingReportsAsync());
        var sent = Assert.Single(_posted);
        Assert.StartsWith("https://srv.example/api/v1/desktop-errors Bearer tok-1 ", sent);
        Assert.Contains("ann error password=[REDACTED]", sent);
        Assert.Single(_spool.GetFiles("*.report"));

        ann.ClearSessionCredentials(clearSuiteToken: true);
        Assert.Equal(0, await ann.FlushPendingReportsAsync());
        Assert.Empty(ann.GetBreadcrumbsSnapshot());
    }
}

public class DiscussDesktopUpdateServiceTests
{
    [Theory]
    [InlineData("2.16.1", "2.16.0", true)]
    [InlineData("2.17", "2.16.9", true)]
    [InlineData("v3.0.0", "2.99.99", true)]
    [InlineData("2.16.0", "2.16", false)]
    [InlineData("2.9.0", "2.16.0", false)]
    [InlineData("", "2.16.0", false)]
    public void Versions_compare_part_by_part(string candidate, string current, bool newer)
        => Assert.Equal(newer, DiscussDesktopUpdateService.IsNewer(candidate, current));

    [Fact]
    public void Manifest_is_read_and_an_unsigned_or_altered_one_is_refused()
    {
        var m = DiscussDesktopUpdateService.ParseManifest(
            "{\"version\":\"2.17.0\",\"build_id\":\"b9\",\"sha256\":\"AB\",\"size_bytes\":1234,\"update_available\":true,\"signature\":\"AAAA\"}")!;
        Assert.Equal(("2.17.0", "b9", 1234L, true), (m.Version, m.BuildId, m.SizeBytes, m.UpdateAvailable));
        Assert.Equal("/api/desktop/v1/update/download", m.DownloadUrl);
        Assert.False(DiscussDesktopUpdateService.VerifyManifestSignature(m));
        m.Signature = "not base64!";
        Assert.False(DiscussDesktopUpdateService.VerifyManifestSignature(m));
        Assert.False(DiscussDesktopUpdateService.ParseManifest("{\"version\":\"2.17.0\"}")!.UpdateAvailable);
        Assert.Null(DiscussDesktopUpdateService.ParseManifest(""));
    }
}
