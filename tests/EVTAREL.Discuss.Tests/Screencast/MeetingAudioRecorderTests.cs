// Screencast (003) SC-11: local meeting recording, as the engine feeds it (played remote frames
// queued, each microphone frame mixed with one and written), its size cap and the 24 h pruning.
using EVTAREL.Screencast.Audio;
using Xunit;

namespace EVTAREL.Screencast.Tests;

public sealed class MeetingAudioRecorderTests : IDisposable
{
    /// <summary>
    /// Each test gets its own directory; Dispose deletes it and ignores any errors.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "evtarel_sc_rec_" + Guid.NewGuid().ToString("N"));

    public MeetingAudioRecorderTests() => Directory.CreateDirectory(_dir);

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch { }
    }

    [Fact]
    public void Recording_WritesAMixed16kMonoWav_WithHeaderSizesFilledOnStop()
    {
        string path = Path.Combine(_dir, "EVTAREL_Meeting_test.wav");
        using var recorder = new MeetingAudioRecorder();
        // Start returns the full path of the output file.
        Assert.Equal(Path.GetFullPath(path), recorder.Start(path));

        // One 20 ms remote frame (320 samples at 16 kHz) is queued, and the next near-end frame
        // takes it.
        recorder.PushRemoteFrame16k(Enumerable.Repeat((short)10_000, 320).ToArray());
        // 30000 + 10000 = 40000 overflows a short, so the first output sample is clamped to 32767.
        Assert.True(recorder.PushNearEndFrame16k(Enumerable.Repeat((short)30_000, 320).ToArray()));   // saturates
        Assert.True(recorder.PushNearEndFrame16k(Enumerable.Repeat((short)-1_000, 320).ToArray()));   // no remote left: near alone
        var artifact = recorder.Stop();

        Assert.NotNull(artifact);
        // Two frames of 320 samples make 640 samples, or 40 ms at 16 kHz.
        Assert.Equal(TimeSpan.FromMilliseconds(40), artifact!.Duration);
        Assert.False(artifact.ReachedSizeLimit);
        byte[] wav = File.ReadAllBytes(path);
        // 640 samples at 2 bytes each give 1280 data bytes, plus the 44-byte header.
        Assert.Equal(44 + 1280, wav.Length);
        Assert.Equal(artifact.SizeBytes, wav.Length);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
        // The RIFF size field counts the whole file minus its first 8 bytes.
        Assert.Equal(36 + 1280, BitConverter.ToInt32(wav, 4));
        Assert.Equal(1, BitConverter.ToInt16(wav, 22));        // mono
        Assert.Equal(16000, BitConverter.ToInt32(wav, 24));    // 16 kHz
        Assert.Equal(1280, BitConverter.ToInt32(wav, 40));     // data size
        Assert.Equal(short.MaxValue, BitConverter.ToInt16(wav, 44));
        // The second frame starts 640 bytes into the data, which is 320 samples of 2 bytes.
        Assert.Equal(-1_000, BitConverter.ToInt16(wav, 44 + 640));
    }

    [Fact]
    public void Recording_StopsAtTheSizeCap_AndReportsIt()
    {
        string path = Path.Combine(_dir, "capped.wav");
        // A 144-byte cap leaves 100 data bytes, which is 50 samples.
        using var recorder = new MeetingAudioRecorder(maxFileBytes: 44 + 100);
        recorder.Start(path);
        Assert.True(recorder.PushNearEndFrame16k(new short[320]));    // 50 of 320 samples fit
        // Once the cap is reached, a further push is refused.
        Assert.False(recorder.PushNearEndFrame16k(new short[320]));
        var artifact = recorder.Stop();

        Assert.True(artifact!.ReachedSizeLimit);
        Assert.Equal(144, new FileInfo(path).Length);
        Assert.Equal(100, BitConverter.ToInt32(File.ReadAllBytes(path), 40));
    }

    [Fact]
    public void Pruning_DeletesOnlyMeetingRecordingsOlderThanTheAge()
    {
        // "old" is aged past 24 h both by the date in its name and by its write time. "fresh" is
        // current on both counts. "other" is old but lacks the meeting prefix, so only "old" is
        // deleted, and the return value counts that one deletion.
        string old = Path.Combine(_dir, "EVTAREL_Meeting_20240101_000000_call.wav");
        string fresh = Path.Combine(_dir, "EVTAREL_Meeting_20990101_000000_call.wav");
        string other = Path.Combine(_dir, "notes.wav");
        foreach (var f in new[] { old, fresh, other }) File.WriteAllBytes(f, new byte[44]);
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddHours(-25));
        File.SetLastWriteTimeUtc(other, DateTime.UtcNow.AddHours(-25));

        Assert.Equal(1, MeetingAudioRecorder.PruneExpiredRecordings(TimeSpan.FromHours(24), _dir));
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(fresh));
        Assert.True(File.Exists(other));

        // Unsafe output paths are refused before any file is opened.
        Assert.False(MeetingAudioRecorder.IsSafeWavOutputPath(Path.Combine(_dir, "..", "x.wav")));
        // Only a .wav extension is allowed.
        Assert.False(MeetingAudioRecorder.IsSafeWavOutputPath(Path.Combine(_dir, "x.mp3")));
        using var recorder = new MeetingAudioRecorder();
        // The ":stream" suffix names an NTFS alternate data stream, and Start throws before
        // opening anything.
        Assert.Throws<ArgumentException>(() => recorder.Start(Path.Combine(_dir, "x.wav:stream")));
    }
}
