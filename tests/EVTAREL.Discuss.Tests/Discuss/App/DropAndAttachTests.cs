/*
 * Checks DiscussDragDropHelper's drop and attach rules against real files in a temporary folder.
 * InspectDroppedFiles takes the dropped paths and whether a chat is open, and returns the kind of
 * batch, the files kept and a reason for what it skipped or refused. TryValidateUploadFile checks
 * one picked file together with the name it would be sent under.
 */
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using Xunit;

namespace EVTAREL.Discuss.Tests.Discuss.App;

/// <summary>Files dropped on the chat or picked for it, as MainWindow's drag-drop and send-files paths inspect them.</summary>
public sealed class DropAndAttachTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own empty folder, and
    /// Dispose deletes it with everything in it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("discuss-drop-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string File(string name, int bytes = 16)
    {
        var path = Path.Combine(_dir, name);
        System.IO.File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }

    [Fact]
    public void Dropped_photos_offer_the_album_zones_and_other_files_go_as_documents_with_the_skips_named()
    {
        var a = File("a.jpg");
        // The same path dropped twice counts once, and the upper-case .PNG still counts as a
        // photo, so a, a and b.PNG give two valid files while run.exe is left out and named in the
        // reason.
        var photos = DiscussDragDropHelper.InspectDroppedFiles(new[] { a, a, File("b.PNG"), File("run.exe") }, hasActiveDialog: true);
        Assert.Equal(DiscussDragMimeState.PhotoFiles, photos.MimeState);
        Assert.Equal(2, photos.ValidFiles.Count);
        Assert.True(photos.ShowDualDropZones);
        Assert.Equal("Skipped unsupported .exe file.", photos.RejectionReason);
        // With 300 as the last argument the split falls at 150: 149 is in the quick, compressed
        // zone and 150 is already in the uncompressed file zone.
        Assert.Equal(DiscussDropTargetZone.QuickCompressed, DiscussDragDropHelper.ResolveHoveredDropZone(true, 149, 300));
        Assert.Equal(DiscussDropTargetZone.UncompressedFile, DiscussDragDropHelper.ResolveHoveredDropZone(true, 150, 300));

        // Eleven photos are more than one album holds; a photo with a PDF is a document batch.
        var eleven = Enumerable.Range(0, 11).Select(i => File($"p{i}.jpg")).ToList();
        Assert.Equal(DiscussDragMimeState.Files, DiscussDragDropHelper.InspectDroppedFiles(eleven, true).MimeState);
        Assert.Equal(DiscussDragMimeState.Files, DiscussDragDropHelper.InspectDroppedFiles(new[] { a, File("plan.pdf") }, true).MimeState);
        Assert.Equal(DiscussDragMimeState.VideoFiles, DiscussDragDropHelper.InspectDroppedFiles(new[] { File("site.mp4") }, true).MimeState);

        // Without an open chat a drop carries nothing.
        Assert.False(DiscussDragDropHelper.InspectDroppedFiles(new[] { a }, hasActiveDialog: false).HasValidDrop);
    }

    [Fact]
    public void A_drop_with_nothing_to_send_says_why_by_priority()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "folder"));
        var empty = File("empty.txt", 0);
        // A folder, an empty file and a missing file all fail, yet the reason given is the empty
        // file's.
        var state = DiscussDragDropHelper.InspectDroppedFiles(new[] { Path.Combine(_dir, "folder"), empty, Path.Combine(_dir, "missing.pdf") }, true);
        Assert.False(state.HasValidDrop);
        Assert.Equal("File 'empty.txt' is empty (0 bytes).", state.RejectionReason);

        // With a folder and an executable, the blocked-executable reason wins; a path that starts
        // with two backslashes is refused as a network share even though it ends in .pdf.
        var blocked = DiscussDragDropHelper.InspectDroppedFiles(new[] { Path.Combine(_dir, "folder"), File("tool.exe") }, true);
        Assert.StartsWith("Blocked executable file (.exe)", blocked.RejectionReason);
        Assert.StartsWith("Network share (UNC)", DiscussDragDropHelper.InspectDroppedFiles(new[] { @"\\server\share\a.pdf" }, true).RejectionReason);
    }

    [Fact]
    public void A_picked_file_is_refused_at_its_first_failing_check_and_a_blocked_display_name_counts()
    {
        Assert.False(DiscussDragDropHelper.TryValidateUploadFile(_dir, null, out _, out _, out var folder));
        Assert.Equal("Folders cannot be attached directly.", folder);
        Assert.False(DiscussDragDropHelper.TryValidateUploadFile(File("zero.pdf", 0), null, out _, out _, out var zero));
        Assert.Equal("Empty files cannot be sent (zero.pdf).", zero);

        var pdf = File("report.PDF");
        Assert.True(DiscussDragDropHelper.TryValidateUploadFile(pdf, "report.pdf", out var full, out var info, out _));
        Assert.Equal(pdf, full);
        Assert.Equal(16, info!.Length);
        // The display name is checked on its own, so the same valid 16-byte PDF fails once the
        // name it would be sent under ends in .exe.
        Assert.False(DiscussDragDropHelper.TryValidateUploadFile(pdf, "report.pdf.exe", out _, out _, out var renamed));
        Assert.Equal("Display filename type '.exe' is blocked for security.", renamed);
    }
}
