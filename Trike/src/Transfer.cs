/*
 * Runs one download from first request to final file and exposes its progress as strings and
 * numbers for display. Start picks a route: YouTube and Vimeo links go to a background Python
 * helper process, a saved partial file with a stored ETag is continued through ResumeRequest, and
 * other links open a response that Copy finishes on a worker task. Copy sends the body to a single
 * stream, to parallel byte ranges, or to playlist segments, then may convert the media, checks the
 * hash, adds the zone marker and moves the temporary file to a free name. The status string, the
 * pause gate and the cancel flag are shared between the caller's thread and the workers; Pause,
 * Stop and Interrupt change them, and the copy loops check them before each read.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;
using Trike;

class Transfer {
    public Request input;
    public string path, name;
    public long count, total;
    /// <summary>
    /// Set when the helper reports only an estimated size; Percent then prefixes the value with
    /// "≈".
    /// </summary>
    public volatile bool estimated;
    /// <summary>
    /// Playlist progress: total stays -1 for playlists, so Fraction falls back to segmentsDone /
    /// segmentCount.
    /// </summary>
    public volatile int segmentCount, segmentsDone;
    /// <summary>
    /// The properties below compare these literal state strings, so a new state name must be added
    /// to each check that should include it; failures are stored as "Failed: " plus the message.
    /// </summary>
    public volatile string status = "Connecting";
    public volatile bool cancel;
    /// <summary>
    /// Volatile so that AbortWorkers, called from another thread, sees the session that Start
    /// created.
    /// </summary>
    volatile DownloadSession session;
    /// <summary>
    /// Set means running and reset means paused; readers block in WaitOne while it is reset.
    /// </summary>
    public ManualResetEvent gate = new ManualResetEvent(true);
    public long rate;
    public bool recorded;
    readonly object controlLock = new object();
    /// <summary>
    /// Pairs of (bytes, seconds) that SampleRate keeps for a window of about five seconds.
    /// </summary>
    readonly Queue<Tuple<long, double>> recentRates = new Queue<Tuple<long, double>>();
    public long last;
    /// <summary>
    /// Number of parallel connections in use; Direct and PlaylistDownload set it to 1 again when
    /// they finish.
    /// </summary>
    public volatile int connections = 1;
    public volatile string stage = "Connecting";
    public bool maximize = true;
    /// <summary>
    /// Per-transfer pacing, applied on top of sharedClock, which every transfer shares.
    /// </summary>
    readonly RateClock fileClock = new RateClock();
    /// <summary>
    /// Upper bound on parallel lanes for byte ranges, playlist segments and the helper process.
    /// </summary>
    public int lanes = 16;
    public long[] history = new long[60];

    /// <summary>
    /// Pool of extra connections shared by all transfers; a transfer's first connection takes no
    /// slot, extras are taken with a non-blocking Wait(0), and each one is released when its loop
    /// ends.
    /// </summary>
    static readonly SemaphoreSlim extra = new SemaphoreSlim(24);
    /// <summary>
    /// Per host, the time before which Direct will not split again; it is set two minutes ahead
    /// after a range worker fails.
    /// </summary>
    static readonly ConcurrentDictionary<string, DateTime> backoff = new ConcurrentDictionary<string, DateTime>();
    static readonly RateClock sharedClock = new RateClock();
    public int limit { get { return fileClock.Limit; } set { fileClock.Set(value); } }
    public static void SetBandwidth(int kb) { sharedClock.Set(kb); }
    public bool Metered { get { return sharedClock.Limit > 0 || limit > 0; } }
    /// <summary>
    /// Keeps the value for Snapshot, applies it to fileClock, and tells a running helper whether
    /// pacing is now on.
    /// </summary>
    public void SetFileLimit(int kb) { fileLimit = kb; limit = kb; SyncMeter(); }

    /// <summary>
    /// Caps one read so that pacing stays smooth: it uses the smaller of the nonzero limits and
    /// reads at most eight times that value, but never less than 1024. Example: a shared limit of
    /// 200 and a file limit of 500 give a = 200, so a 65536 buffer reads Math.Min(65536, 1600) =
    /// 1600; with no limit the full buffer is read.
    /// </summary>
    int ReadSize(int size) {
        int a = sharedClock.Limit;
        int m = limit;
        if (m > 0 && (a == 0 || m < a)) a = m;
        return a == 0 ? size : Math.Min(size, Math.Max(1024, a * 8));
    }

    /// <summary>
    /// Waits on both clocks for each chunk; if the gate is reset meanwhile, Ready blocks until
    /// resume and throws when the transfer was canceled.
    /// </summary>
    void Pace(long bytes) {
        fileClock.Wait(this, bytes);
        sharedClock.Wait(this, bytes);
        if (!gate.WaitOne(0)) Ready();
    }

    public bool UsesSlot {
        get { return status == "Connecting" || status == "Downloading"; }
    }

    public bool Waiting {
        get { return status == "Queued" || status == "Retrying"; }
    }

    /// <summary>
    /// Direct downloads can pause, and so can a helper that still accepts control bytes; during
    /// merging or encoding controlledVideo is null, so pausing is refused.
    /// </summary>
    public bool CanPause {
        get { lock (controlLock) return helper == null || controlledVideo != null; }
    }

    public bool Active {
        get { return Waiting || status == "Downloading" || status == "Paused" || status == "Connecting"; }
    }

    public bool HasSize {
        get { return total > 0 || segmentCount > 0; }
    }

    public bool Moving {
        get { return !HasSize && (status == "Downloading" || status == "Connecting"); }
    }

    /// <summary>
    /// Sign-in failures on video sites are excluded because retrying them without sign-in gives the
    /// same result.
    /// </summary>
    public bool Resumable {
        get { return status == "Interrupted" || (status.StartsWith("Failed") && !NeedsSignIn); }
    }

    public bool VideoSite {
        get { return YoutubeId(input.url) != null; }
    }

    /// <summary>
    /// Held at 0.99 or below until Completed, so the bar never shows full before the file is moved;
    /// a count that overshoots the total, such as 5 of 4, still gives 0.99.
    /// </summary>
    public double Fraction {
        get {
            if (status == "Completed") return 1;
            long size = Interlocked.Read(ref total);
            double raw = size > 0 ? (double)Interlocked.Read(ref count) / size
                : segmentCount > 0 ? (double)segmentsDone / segmentCount : 0;
            return Math.Max(0, Math.Min(0.99, raw));
        }
    }

    /// <summary>
    /// Floors the fraction, so 0.456 shows as "45%", or "≈45%" when the size is estimated.
    /// </summary>
    public string Percent {
        get {
            if (status == "Completed") return "100%";
            if (!HasSize) return Moving ? "Working…" : "—";
            return (estimated ? "≈" : "") + Math.Floor(Fraction * 100) + "%";
        }
    }

    /// <summary>
    /// Lower-case hex with no dashes; Verify compares it to the expected value ignoring case.
    /// </summary>
    public static string Hash(string file) {
        using (SHA256 hash = SHA256.Create()) using (FileStream data = File.OpenRead(file))
            return BitConverter.ToString(hash.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// prefix is read with Interlocked because Checkpoint advances it from worker threads.
    /// </summary>
    public SavedJob Snapshot() {
        return new SavedJob { finishedUtc = finishedUtc, input = input, name = name, path = path, status = status,
            directory = directory, part = part, etag = etag, digest = digest,
            count = count, total = total, prefix = Interlocked.Read(ref prefix), due = due,
            priority = priority, fileLimit = fileLimit };
    }

    public static Transfer LoadJob(SavedJob j) {
        var transfer = new Transfer { finishedUtc = j.finishedUtc, input = j.input, name = j.name, path = j.path,
            status = j.status, directory = j.directory, part = j.part, etag = j.etag, digest = j.digest,
            count = j.count, total = j.total, prefix = j.prefix, due = j.due, priority = j.priority,
            fileLimit = j.fileLimit };
        // A missing saved limit becomes 0, which ReadSize treats as no limit.
        transfer.limit = j.fileLimit.GetValueOrDefault();
        transfer.recorded = j.status == "Completed";
        // A job saved while Downloading, Paused or Connecting cannot continue after a load, so it
        // becomes Interrupted and count rewinds to prefix, the last flushed contiguous offset,
        // which is all that a resume keeps; Queued and Retrying jobs are left as they were.
        if (transfer.Active && !transfer.Waiting) { transfer.status = "Interrupted"; transfer.count = transfer.prefix; }
        transfer.last = transfer.count;
        return transfer;
    }

    /// <summary>
    /// suspended decides between keeping the .part file (Interrupted) and deleting it (Canceled).
    /// Setting the gate frees paused workers so they see cancel and throw, and the session and
    /// helper are stopped so blocked reads end.
    /// </summary>
    public void Stop() {
        cancel = true;
        resumePending = false;
        status = suspended ? "Interrupted" : "Canceled";
        if (!suspended) Discard();
        gate.Set();
        AbortWorkers();
        // Kill throws InvalidOperationException when the process has already exited, which is
        // ignored.
        try { Process running = helper; if (running != null) running.Kill(); } catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Runs under controlLock so the helper cannot be detached halfway through. For a helper, the P
    /// or R byte must be delivered first, or the state stays as it was; direct workers stop at
    /// their next gate wait.
    /// </summary>
    public void Pause() {
        lock (controlLock) {
            if (cancel) return;
            if (status == "Downloading") { if (helper != null && !VideoCommand(true)) return; gate.Reset(); status = "Paused"; }
            else if (status == "Paused") { if (helper != null && !VideoCommand(false)) return; status = "Downloading"; gate.Set(); }
        }
    }

    /// <summary>
    /// Deletes only a GUID-named .part file directly inside the chosen directory, the pattern Start
    /// creates, so a part path loaded from a saved job that points anywhere else is left alone.
    /// </summary>
    public void Discard() {
        Guid id;
        if (part != null && Path.GetExtension(part) == ".part"
            && Path.GetDirectoryName(part) == directory
            && Guid.TryParse(Path.GetFileNameWithoutExtension(part), out id))
            try { File.Delete(part); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    public void Interrupt() {
        if (Waiting) return;
        // suspended must be set before Stop so that Stop keeps the partial file and reports
        // Interrupted instead of Canceled.
        suspended = true;
        Stop();
        status = "Interrupted";
    }

    public void Fail(Exception e) {
        // transient is true only for network, timeout and short-body errors, and never after a
        // cancel.
        transient = !cancel && (e is HttpRequestException || e is HttpIOException || e is OperationCanceledException
            || e is EndOfStreamException || e.InnerException is SocketException);
        // Precedence: interrupt, then cancel, then the error text; NeedsSignIn and Resumable read
        // this text later.
        status = suspended ? "Interrupted" : cancel ? "Canceled" : "Failed: " + e.Message;
    }

    public int? fileLimit;
    public string directory, part, etag, digest;
    /// <summary>
    /// prefix is the number of bytes from offset 0 known to be flushed to disk, and it is the point
    /// a resume restarts from.
    /// </summary>
    public long prefix, due;
    public int priority, retries;
    public bool suspended, transient;
    public TaskCompletionSource<string> decision;
    public bool resumePending;
    /// <summary>
    /// End of the unbroken written run from offset 0; it can be ahead of prefix until Checkpoint
    /// flushes.
    /// </summary>
    long contiguous;
    public long finishedUtc;

    /// <summary>
    /// Replaces invalid file-name characters and format, control and line-separator characters with
    /// '_', and trims trailing dots and spaces; an empty result becomes "download".
    /// </summary>
    public static string Clean(string s) {
        foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        s = Regex.Replace(s, @"[\p{Cf}\p{Zl}\p{Zp}\p{Cc}]", "_");
        s = s.Trim().TrimEnd('.', ' ');
        if (s.Length == 0) s = "download";
        // Reserved device names, including superscript-digit COM and LPT forms, get a leading '_',
        // so "con.txt" becomes "_con.txt".
        if (Regex.IsMatch(s, @"^(CON|PRN|AUX|NUL|CONIN\$|CONOUT\$|COM[0-9\u00B9\u00B2\u00B3]|LPT[0-9\u00B9\u00B2\u00B3])\s*(\.|$)", RegexOptions.IgnoreCase)) s = "_" + s;
        // Long names keep their first 95 and last 50 characters, so the extension survives; a
        // 200-character name becomes 145 characters.
        if (s.Length > 145) s = s.Substring(0, 95) + s.Substring(s.Length - 50);
        return s;
    }

    /// <summary>
    /// Returns false only when setup fails right away; otherwise the work continues on a background
    /// task and reports through status.
    /// </summary>
    public bool Start(string folder) {
        if (!DestinationAllowed(folder)) { Fail(new IOException("Choose a safe download folder.")); return false; }
        directory = folder;
        string youtube = YoutubeId(input.url), vimeo = VimeoId(input.url);
        // Hosted videos skip HTTP entirely; the name is a placeholder until the helper prints a
        // TITLE line.
        if (youtube != null || vimeo != null) {
            stage = "Starting video tools"; name = vimeo == null ? "YouTube " + youtube : "Vimeo " + vimeo;
            Task.Run(() => HostedVideo(youtube ?? "vimeo:" + vimeo, folder));
            return true;
        }
        string tmp = null;
        HttpResponseMessage resp = null;
        try {
            session = new DownloadSession();
            // The cancel check comes after the session exists so that the catch below disposes it.
            if (cancel) throw new OperationCanceledException();
            // When the resume request is refused, ResumeRequest returns false and a full fresh
            // download follows.
            if (prefix > 0 && ResumeRequest()) return true;
            resp = session.Get(new Uri(input.url), false, null, null, null);
            // Rejects non-200 responses, HTML pages, and bodies whose length differs from the size
            // the request expected.
            if (resp.StatusCode != HttpStatusCode.OK
                || string.Equals(resp.Content.Headers.ContentType?.MediaType, "text/html", StringComparison.OrdinalIgnoreCase)
                || (input.size > 0 && resp.Content.Headers.ContentLength != input.size))
                throw new IOException("Link requires browser access or returned unexpected content");
            if (input.video && !input.hls) {
                string kind = resp.Content.Headers.ContentType?.MediaType?.ToLowerInvariant();
                if (kind != "video/mp4" && kind != "video/webm" && kind != "application/octet-stream")
                    throw new IOException("Expected MP4 or WebM content");
            }
            if (input.hls) stage = "Reading playlist";
            List<Uri> parts = input.hls ? Playlist(resp) : null;
            // A fresh download drops any older part file and resets every offset so that
            // Checkpoint starts again from 0.
            Discard(); prefix = contiguous = count = last = 0;
            etag = null;
            string offeredTag = resp.Headers.ETag?.ToString();
            // Only a strong, quoted ETag on an unencoded body is kept; weak tags begin with W/ and
            // fail the quote test. Without an etag, Checkpoint records nothing and no resume is
            // offered.
            if (!input.hls && offeredTag != null && offeredTag.StartsWith("\"") && offeredTag.EndsWith("\"")
                && resp.Content.Headers.ContentEncoding.Count == 0) etag = offeredTag;
            segmentCount = parts == null ? 0 : parts.Count;
            segmentsDone = 0;
            // -1 marks an unknown length; playlists always use -1 and count segments instead.
            total = parts == null ? (resp.Content.Headers.ContentLength ?? -1) : -1;
            string source = input.name;
            if (string.IsNullOrEmpty(source)) {
                // The name comes from the last path segment of the URI the response came from,
                // unless Content-Disposition supplies filename* or filename.
                source = Uri.UnescapeDataString(Path.GetFileName(resp.RequestMessage.RequestUri.AbsolutePath));
                ContentDispositionHeaderValue d = resp.Content.Headers.ContentDisposition;
                string header = d?.FileNameStar ?? d?.FileName;
                if (!string.IsNullOrWhiteSpace(header)) source = header.Trim('"');
            }
            name = Clean(source);
            Directory.CreateDirectory(folder);
            // A random GUID name opened with CreateNew never reuses an existing file, and it
            // matches the pattern Discard accepts.
            tmp = part = Path.Combine(folder, Guid.NewGuid() + ".part");
            var file = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            status = "Downloading";
            // From here Copy owns the response, the file and the session, and it disposes all
            // three.
            Task.Run(() => Copy(resp, file, tmp, folder, parts));
            return true;
        } catch (Exception e) {
            if (resp != null) resp.Dispose();
            if (session != null) session.Dispose();
            Fail(e);
            return false;
        }
    }

    /// <summary>
    /// Reads at most 1 MiB of playlist and accepts only complete on-demand lists (#EXTM3U at the
    /// start, #EXT-X-ENDLIST at the end) without keys, maps, byte ranges, discontinuities or
    /// variant streams. Each non-comment line becomes a segment URI, capped at 20000 entries.
    /// </summary>
    List<Uri> Playlist(HttpResponseMessage resp) {
        var parts = new List<Uri>();
        using (Stream source = resp.Content.ReadAsStream())
        using (MemoryStream raw = new MemoryStream()) {
            byte[] bytes = new byte[16384]; int read;
            while ((read = session.Read(source, bytes, bytes.Length, 30000)) > 0) {
                // Checked before writing, so memory never holds more than 1 MiB.
                if (raw.Length + read > 1048576) throw new IOException("Playlist too large");
                raw.Write(bytes, 0, read);
            }
            // GetBuffer can be longer than the data, so only Length bytes are decoded; a leading
            // BOM is removed.
            string text = Encoding.UTF8.GetString(raw.GetBuffer(), 0, (int)raw.Length).TrimStart('\uFEFF').Trim();
            if (!text.StartsWith("#EXTM3U") || !text.EndsWith("#EXT-X-ENDLIST") || Regex.IsMatch(text,
                @"#EXT-X-(KEY|SESSION-KEY|MAP|BYTERANGE|DISCONTINUITY|STREAM-INF|GAP|PART)"))
                throw new IOException("Only unencrypted on-demand MPEG-TS video is supported");
            foreach (string item in text.Split('\n')) {
                string clean = item.Trim();
                if (clean.Length == 0 || clean.StartsWith("#")) continue;
                Uri segment = new Uri(resp.RequestMessage.RequestUri, clean);
                if (!string.IsNullOrEmpty(segment.UserInfo)
                    || segment.GetLeftPart(UriPartial.Authority) != resp.RequestMessage.RequestUri.GetLeftPart(UriPartial.Authority))
                    throw new IOException("Segments must share the playlist origin");
                if (parts.Count >= 20000) throw new IOException("Playlist too large");
                parts.Add(segment);
            }
        }
        if (parts.Count == 0) throw new IOException("Empty video playlist");
        return parts;
    }

    /// <summary>
    /// Waits on the gate and checks cancel before every read, paces each chunk, and counts the
    /// bytes. For segments it checks the MPEG-TS sync byte 0x47 at every 188-byte packet start
    /// across buffer edges: after copied = 300, the first check is at index (188 - 112) % 188 = 76,
    /// which is stream offset 376, or 2 × 188.
    /// </summary>
    void WriteStream(HttpResponseMessage response, FileStream file, bool segment) {
        using (Stream source = response.Content.ReadAsStream()) {
            byte[] bytes = new byte[65536]; long copied = 0;
            while (true) {
                gate.WaitOne();
                if (cancel) throw new OperationCanceledException();
                int read = session.Read(source, bytes, ReadSize(bytes.Length), 30000);
                if (read == 0) break;
                if (segment) for (int i = (int)((188 - copied % 188) % 188); i < read; i += 188)
                    if (bytes[i] != 0x47) throw new IOException("Unsupported segment format. Expected MPEG-TS");
                Pace(read);
                file.Write(bytes, 0, read);
                // Segments are written to temporary files, so only single-stream writes advance
                // the resume checkpoint.
                if (!segment) Checkpoint(file, file.Position - read, file.Position);
                copied += read;
                Interlocked.Add(ref count, read);
            }
            // Rejects an empty body, a length that differs from Content-Length, or a segment that
            // ends in a partial packet.
            if (copied == 0 || (response.Content.Headers.ContentLength >= 0 && copied != response.Content.Headers.ContentLength)
                || (segment && copied % 188 != 0)) throw new IOException("Incomplete transfer");
        }
    }

    void Copy(HttpResponseMessage response, FileStream file, string tmp, string folder, List<Uri> parts, bool resumed = false) {
        try {
            // The using blocks close the file before conversion, hashing and the move, all of
            // which need it closed.
            using (session) using (response) using (file) {
                if (resumed) WriteStream(response, file, false);
                else if (parts == null) Direct(response, file);
                else PlaylistDownload(parts, file);
            }
            if (cancel) throw new OperationCanceledException();
            // prefix is cleared because the converted file no longer matches the downloaded byte
            // offsets, and with prefix at 0 a later failure deletes the temporary file.
            if (input.OutputKey() != "original") {
                prefix = 0;
                tmp = ConvertMedia(tmp);
                name = Path.GetFileNameWithoutExtension(name) + Path.GetExtension(tmp);
                count = total = new FileInfo(tmp).Length;
            }
            Verify(tmp);
            MarkInternet(tmp);
            // Locking on the type makes picking a free name and moving the file one step across
            // all transfers, so two transfers finishing at once cannot take the same name; if
            // "a.zip" exists, the file becomes "a (1).zip".
            lock (typeof(Transfer)) {
                path = Path.Combine(folder, name);
                int i = 1;
                while (File.Exists(path) || Directory.Exists(path)) path = Path.Combine(folder, Path.GetFileNameWithoutExtension(name) + " (" + i++ + ")" + Path.GetExtension(name));
                File.Move(tmp, path);
                name = Path.GetFileName(path);
            }
            status = "Completed";
        } catch (Exception e) {
            // Keeps the temporary file only when it can still be resumed: the transfer was
            // interrupted, or it failed with prefix > 0 and an output other than MP3. A cancel
            // always deletes it.
            if (!suspended && (cancel || prefix == 0 || input.mp3)) try { File.Delete(tmp); } catch { }
            Fail(e);
        }
    }

    /// <summary>
    /// Opens the Zone.Identifier alternate data stream of the file with GENERIC_WRITE (0x40000000),
    /// no sharing and CREATE_ALWAYS (2), so an existing marker is replaced; ZoneId=3 is the
    /// Internet zone.
    /// </summary>
    public static void MarkInternet(string tmp) {
        using (SafeFileHandle handle = CreateFile(tmp + ":Zone.Identifier", 0x40000000, 0, IntPtr.Zero, 2, 0, IntPtr.Zero))
        using (FileStream marker = new FileStream(handle, FileAccess.Write)) {
            byte[] text = Encoding.ASCII.GetBytes("[ZoneTransfer]\r\nZoneId=3\r\n");
            marker.Write(text, 0, text.Length);
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern SafeFileHandle CreateFile(string path, uint access, uint share,
        IntPtr security, uint creation, uint flags, IntPtr template);

    public const string SignInMessage = "YouTube requires sign-in. Trike downloads public videos without your browser session. Open the video on YouTube or retry later.";
    public volatile bool youtubeWorking;
    /// <summary>
    /// Called when a YouTube helper exits with sign-in text in its error output.
    /// </summary>
    public Action verificationRequired;

    /// <summary>
    /// Matches known sign-in phrases and also this class's own SignInMessage, so a status built
    /// from that message still counts as a sign-in failure.
    /// </summary>
    public static bool SignInRequired(string error) {
        return error != null && (error.IndexOf("Sign in to confirm", StringComparison.OrdinalIgnoreCase) >= 0
            || error.IndexOf("sign in to verify", StringComparison.OrdinalIgnoreCase) >= 0
            || (error.IndexOf("confirm you", StringComparison.OrdinalIgnoreCase) >= 0
                && error.IndexOf("bot", StringComparison.OrdinalIgnoreCase) >= 0)
            || error.IndexOf("YouTube requires sign-in", StringComparison.OrdinalIgnoreCase) >= 0);
    }

    public bool NeedsSignIn { get { return status.StartsWith("Failed") && SignInRequired(status) && VideoSite; } }

    /// <summary>
    /// Tells the helper whether any limit is active; without a controlled helper, SendVideoByte
    /// returns false and nothing happens.
    /// </summary>
    public void SyncMeter() { lock (controlLock) SendVideoByte(Metered ? 'L' : 'U'); }

    bool VideoCommand(bool pause) {
        return SendVideoByte(pause ? 'P' : 'R');
    }

    /// <summary>
    /// One-byte commands on the helper's stdin: 'P' pause, 'R' resume, 'L' and 'U' metering on and
    /// off, and 'A' to acknowledge a PACE line. False means there is no controllable process or the
    /// pipe broke, and callers treat that as a failed command.
    /// </summary>
    bool SendVideoByte(char command) {
        Process process = controlledVideo;
        if (process == null) return false;
        try {
            process.StandardInput.BaseStream.WriteByte((byte)command);
            process.StandardInput.BaseStream.Flush();
            return true;
        } catch (IOException) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    public static string YoutubeId(string url) {
        Uri parsed;
        if (!Uri.TryCreate(url, UriKind.Absolute, out parsed)) return null;
        // The empty default fails the final pattern, so unmatched hosts and paths return null.
        string id = "";
        if (parsed.Host == "youtu.be") id = parsed.AbsolutePath.Trim('/');
        else if (Regex.IsMatch(parsed.Host, @"^(www\.|m\.|music\.)?youtube\.com$")) {
            if (parsed.AbsolutePath == "/watch") id = Regex.Match(parsed.Query, @"[?&]v=([^&]+)").Groups[1].Value;
            else id = Regex.Match(parsed.AbsolutePath, @"^/(?:shorts|embed|live)/([^/]+)").Groups[1].Value;
        }
        // ECMAScript mode makes \w ASCII-only, so the ID is exactly 11 ASCII letters, digits,
        // underscores or dashes.
        return Regex.IsMatch(id, @"^[\w-]{11}$", RegexOptions.ECMAScript) ? id : null;
    }

    public static string VimeoId(string url) {
        Uri parsed;
        if (!Uri.TryCreate(url, UriKind.Absolute, out parsed) || !parsed.IsDefaultPort || parsed.UserInfo != ""
            || (parsed.Scheme != "https" && parsed.Scheme != "http")) return null;
        bool player = parsed.Host == "player.vimeo.com";
        if (!player && parsed.Host != "vimeo.com" && parsed.Host != "www.vimeo.com") return null;
        var match = Regex.Match(parsed.AbsolutePath, player ? @"^/video/([1-9][0-9]{0,11})/?$"
            : @"^/(?:channels/[^/]+/|groups/[^/]+/videos/|(?:album|showcase)/[0-9]+/video/)?([1-9][0-9]{0,11})/?$");
        return match.Success ? match.Groups[1].Value : null;
    }

    void HostedVideo(string id, string folder) {
        try { RunHostedVideo(id, folder); }
        catch (Exception e) { Fail(e); }
        finally { youtubeWorking = false; }
    }

    /// <summary>
    /// Runs the helper script in a random staging folder inside the target folder and follows its
    /// stdout line by line for progress and pacing. It then picks the produced media file, converts
    /// it if needed, verifies it, marks it and moves it out; the finally removes the staging files.
    /// </summary>
    void RunHostedVideo(string id, string folder) {
        string staging = Path.Combine(folder, ".trike-" + Guid.NewGuid().ToString("N"));
        try {
            Directory.CreateDirectory(staging);
            bool vimeo = id.StartsWith("vimeo:", StringComparison.Ordinal);
            int wanted = input.height;
            // Out-of-range heights are sent as 0.
            if (wanted < 0 || wanted > 16384) wanted = 0;
            string script = Path.Combine(Application.StartupPath, "youtube.py");
            if (!File.Exists(script)) script = Path.Combine(Application.StartupPath, "Desktop", "youtube.py");
            string runtime = Path.Combine(Application.StartupPath, "runtime", "python.exe");
            string python = File.Exists(runtime) && File.Exists(script) ? runtime : null;
            if (python == null) throw new IOException("Reinstall Trike to restore the video tools.");
            string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Trike", "pycache");
            // Parallel lanes are used only for YouTube with maximize on and no per-file limit,
            // clamped to 1 through 16.
            int lanes = !vimeo && maximize && limit == 0 ? Math.Max(1, Math.Min(16, this.lanes)) : 1;
            // For mp4, webm and mkv the helper builds the container itself; other outputs request
            // "video" or "mp3", and ConvertMedia runs afterwards.
            string key = input.OutputKey(); bool wrapper = key == "mp4" || key == "webm" || key == "mkv";
            // Python -I isolates the interpreter from user settings, -u stops buffering so
            // progress lines arrive as printed, and pycache_prefix moves bytecode into the local
            // app-data cache.
            var psi = new ProcessStartInfo(python, "-I -u -X utf8 -X \"pycache_prefix=" + cache + "\" \"" + script + "\" " + id + " " + wanted + " " + lanes + " " + (input.mp3 ? "mp3" : wrapper ? key : "video") + " 0 controls") { WorkingDirectory = staging, UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
            if (File.Exists(runtime)) psi.EnvironmentVariables["PATH"] = Path.GetDirectoryName(runtime) + ";" + Environment.GetEnvironmentVariable("PATH");
            string err = "No public video available";
            using (Process process = helper = new Process { StartInfo = psi }) {
                process.ErrorDataReceived += delegate (object s, DataReceivedEventArgs e) {
                    // After a sign-in error is recorded, later stderr lines no longer replace it;
                    // otherwise the last non-empty line wins, and YouTube sign-in text becomes
                    // SignInMessage.
                    if (string.IsNullOrEmpty(e.Data) || SignInRequired(err)) return;
                    err = !vimeo && SignInRequired(e.Data) ? SignInMessage : e.Data;
                };
                if (cancel) throw new OperationCanceledException();
                process.Start();
                process.BeginErrorReadLine();
                // Registers the process under the lock so that Pause and SyncMeter can reach it,
                // and turns pacing on at once if any limit is active.
                lock (controlLock) { controlledVideo = process; if (Metered) SendVideoByte('L'); }
                // mode ranks how much a reported total can be trusted; a SIZE line with "NA"
                // lowers it to 1, and BYTES totals are accepted only at or above it.
                int mode = 2; total = count = last = 0; estimated = false;
                for (string line; (line = process.StandardOutput.ReadLine()) != null; ) {
                    // On cancel the helper is killed, unless it has already exited, and reading
                    // stops.
                    if (cancel) { if (process.HasExited) break; process.Kill(); break; }
                    if (line == "TRIKE_LOOKUP") stage = "Finding formats";
                    if (line.StartsWith("TITLE ")) { name = Clean(line.Substring(6)); stage = "Opening streams"; }
                    // At merge time control is dropped, so pausing is refused, and Connecting
                    // shows that byte progress has ended.
                    if (line == "TRIKE_MERGE") lock (controlLock) {
                        controlledVideo = null; stage = "Merging tracks";
                        if (!cancel) status = "Connecting";
                    }
                    string[] fields = line.Split(' ');
                    long value, size;
                    // The helper asks to send value bytes; Pace blocks for the limits and for
                    // pause, and then 'A' lets the helper continue. A lost acknowledgement fails
                    // the transfer unless it was canceled.
                    if (fields.Length == 2 && fields[0] == "PACE" && long.TryParse(fields[1], out value)) {
                        Pace(value);
                        lock (controlLock) if (!SendVideoByte('A') && !cancel) throw new IOException("Video speed control disconnected");
                        continue;
                    }
                    // An exact size in the second field is preferred over the estimate in the
                    // third.
                    if (fields.Length == 4 && fields[0] == "SIZE") {
                        mode = fields[3] == "NA" ? 1 : 2;
                        if (long.TryParse(fields[1], out value) && value > 0) { total = value; estimated = false; }
                        else if (long.TryParse(fields[2], out value) && value > 0) { total = value; estimated = true; }
                    }
                    if (fields.Length == 4 && fields[0] == "BYTES" && long.TryParse(fields[1], out value)) {
                        int serverMode;
                        if (int.TryParse(fields[3], out serverMode) && serverMode >= mode && long.TryParse(fields[2], out size) && size > 0) {
                            Interlocked.Exchange(ref total, size); estimated = false;
                        }
                        Interlocked.Exchange(ref count, value);
                        // Moves to Downloading only while still under control and not paused, so
                        // the merge and pause states are not overwritten.
                        lock (controlLock) if (!cancel && status != "Paused" && controlledVideo != null) status = "Downloading";
                    }
                }
                lock (controlLock) { controlledVideo = null; if (!cancel) { stage = "Finishing"; status = "Connecting"; } }
                process.WaitForExit();
                if (cancel) throw new OperationCanceledException();
                if (process.ExitCode != 0) {
                    // Only YouTube sign-in failures trigger the verification callback; Vimeo
                    // failures are mapped to their own messages below.
                    if (!vimeo && SignInRequired(err) && verificationRequired != null) verificationRequired();
                    if (vimeo && (err.Contains("DRM") || err.Contains("Requested format is not available")))
                        throw new IOException("Vimeo did not offer a playable public stream in this format. Protected videos are unsupported.");
                    if (vimeo && (SignInRequired(err) || err.Contains("password") || err.Contains("private")
                        || err.Contains("403") || err.Contains("404")))
                        throw new IOException("Vimeo could not provide this video publicly. Check the link and the owner's access settings.");
                    throw new IOException(err);
                }
            }
            string media = null;
            // Takes the first existing file in this order, so audio extensions win over video
            // containers.
            foreach (string extension in new[] { ".mp3", ".m4a", ".opus", ".ogg", ".mp4", ".webm", ".mkv", ".m4v" }) {
                string candidate = Path.Combine(staging, "media" + extension);
                if (File.Exists(candidate)) { media = candidate; break; }
            }
            if (media == null) throw new IOException("No combined audio and video file returned");
            // Wrapper output must already have the requested extension; any other extension means
            // the helper could not give that format.
            if (wrapper) {
                if (Path.GetExtension(media) != "." + key) throw new IOException("Selected format unavailable. Check formats again.");
            } else media = ConvertMedia(media);
            Verify(media); MarkInternet(media);
            lock (typeof(Transfer)) {
                string title = Clean(name);
                string extension = Path.GetExtension(media); path = Path.Combine(folder, title + extension);
                int suffix = 1;
                while (File.Exists(path) || Directory.Exists(path)) path = Path.Combine(folder, title + " (" + suffix++ + ")" + extension);
                File.Move(media, path); name = Path.GetFileName(path);
            }
            estimated = false;
            // The final size is read from the moved file, replacing the helper's estimates.
            count = total = new FileInfo(path).Length;
            status = "Completed";
        } catch (Exception e) { Fail(e); } finally {
            // Clears both handles so CanPause and Stop stop using the process. Directory.Delete
            // fails when other files remain, and that error is ignored.
            lock (controlLock) { controlledVideo = null; helper = null; }
            try { foreach (string file in Directory.GetFiles(staging, "media.*")) File.Delete(file); Directory.Delete(staging); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Counts only time spent downloading a playlist.
    /// </summary>
    public double activeSeconds;
    double sampleSeconds, idleSeconds;
    long sampleBytes;
    Process helper, controlledVideo;

    /// <summary>
    /// Keeps a sliding window a little over five seconds long. With 1-second samples, the sixth
    /// sample makes 6 seconds, 6 - 1 &gt;= 5 drops the oldest, and 5 - 1 &lt; 5 stops, so the rate
    /// is the bytes of the last five seconds divided by 5. Three idle seconds or leaving
    /// Downloading resets the rate to 0.
    /// </summary>
    public void SampleRate(long bytes, double seconds) {
        if (status == "Downloading" && segmentCount > 0) activeSeconds += seconds;
        idleSeconds = bytes > 0 ? 0 : idleSeconds + seconds;
        if (status != "Downloading" || idleSeconds >= 3) {
            recentRates.Clear();
            sampleSeconds = 0; sampleBytes = rate = 0;
            return;
        }
        sampleSeconds += seconds;
        sampleBytes += bytes;
        recentRates.Enqueue(Tuple.Create(bytes, seconds));
        while (recentRates.Count > 1 && sampleSeconds - recentRates.Peek().Item2 >= 5) {
            Tuple<long, double> old = recentRates.Dequeue();
            sampleSeconds -= old.Item2;
            sampleBytes -= old.Item1;
        }
        rate = (long)(sampleBytes / sampleSeconds);
    }

    /// <summary>
    /// Cancels the current session so that reads blocked in any worker end.
    /// </summary>
    void AbortWorkers() {
        DownloadSession activeSession = session;
        if (activeSession != null) activeSession.Cancel();
    }

    /// <summary>
    /// Called before each request and read: it blocks while paused and throws once canceled.
    /// </summary>
    void Ready() {
        gate.WaitOne();
        if (cancel) throw new OperationCanceledException();
    }

    /// <summary>
    /// Reads exactly length bytes into the file at offset; a stream that ends early throws
    /// EndOfStreamException, which Fail counts as transient.
    /// </summary>
    void WritePart(Stream stream, FileStream file, long offset, long length) {
        byte[] bytes = new byte[131072];
        while (length > 0) {
            Ready();
            int read = session.Read(stream, bytes, (int)Math.Min(length, ReadSize(bytes.Length)), 15000);
            if (read == 0) throw new EndOfStreamException("Incomplete file range");
            Pace(read);
            // Range workers share one FileStream, so setting Position, writing and checkpointing
            // must happen under one lock.
            lock (file) {
                file.Position = offset;
                file.Write(bytes, 0, read);
                Checkpoint(file, offset, offset + read);
            }
            offset += read; length -= read;
            Interlocked.Add(ref count, read);
        }
    }

    /// <summary>
    /// from and to are inclusive. The reply must be 206 with exactly "bytes from-to/total", the
    /// matching length, the same ETag and no encoding; for from 0, to 8388607 and total 20000000,
    /// the length must be 8388608.
    /// </summary>
    void FetchRange(Uri uri, string tag, FileStream file, long from, long to) {
        Ready();
        using (HttpResponseMessage response = session.Get(uri, true, from, to, tag)) {
            string rangeHeader = "bytes " + from + "-" + to + "/" + total;
            if (response.StatusCode != HttpStatusCode.PartialContent
                || response.Content.Headers.ContentRange?.ToString() != rangeHeader
                || response.Content.Headers.ContentLength != to - from + 1
                || response.Headers.ETag?.ToString() != tag
                || response.Content.Headers.ContentEncoding.Count != 0)
                throw new IOException("Range response changed");
            using (Stream source = response.Content.ReadAsStream()) WritePart(source, file, from, to - from + 1);
        }
    }

    /// <summary>
    /// Splits a large file between the already-open response, which reads blocks from the front,
    /// and range workers, which take blocks from the back until the two meet.
    /// </summary>
    void Direct(HttpResponseMessage response, FileStream file) {
        string tag = response.Headers.ETag?.ToString();
        // Uses one stream when maximize is off, the file is under 8 MiB, the server does not offer
        // byte ranges, there is no strong ETag, or the body is encoded.
        if (!maximize || total < 8 * 1024 * 1024 || !string.Equals(response.Headers.AcceptRanges.ToString(), "bytes", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrEmpty(tag) || !tag.StartsWith("\"") || !tag.EndsWith("\"")
            || response.Content.Headers.ContentEncoding.Count != 0) { WriteStream(response, file, false); return; }
        DateTime hold;
        if (backoff.TryGetValue(response.RequestMessage.RequestUri.Host, out hold) && hold > DateTime.UtcNow)
        { WriteStream(response, file, false); return; }
        // A per-file limit forces one connection; otherwise up to 16 lanes for 128 MiB or more and
        // 8 below, both capped by lanes.
        int desired = limit > 0 ? 1 : Math.Min(this.lanes, total >= 134217728 ? 16 : 8);
        int granted = 1;
        while (granted < Math.Min(desired, total / (4 * 1024 * 1024)) && extra.Wait(0)) ++granted;
        if (granted == 1) { WriteStream(response, file, false); return; }
        connections = granted;
        try {
            // The front starts one block in, plus the remainder. For total 20000003 and 4 lanes,
            // blockSize is 5000000 and front is 5000003, and the workers start at 15000003,
            // 10000003 and 5000003, so back meets front and nothing is fetched twice.
            long blockSize = Math.Min(8 * 1024 * 1024, total / granted), front = blockSize + total % granted, back = total;
            object allocation = new object(); bool failed = false;
            List<Task> workers = new List<Task>(); Uri uri = response.RequestMessage.RequestUri;
            using (Stream source = response.Content.ReadAsStream()) {
                for (int i = 1; i < granted; ++i) {
                    // start and end are declared inside the loop, so each worker's lambda keeps
                    // its own pair; end is exclusive, hence end - 1 below.
                    long start = total - i * blockSize, end = start + blockSize; back = start;
                    workers.Add(new Task(() => {
                        try { while (true) {
                            FetchRange(uri, tag, file, start, end - 1);
                            lock (allocation) {
                                // After each block a worker claims the next block below back under
                                // the lock, never crossing front, and stops when the two meet or
                                // another lane failed.
                                if (failed || back <= front) break;
                                end = back;
                                start = back = Math.Max(front, back - blockSize);
                            }
                        } } catch { lock (allocation) failed = true; throw; }
                    }));
                }
                // Tasks are created unstarted and started together only after all ranges are laid
                // out.
                foreach (Task task in workers) task.Start(TaskScheduler.Default);
                try {
                    // The response body is sequential from offset 0, so each pass continues it at
                    // start and then pushes front forward by one block.
                    for (long start = 0; ; ) {
                        WritePart(source, file, start, front - start);
                        lock (allocation) {
                            if (failed || front >= back) break;
                            start = front;
                            front = Math.Min(back, front + blockSize);
                        }
                    }
                } catch { lock (allocation) failed = true; AbortWorkers();
                    try { Task.WaitAll(workers.ToArray()); } catch (AggregateException) { }
                    throw; }
                // When a worker fails, the host is backed off for two minutes and the main stream
                // writes everything from front to the end itself, overwriting the range blocks;
                // count is rewound to front so those bytes are not counted twice.
                try { Task.WaitAll(workers.ToArray()); } catch (AggregateException) { Ready(); backoff[uri.Host] = DateTime.UtcNow.AddMinutes(2); connections = 1;
                    Interlocked.Exchange(ref count, front); WritePart(source, file, front, total - front); }
            }
            // Both the file length and the byte count must equal total.
            if (file.Length != total || count != total) throw new IOException("File length verification failed");
        } finally { extra.Release(granted - 1); connections = 1; }
    }

    void Segment(Uri uri, FileStream file) {
        Ready();
        using (HttpResponseMessage response = session.Get(uri, true, null, null, null)) {
            if (response.StatusCode != HttpStatusCode.OK) throw new IOException("Video segment unavailable");
            WriteStream(response, file, true);
        }
    }

    /// <summary>
    /// Downloads up to granted segments at once into DeleteOnClose temporary files, kept in a queue
    /// of at most twice that many. Each one is appended to the output only when it reaches the head
    /// of the queue, so the output keeps playlist order even when segments finish out of order.
    /// </summary>
    void PlaylistDownload(List<Uri> parts, FileStream file) {
        int granted = 1;
        while (maximize && limit == 0 && granted < Math.Min(lanes, parts.Count) && extra.Wait(0)) ++granted;
        // With one lane, segments are streamed straight into the output one after another.
        if (granted == 1) { foreach (Uri part in parts) { Segment(part, file); segmentsDone++; } return; }
        connections = granted;
        Queue<Tuple<FileStream, Task>> active = new Queue<Tuple<FileStream, Task>>();
        try {
            for (int next = 0; next < parts.Count || active.Count > 0; ) {
                // A new segment starts only while fewer than granted are running. If all lanes are
                // busy and the head is not done, the loop waits for any lane; if the head is done,
                // it is appended below.
                if (next < parts.Count && active.Count < 2 * granted) {
                    var workers = new List<Task>();
                    foreach (Tuple<FileStream, Task> item in active)
                        if (!item.Item2.IsCompleted) workers.Add(item.Item2);
                    if (workers.Count < granted) {
                        Ready();
                        Uri uri = parts[next++];
                        // next has already been incremented, so temporary names end in .1, .2 and
                        // so on beside the part file.
                        FileStream temp = new FileStream(file.Name + "." + next, FileMode.CreateNew, FileAccess.ReadWrite,
                            FileShare.None, 65536, FileOptions.DeleteOnClose | FileOptions.SequentialScan);
                        active.Enqueue(Tuple.Create(temp, Task.Run(() => Segment(uri, temp))));
                        continue;
                    }
                    if (!active.Peek().Item2.IsCompleted) {
                        Task.WaitAny(workers.ToArray());
                        continue;
                    }
                }
                var finished = active.Dequeue();
                using (FileStream temp = finished.Item1) {
                    // Rethrows the segment's own exception, if any, before its data is used.
                    finished.Item2.GetAwaiter().GetResult();
                    Ready();
                    temp.Position = 0; temp.CopyTo(file, 131072);
                    segmentsDone++;
                }
            }
        } finally {
            // Reached with entries left only after an error or cancel: the gate is set so paused
            // tasks can run to the end, the session is aborted, and every temporary file is
            // closed, which deletes it.
            if (active.Count > 0) {
                gate.Set(); AbortWorkers();
                foreach (Tuple<FileStream, Task> item in active) {
                    try { item.Item2.Wait(); } catch (AggregateException) { }
                    item.Item1.Dispose();
                }
            }
            connections = 1; extra.Release(granted - 1);
        }
    }

    /// <summary>
    /// A resume is tried only for a non-playlist file with a stored ETag whose part file exists and
    /// holds at least prefix bytes, with 0 &lt; prefix &lt; total. The server must answer 206 with
    /// the same tag and the exact remaining range: total 1000 and prefix 400 need "bytes
    /// 400-999/1000" and length 600.
    /// </summary>
    bool ResumeRequest() {
        if (input.hls || prefix <= 0 || prefix >= total || part == null || etag == null
            || !File.Exists(part) || new FileInfo(part).Length < prefix) return false;
        stage = "Checking file";
        HttpResponseMessage resp = null;
        try {
            resp = session.Get(new Uri(input.url), false, prefix, null, etag);
            if (resp.StatusCode != HttpStatusCode.PartialContent || resp.Headers.ETag?.ToString() != etag
                || resp.Content.Headers.ContentLength != total - prefix || resp.Content.Headers.ContentEncoding.Count != 0
                || resp.Content.Headers.ContentRange?.ToString() != "bytes " + prefix + "-" + (total - 1) + "/" + total) {
                resp.Dispose(); return false;
            }
            var file = new FileStream(part, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            // Bytes past the last flushed checkpoint may be incomplete, so they are cut off before
            // appending.
            file.SetLength(prefix);
            file.Position = prefix;
            // Starting contiguous at prefix lets Checkpoint keep advancing from the resume point.
            last = count = contiguous = prefix;
            status = "Downloading";
            Task.Run(() => Copy(resp, file, part, directory, null, true));
            return true;
        } catch {
            if (resp != null) resp.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Advances only when a write begins exactly at contiguous, so out-of-order range blocks do not
    /// move it. It flushes to disk and publishes prefix on the first write, on crossing 1 MiB, and
    /// then every 4 MiB, so a saved prefix never counts bytes the disk does not hold.
    /// </summary>
    void Checkpoint(FileStream file, long start, long end) {
        if (etag == null || start != contiguous) return;
        contiguous = end;
        if (end - prefix >= 4194304 || prefix == 0 || prefix < 1048576 && end >= 1048576) {
            file.Flush(true);
            Interlocked.Exchange(ref prefix, end);
        }
    }

    /// <summary>
    /// Checks only when an expected hash was given. A mismatch clears prefix so that the caller's
    /// catch deletes the file instead of keeping it for a resume.
    /// </summary>
    public void Verify(string file) {
        if (!string.IsNullOrEmpty(input.expected)) {
            stage = "Verifying";
            status = "Connecting";
            digest = Hash(file);
            if (!string.Equals(digest, input.expected, StringComparison.OrdinalIgnoreCase)) {
                prefix = 0;
                throw new InvalidDataException("SHA-256 mismatch. Download rejected.");
            }
        }
        if (cancel) throw new OperationCanceledException();
    }

    void RunEncoder(string ff, string args) {
        if (cancel) throw new OperationCanceledException();
        // -n never overwrites an existing output, and the whitelists restrict ffmpeg to local
        // files and the listed container formats.
        var psi = new ProcessStartInfo(ff, "-nostdin -hide_banner -n -protocol_whitelist file -format_whitelist mov,matroska,webm,mpegts,avi,flv,asf,mpeg,ogg,mp3,wav,flac,aac,opus,ac3 " + args) {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true
        };
        using (Process process = Process.Start(psi)) try {
            // Recorded as helper so that Stop can kill it; controlledVideo is cleared, so pausing
            // is refused while encoding.
            lock (controlLock) { controlledVideo = null; helper = process; }
            process.BeginErrorReadLine();
            // Covers a cancel that came before the process was registered for Stop.
            if (cancel && !process.HasExited) process.Kill();
            process.WaitForExit();
            if (cancel) throw new OperationCanceledException();
            if (process.ExitCode != 0) throw new IOException("Could not save as " + input.OutputKey().ToUpperInvariant() + ". Check disk space or choose Original.");
        } finally {
            lock (controlLock) helper = null;
        }
    }

    /// <summary>
    /// Writes next to the source as source + "." + format and refuses an existing output. MP3 takes
    /// the first audio track at libmp3lame quality 2; the other formats copy the first video stream
    /// (capital V skips attached pictures) and any first audio track without re-encoding. The
    /// source is deleted on success and a partial output on failure.
    /// </summary>
    string ConvertMedia(string source) {
        string format = input.OutputKey();
        if (format == "original") return source;
        if (Array.IndexOf(new[] { "mp4", "mov", "mkv", "webm", "mp3" }, format) < 0)
            throw new InvalidDataException("Unsupported output format.");
        stage = "Checking tracks"; status = "Connecting";
        string ff = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", "imageio_ffmpeg", "binaries", "ffmpeg.exe");
        if (!File.Exists(ff)) ff = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Desktop", "tools", "imageio_ffmpeg", "binaries", "ffmpeg.exe");
        string output = source + "." + format;
        string mapping = "-i \"" + source + "\" ";
        if (File.Exists(output)) throw new IOException("Temporary output already exists.");
        try {
            if (format == "mp3") {
                stage = "Encoding MP3";
                mapping += "-map 0:a:0 -vn -codec:a libmp3lame -q:a 2";
            } else {
                stage = "Packaging " + format.ToUpperInvariant();
                mapping += "-map 0:V:0 -map 0:a:0? -c copy";
            }
            RunEncoder(ff, "-v error " + mapping + " \"" + output + "\"");
            if (new FileInfo(output).Length == 0) throw new IOException("Empty media output.");
            File.Delete(source);
            return output;
        } catch {
            if (File.Exists(output)) File.Delete(output);
            throw;
        }
    }

    /// <summary>
    /// Jobs that are not completed lose their stamp, and a missing or future stamp is reset to now.
    /// Stamps are in ticks, so 7 days is 7 × TimeSpan.TicksPerDay; day counts outside 1 to 3650
    /// never expire.
    /// </summary>
    internal bool Expired(long now, int days) {
        if (status != "Completed") { finishedUtc = 0; return false; }
        if (finishedUtc <= 0 || finishedUtc > now) finishedUtc = now;
        return days >= 1 && days <= 3650 && now - finishedUtc >= days * TimeSpan.TicksPerDay;
    }

    /// <summary>
    /// Refuses blank or relative paths, \\?\ and \\.\ prefixes, and forward slashes. It also
    /// refuses folders at or inside the startup folders, the Windows folder, Library.Root or the
    /// application folder, and any path that throws while being checked.
    /// </summary>
    internal static bool DestinationAllowed(string folder) {
        try {
            if (string.IsNullOrWhiteSpace(folder) || !Path.IsPathFullyQualified(folder)
                || folder.StartsWith("\\\\?\\") || folder.StartsWith("\\\\.\\") || folder.Contains('/')) return false;
            string path = Path.GetFullPath(folder);
            // A colon after the drive letter, as in C:\a:b, would name an alternate stream, so it
            // is refused.
            if (path.IndexOf(':', 2) >= 0) return false;
            string[] blocked = { Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
                Environment.GetFolderPath(Environment.SpecialFolder.Windows), Library.Root, AppContext.BaseDirectory };
            foreach (string blockedPath in blocked) {
                if (string.IsNullOrWhiteSpace(blockedPath)) continue;
                string blockedPrefix = Path.GetFullPath(blockedPath).TrimEnd('\\') + "\\";
                // Both sides end in a backslash, so C:\Windows2 does not match the blocked
                // C:\Windows\.
                if ((path.TrimEnd('\\') + "\\").StartsWith(blockedPrefix, StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        } catch { return false; }
    }
}
