using EVTAREL.Discuss.Services;
using Xunit;

namespace EVTAREL.Discuss.Tests.Discuss.Services;

public class MediaFileRulesTests
{
    [Theory]
    [InlineData("Report.pdf", "https://x/api/files/9", "Report.pdf")]
    [InlineData(@"C:\tmp\evil\plan.dwg", null, "plan.dwg")]
    [InlineData("", "https://x/media/site%20photo.jpg?sig=abc#t", "site photo.jpg")]
    [InlineData(null, "https://x/", "attachment")]
    public void Original_name_is_the_file_name_else_the_url_segment(string? name, string? url, string expected)
        => Assert.Equal(expected, MediaCacheManager.ExtractOriginalFileName(name, url));

    [Theory]
    [InlineData("a<b>:c.pdf", ".bin", "x.bin", 120, "a_b__c.pdf")]
    [InlineData("../../notes", ".txt", "x.txt", 120, "notes.txt")]
    [InlineData("CON.txt", ".txt", "fallback.txt", 120, "fallback.txt")]
    [InlineData("report...   ", "pdf", "x.pdf", 120, "report.pdf")]
    [InlineData("abcdefghij.docx", ".docx", "x", 4, "abcd.docx")]
    [InlineData("???", ".png", "EVTAREL_Photo.png", 120, "EVTAREL_Photo.png")]
    public void Download_names_are_safe_single_windows_names(string name, string ext, string fallback, int max, string expected)
        => Assert.Equal(expected, MediaCacheManager.SanitizeDownloadFileName(name, ext, fallback, max));

    [Fact]
    public void Saved_and_playable_extensions_follow_the_attachment_policy()
    {
        Assert.True(MediaCacheManager.IsAllowedSavedExtension(".pdf"));
        Assert.False(MediaCacheManager.IsAllowedSavedExtension("setup.exe"));
        Assert.False(MediaCacheManager.IsAllowedSavedExtension(".svg"));
        Assert.True(MediaCacheManager.IsSafeAudioExtension("voice.M4A"));
        Assert.False(MediaCacheManager.IsSafeVideoExtension("clip.avi"));
        Assert.True(MediaCacheManager.IsSafeVideoExtension("clip.webm"));
    }

    [Fact]
    public void A_hash_sign_in_a_local_file_name_keeps_its_extension()
        => Assert.True(DiscussAttachmentPolicy.IsAllowedUploadExtension(@"C:\Invoices\Invoice #12.pdf"));

    [Fact]
    public void A_saved_copy_without_its_zone_mark_may_only_be_opened_after_asking()
    {
        var dir = Directory.CreateTempSubdirectory("evtarel-saved-");
        try
        {
            var pdf = Path.Combine(dir.FullName, "plan.pdf");
            var exe = Path.Combine(dir.FullName, "tool.exe");
            File.WriteAllText(pdf, "%PDF-1.4");
            File.WriteAllText(exe, "MZ");
            Assert.False(MediaCacheManager.VerifyExternalSavedFileForOpen(pdf, out var pdfTrusted));
            Assert.True(pdfTrusted);
            Assert.False(MediaCacheManager.VerifyExternalSavedFileForOpen(exe, out var exeTrusted));
            Assert.False(exeTrusted);
            Assert.False(MediaCacheManager.VerifyExternalSavedFileForOpen(Path.Combine(dir.FullName, "gone.pdf"), out var goneTrusted));
            Assert.False(goneTrusted);
        }
        finally
        {
            dir.Delete(true);
        }
    }
}
