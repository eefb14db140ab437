/*
 * One test per job of the engine. Each drives Transfer through the real DownloadSession,
 * RateClock, SavedJob and Library against the stand-in web server on 127.0.0.1, and the hosted
 * video jobs through the stand-in helper published beside the test executable.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using Trike;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class TransferTests {
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own site and downloads
    /// folders under a fresh GUID.
    /// </summary>
    readonly string site = Folder("site"), downloads = Folder("downloads");
    readonly ConcurrentQueue<string> requests = new ConcurrentQueue<string>();
    readonly FolderServer server;

    public TransferTests() {
        // Port 0 lets the system choose a free port, which Url reads back through server.Port.
        server = new FolderServer(site, 0).Start();
        // Each request line, with its Range header, is queued so that tests can assert which
        // ranges were asked for.
        server.log = requests.Enqueue;
    }

    static string Folder(string name) {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "trike-tests", Guid.NewGuid().ToString("N"), name)).FullName;
    }

    byte[] Serve(string file, byte[] bytes) {
        File.WriteAllBytes(Path.Combine(site, file), bytes);
        return bytes;
    }

    string Url(string file) { return "http://127.0.0.1:" + server.Port + "/" + file; }

    /// <summary>
    /// Polls every 20 ms and fails the test after 60 seconds instead of hanging.
    /// </summary>
    static void Until(Func<bool> done) {
        Stopwatch clock = Stopwatch.StartNew();
        while (!done()) {
            Assert.True(clock.Elapsed.TotalSeconds < 60, "timed out");
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Returns while the job is still running, so a test can act on it midway; the per-file limit
    /// slows it enough for that, and the assertion message shows the status when Start refuses.
    /// </summary>
    Transfer Begin(string url, int limit = 0) {
        var transfer = new Transfer { input = new Request { url = url } };
        transfer.SetFileLimit(limit);
        Assert.True(transfer.Start(downloads), transfer.status);
        return transfer;
    }

    /// <summary>
    /// Waits only until the job is no longer Active, whatever status it ended in; each test checks
    /// the status itself.
    /// </summary>
    Transfer Finish(Transfer transfer) {
        Assert.True(transfer.Start(downloads), transfer.status);
        Until(() => !transfer.Active);
        return transfer;
    }

    Transfer Finish(Request input) { return Finish(new Transfer { input = input }); }

    [Fact]
    public void PlainDownloadLandsCompleteWithTheRightBytes() {
        byte[] data = Serve("report.pdf", RandomNumberGenerator.GetBytes(300000));
        Transfer transfer = Finish(new Request { url = Url("report.pdf") });
        Assert.Equal("Completed", transfer.status);
        // The file keeps the server's name in the downloads folder.
        Assert.Equal(Path.Combine(downloads, "report.pdf"), transfer.path);
        Assert.Equal(data, File.ReadAllBytes(transfer.path));
    }

    [Fact]
    public void ExpectedHashIsCheckedAndAMismatchIsRejected() {
        byte[] data = Serve("a.bin", RandomNumberGenerator.GetBytes(100000));
        string hash = Convert.ToHexString(SHA256.HashData(data));
        Transfer good = Finish(new Request { url = Url("a.bin"), expected = hash });
        Assert.Equal("Completed", good.status);
        // Convert.ToHexString gives uppercase hex, yet the job completes and reports its digest in
        // lowercase, so the comparison ignores case.
        Assert.Equal(hash.ToLowerInvariant(), good.digest);
        Transfer bad = Finish(new Request { url = Url("a.bin"), expected = new string('0', 64) });
        Assert.Equal("Failed: SHA-256 mismatch. Download rejected.", bad.status);
        // A rejected download leaves no part file behind.
        Assert.False(File.Exists(bad.part));
    }

    [Fact]
    public void LargeFileIsFetchedInParallelRanges() {
        byte[] data = Serve("big.bin", RandomNumberGenerator.GetBytes(8 * 1024 * 1024));
        Transfer transfer = Finish(new Request { url = Url("big.bin") });
        Assert.Equal("Completed", transfer.status);
        Assert.Equal(data, File.ReadAllBytes(transfer.path));
        // 4194304-8388607 is the upper half of the 8 MiB file, from 4 MiB to its last byte, so a
        // second range request must have been made.
        Assert.Contains("GET /big.bin HTTP/1.1 bytes=4194304-8388607", requests);
    }

    [Fact]
    public void PlaylistSegmentsAreJoinedInOrder() {
        var video = new MemoryStream();
        string list = "#EXTM3U\n#EXT-X-TARGETDURATION:2\n";
        for (int i = 0; i < 3; i++) {
            // Each segment is 40 packets of 188 bytes with the sync byte 0x47 at every packet
            // start, the shape of MPEG-TS; the expected output is the three segments joined in
            // playlist order.
            byte[] segment = RandomNumberGenerator.GetBytes(188 * 40);
            for (int p = 0; p < segment.Length; p += 188) segment[p] = 0x47;
            video.Write(Serve("s" + i + ".ts", segment));
            list += "#EXTINF:2,\ns" + i + ".ts\n";
        }
        Serve("video.m3u8", Encoding.UTF8.GetBytes(list + "#EXT-X-ENDLIST\n"));
        Transfer transfer = Finish(new Request { url = Url("video.m3u8"), hls = true });
        Assert.Equal("Completed", transfer.status);
        Assert.Equal(3, transfer.segmentsDone);
        Assert.Equal(video.ToArray(), File.ReadAllBytes(transfer.path));
    }

    [Fact]
    public void PauseHoldsTheDownloadUntilResumed() {
        byte[] data = Serve("p.bin", RandomNumberGenerator.GetBytes(1048576));
        // At 512 KB/s the megabyte takes about two seconds, long enough to pause it midway.
        Transfer transfer = Begin(Url("p.bin"), 512);
        Until(() => transfer.count > 100000);
        transfer.Pause();
        Assert.Equal("Paused", transfer.status);
        // The 300 ms pause lets a read already under way land before count is sampled; after that,
        // a full second must add no bytes.
        Thread.Sleep(300);
        long held = transfer.count;
        Thread.Sleep(1000);
        Assert.Equal(held, transfer.count);
        // A second Pause resumes the job.
        transfer.Pause();
        Until(() => !transfer.Active);
        Assert.Equal("Completed", transfer.status);
        Assert.Equal(data, File.ReadAllBytes(transfer.path));
    }

    [Fact]
    public void StopCancelsAndDeletesThePartFile() {
        Serve("s.bin", RandomNumberGenerator.GetBytes(1048576));
        Transfer transfer = Begin(Url("s.bin"), 256);
        Until(() => transfer.count > 50000);
        // Stop sets Canceled at once, but the part file goes away later, hence the Until.
        transfer.Stop();
        Assert.Equal("Canceled", transfer.status);
        Until(() => !File.Exists(transfer.part));
    }

    [Fact]
    public void InterruptedJobIsSavedLoadedAndResumedFromItsPartFile() {
        byte[] data = Serve("r.bin", RandomNumberGenerator.GetBytes(3 * 1048576));
        Transfer transfer = Begin(Url("r.bin"), 1024);
        // prefix is the byte Program reports resuming from; waiting for 1 MiB of the 3 MiB file at
        // 1024 KB/s gives the resume something to keep.
        Until(() => Interlocked.Read(ref transfer.prefix) >= 1048576);
        transfer.Interrupt();
        Assert.Equal("Interrupted", transfer.status);
        // The worker closes the part file once its aborted read ends.
        Until(() => { try { File.Open(transfer.part, FileMode.Open, FileAccess.Read, FileShare.None).Dispose(); return true; } catch (IOException) { return false; } });
        var options = new JsonSerializerOptions { IncludeFields = true };
        // A JSON round trip with the same options Program uses, so only what SavedJob's fields
        // carry reaches the loaded job.
        SavedJob saved = JsonSerializer.Deserialize<SavedJob>(JsonSerializer.Serialize(transfer.Snapshot(), options), options);
        Transfer resumed = Transfer.LoadJob(saved);
        // SavedJob carries fileLimit, so the loaded job would keep its 1024; it is set to 0, like
        // Begin's default.
        resumed.SetFileLimit(0);
        Finish(resumed);
        Assert.Equal("Completed", resumed.status);
        Assert.Equal(data, File.ReadAllBytes(resumed.path));
        // The resumed request must start its range at the saved prefix, not at byte 0.
        Assert.Contains("GET /r.bin HTTP/1.1 bytes=" + saved.prefix + "-", requests);
    }

    [Fact]
    public void FileLimitKeepsTheRateNearIt() {
        // 512 KB at 256 KB/s is two seconds; a run under 1.8 s means the limit was not applied,
        // and one over 4 s means it was applied far too hard.
        Serve("l.bin", RandomNumberGenerator.GetBytes(512 * 1024));
        Stopwatch clock = Stopwatch.StartNew();
        Transfer transfer = Begin(Url("l.bin"), 256);
        Until(() => !transfer.Active);
        Assert.Equal("Completed", transfer.status);
        Assert.InRange(clock.Elapsed.TotalSeconds, 1.8, 4);
    }

    [Fact]
    public void Mp3OutputIsEncodedByFfmpeg() {
        // One second of an 8 kHz, 16-bit mono 440 Hz tone as WAV: 8000 samples × 2 bytes give
        // 16000 data bytes, the RIFF size is 36 + 16000, and the byte rate is 16000.
        var wave = new BinaryWriter(new MemoryStream());
        wave.Write(Encoding.ASCII.GetBytes("RIFF")); wave.Write(36 + 16000); wave.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        wave.Write(16); wave.Write((short)1); wave.Write((short)1); wave.Write(8000); wave.Write(16000); wave.Write((short)2); wave.Write((short)16);
        wave.Write(Encoding.ASCII.GetBytes("data")); wave.Write(16000);
        for (int i = 0; i < 8000; i++) wave.Write((short)(8000 * Math.Sin(i * 2 * Math.PI * 440 / 8000)));
        Serve("tone.wav", ((MemoryStream)wave.BaseStream).ToArray());
        Transfer transfer = Finish(new Request { url = Url("tone.wav"), mp3 = true });
        Assert.Equal("Completed", transfer.status);
        Assert.Equal("tone.mp3", transfer.name);
        // An ID3 tag at the file's start is taken as proof that MP3 was written, and the name's
        // extension changed to match.
        Assert.Equal("ID3", Encoding.ASCII.GetString(File.ReadAllBytes(transfer.path), 0, 3));
    }

    [Fact]
    public void YoutubeIdIsFetchedThroughTheVideoHelper() {
        string source = Folder("videos");
        // The variable is process-wide; with parallelization turned off for the assembly, no other
        // test runs while it is set.
        Environment.SetEnvironmentVariable("TRIKE_VIDEO_SOURCE", source);
        byte[] clip = RandomNumberGenerator.GetBytes(300000);
        File.WriteAllBytes(Path.Combine(source, "abcdefghijk.webm"), clip);
        Transfer transfer = Finish(new Request { url = "https://www.youtube.com/watch?v=abcdefghijk" });
        Assert.Equal("Completed", transfer.status);
        Assert.Equal("abcdefghijk.webm", transfer.name);
        // The name abcdefghijk.webm and the identical bytes show that the helper's copy of the
        // source came through unconverted.
        Assert.Equal(clip, File.ReadAllBytes(transfer.path));
    }

    [Fact]
    public void VideoThatNeedsSignInCallsVerificationRequired() {
        string source = Folder("videos");
        Environment.SetEnvironmentVariable("TRIKE_VIDEO_SOURCE", source);
        File.WriteAllText(Path.Combine(source, "signinneed1.signin"), "");
        bool asked = false;
        Transfer transfer = Finish(new Transfer { input = new Request { url = "https://youtu.be/signinneed1" }, verificationRequired = () => asked = true });
        Assert.True(asked);
        Assert.Equal("Failed: " + Transfer.SignInMessage, transfer.status);
        Assert.False(transfer.Resumable);
    }

    [Fact]
    public void StartRefusesMissingPagesHtmlAndWrongSizes() {
        Serve("page.html", new byte[100]);
        Serve("f.bin", new byte[100]);
        // A 404, an HTML page, and a size of 99 against the server's 100 bytes each make Start
        // return false with the same browser-access message.
        foreach (Request input in new[] { new Request { url = Url("missing.bin") }, new Request { url = Url("page.html") },
            new Request { url = Url("f.bin"), size = 99 } }) {
            var transfer = new Transfer { input = input };
            Assert.False(transfer.Start(downloads));
            Assert.Equal("Failed: Link requires browser access or returned unexpected content", transfer.status);
        }
    }
}
