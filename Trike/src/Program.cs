/*
 * Trike's command-line start: downloads one URL into a folder through Transfer, prints progress
 * about once a second, and takes one-letter commands followed by Enter: p pauses or resumes, s
 * stops and deletes the part file, i interrupts and keeps it. Interrupted, failed and completed
 * jobs are kept in jobs.json under Library.Root, and a resumable one is continued when Trike runs
 * again with the same URL and folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using Trike;

static class Program {
    const string Usage = "Usage: Trike <url> <folder> [--name NAME] [--size BYTES] [--sha256 HEX] [--output mp4|mov|mkv|webm|mp3] [--mp3]"
        + " [--height N] [--hls] [--video] [--bandwidth KB/s] [--limit KB/s] [--keep DAYS]";
    static readonly JsonSerializerOptions json = new JsonSerializerOptions { IncludeFields = true };
    static readonly string jobsFile = Path.Combine(Library.Root, "jobs.json");

    static int Main(string[] args) {
        if (args.Length < 2) { Console.Error.WriteLine(Usage); return 2; }
        var input = new Request { url = args[0] };
        string folder = args[1];
        int bandwidth = 0, keep = 7;
        int? fileLimit = null;
        try {
            for (int i = 2; i < args.Length; i++) {
                switch (args[i]) {
                    case "--name": input.name = args[++i]; break;
                    case "--size": input.size = long.Parse(args[++i]); break;
                    case "--sha256": input.expected = args[++i]; break;
                    case "--output": input.output = args[++i]; break;
                    case "--mp3": input.mp3 = true; break;
                    case "--height": input.height = int.Parse(args[++i]); break;
                    case "--hls": input.hls = true; break;
                    case "--video": input.video = true; break;
                    case "--bandwidth": bandwidth = int.Parse(args[++i]); break;
                    case "--limit": fileLimit = int.Parse(args[++i]); break;
                    case "--keep": keep = int.Parse(args[++i]); break;
                    default: throw new FormatException();
                }
            }
        } catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is OverflowException) {
            Console.Error.WriteLine(Usage); return 2;
        }
        List<Transfer> jobs = File.Exists(jobsFile)
            ? JsonSerializer.Deserialize<List<SavedJob>>(File.ReadAllText(jobsFile), json).ConvertAll(Transfer.LoadJob)
            : new List<Transfer>();
        // A saved job for the same URL and folder is replaced by this run, and continued if it can be.
        Transfer transfer = jobs.Find(j => j.input.url == input.url && j.directory == folder && j.Resumable);
        jobs.RemoveAll(j => j.input.url == input.url && j.directory == folder);
        if (transfer == null) transfer = new Transfer { input = input };
        else Console.WriteLine("Resuming " + transfer.name + " from byte " + transfer.prefix);
        Transfer.SetBandwidth(bandwidth);
        if (fileLimit != null) transfer.SetFileLimit(fileLimit.Value);
        transfer.verificationRequired = () => Console.WriteLine(Transfer.SignInMessage);
        if (transfer.Start(folder)) {
            new Thread(() => {
                for (string line; (line = Console.ReadLine()) != null; ) {
                    if (line == "p") transfer.Pause();
                    else if (line == "s") transfer.Stop();
                    else if (line == "i") transfer.Interrupt();
                }
            }) { IsBackground = true }.Start();
            Stopwatch clock = Stopwatch.StartNew();
            while (transfer.Active) {
                Thread.Sleep(1000);
                long count = Interlocked.Read(ref transfer.count);
                transfer.SampleRate(count - transfer.last, clock.Elapsed.TotalSeconds);
                clock.Restart();
                transfer.last = count;
                Console.WriteLine(transfer.stage + "  " + transfer.status + "  " + transfer.Percent + "  " + transfer.rate / 1024 + " KB/s");
            }
        }
        Console.WriteLine(transfer.status == "Completed" ? "Completed " + transfer.path : transfer.status);
        if (transfer.Resumable || transfer.status == "Completed") jobs.Add(transfer);
        long now = DateTime.UtcNow.Ticks;
        jobs.RemoveAll(j => j.Expired(now, keep));
        Directory.CreateDirectory(Library.Root);
        File.WriteAllText(jobsFile, JsonSerializer.Serialize(jobs.ConvertAll(j => j.Snapshot()), json));
        return transfer.status == "Completed" ? 0 : 1;
    }
}
