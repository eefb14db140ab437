/*
 * Stand-in for the hosted-video helper (runtime\python.exe running youtube.py) and the video
 * sites it talks to. It takes the arguments that Transfer.RunHostedVideo passes
 * (... <script> <id> <height> <lanes> <mode> 0 controls), reads the video for that id from the
 * folder named by TRIKE_VIDEO_SOURCE (<id>.<ext>, or vimeo-<n>.<ext> for a Vimeo id; <id>.signin
 * marks a video that needs sign-in), and speaks the helper's line protocol on stdout while it
 * copies: TRIKE_LOOKUP, TITLE, SIZE, PACE (then waits for 'A' on stdin), BYTES, TRIKE_MERGE.
 * Stdin bytes P and R pause and resume, L and U turn pacing on and off. It writes media.<ext> in
 * its working folder: mode mp3 gives audio, mp4/webm/mkv that container (through Trike's ffmpeg),
 * and video the source's own file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

static class Program {
    static volatile bool paused, paced;
    static readonly SemaphoreSlim acknowledged = new SemaphoreSlim(0);

    static int Main(string[] args) {
        Console.OutputEncoding = Encoding.UTF8;
        int at = Array.FindIndex(args, a => a.EndsWith(".py"));
        string id = args[at + 1], mode = args[at + 4], name = id.Replace(':', '-');
        string folder = Environment.GetEnvironmentVariable("TRIKE_VIDEO_SOURCE") ?? ".";
        Console.WriteLine("TRIKE_LOOKUP");
        if (File.Exists(Path.Combine(folder, name + ".signin"))) {
            Console.Error.WriteLine("ERROR: [youtube] " + id + ": Sign in to confirm you're not a bot");
            return 1;
        }
        string source = Array.Find(Directory.GetFiles(folder, name + ".*"), f => Path.GetFileNameWithoutExtension(f) == name);
        if (source == null) {
            Console.Error.WriteLine("ERROR: [youtube] " + id + ": Video unavailable");
            return 1;
        }
        new Thread(() => {
            Stream control = Console.OpenStandardInput();
            for (int command; (command = control.ReadByte()) >= 0; ) {
                if (command == 'P') paused = true;
                if (command == 'R') paused = false;
                if (command == 'L') paced = true;
                if (command == 'U') paced = false;
                if (command == 'A') acknowledged.Release();
            }
        }) { IsBackground = true }.Start();
        Console.WriteLine("TITLE " + name);
        long total = new FileInfo(source).Length, done = 0;
        Console.WriteLine("SIZE " + total + " 0 2");
        string copy = "download" + Path.GetExtension(source);
        using (FileStream input = File.OpenRead(source)) using (FileStream output = File.Create(copy)) {
            byte[] buffer = new byte[65536];
            while (done < total) {
                while (paused) Thread.Sleep(50);
                int wanted = (int)Math.Min(buffer.Length, total - done);
                if (paced) { Console.WriteLine("PACE " + wanted); acknowledged.Wait(); }
                int read = input.Read(buffer, 0, wanted);
                output.Write(buffer, 0, read);
                done += read;
                Console.WriteLine("BYTES " + done + " " + total + " 2");
            }
        }
        Console.WriteLine("TRIKE_MERGE");
        if (mode == "video" || "." + mode == Path.GetExtension(source)) {
            File.Move(copy, "media" + Path.GetExtension(source));
            return 0;
        }
        string ffmpeg = Path.Combine(AppContext.BaseDirectory, "..", "tools", "imageio_ffmpeg", "binaries", "ffmpeg.exe");
        string codecs = mode == "mp3" ? "-vn -codec:a libmp3lame -q:a 2" : "-c copy";
        using (Process encoder = Process.Start(new ProcessStartInfo(ffmpeg, "-nostdin -v error -i \"" + copy + "\" " + codecs + " media." + mode) { UseShellExecute = false })) {
            encoder.WaitForExit();
            File.Delete(copy);
            return encoder.ExitCode;
        }
    }
}
