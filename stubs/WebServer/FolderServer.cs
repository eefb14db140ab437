/*
 * Stand-in for the web servers that Trike downloads from: a small HTTP/1.1 server on this machine
 * that serves the files of one folder with Content-Length, Accept-Ranges: bytes, a strong ETag,
 * Range (206) and If-Range. HLS playlists and their segments are served as plain files.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

class FolderServer {
    readonly string root;
    readonly TcpListener listener;
    /// <summary>
    /// Called with the request line and its Range header, if any, for every request.
    /// </summary>
    public Action<string> log = delegate { };

    public FolderServer(string folder, int port) {
        root = Path.GetFullPath(folder);
        listener = new TcpListener(IPAddress.Loopback, port);
    }

    public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

    public FolderServer Start() {
        listener.Start();
        new Thread(() => { while (true) { TcpClient client = listener.AcceptTcpClient(); Task.Run(() => Serve(client)); } }) { IsBackground = true }.Start();
        return this;
    }

    static string Type(string file) {
        switch (Path.GetExtension(file).ToLowerInvariant()) {
            case ".html": return "text/html";
            case ".m3u8": return "application/vnd.apple.mpegurl";
            case ".ts": return "video/mp2t";
            case ".mp4": return "video/mp4";
            case ".webm": return "video/webm";
            default: return "application/octet-stream";
        }
    }

    /// <summary>
    /// One request per connection. A range is honoured when If-Range is absent or names the current
    /// ETag; otherwise the whole file is sent with 200.
    /// </summary>
    void Serve(TcpClient client) {
        try {
            using (client) using (NetworkStream net = client.GetStream()) {
                var reader = new StreamReader(net, Encoding.ASCII);
                string request = reader.ReadLine(), range = null, ifRange = null;
                for (string line; !string.IsNullOrEmpty(line = reader.ReadLine()); ) {
                    if (line.StartsWith("Range:", StringComparison.OrdinalIgnoreCase)) range = line.Substring(6).Trim();
                    if (line.StartsWith("If-Range:", StringComparison.OrdinalIgnoreCase)) ifRange = line.Substring(9).Trim();
                }
                log(request + (range == null ? "" : " " + range));
                string[] words = request.Split(' ');
                string file = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(words[1].Split('?')[0].TrimStart('/'))));
                // Any method but GET, HEAD included, gets 404 here, whereas HTTP servers answer
                // HEAD like GET and an unsupported method with 405 or 501; paths that resolve
                // outside the folder also get 404.
                if (words[0] != "GET" || !file.StartsWith(root + Path.DirectorySeparatorChar) || !File.Exists(file)) {
                    byte[] missing = Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    net.Write(missing, 0, missing.Length);
                    return;
                }
                var info = new FileInfo(file);
                long length = info.Length, from = 0, to = length - 1;
                string tag = "\"" + length.ToString("x") + "-" + info.LastWriteTimeUtc.Ticks.ToString("x") + "\"";
                Match wanted = Regex.Match(range ?? "", @"^bytes=(\d+)-(\d*)$");
                // A start at or past the end, a suffix range such as bytes=-500, or several ranges
                // make the stub send the whole file with 200; HTTP lets a server ignore Range,
                // though servers commonly answer an unsatisfiable start with 416.
                bool partial = wanted.Success && (ifRange == null || ifRange == tag) && long.Parse(wanted.Groups[1].Value) < length;
                if (partial) {
                    from = long.Parse(wanted.Groups[1].Value);
                    if (wanted.Groups[2].Value != "") to = Math.Min(to, long.Parse(wanted.Groups[2].Value));
                }
                string head = "HTTP/1.1 " + (partial ? "206 Partial Content" : "200 OK") + "\r\nContent-Type: " + Type(file)
                    + "\r\nContent-Length: " + (to - from + 1) + "\r\nAccept-Ranges: bytes\r\nETag: " + tag
                    + (partial ? "\r\nContent-Range: bytes " + from + "-" + to + "/" + length : "") + "\r\nConnection: close\r\n\r\n";
                byte[] bytes = Encoding.ASCII.GetBytes(head);
                net.Write(bytes, 0, bytes.Length);
                using (FileStream data = File.OpenRead(file)) {
                    data.Position = from;
                    byte[] buffer = new byte[65536];
                    for (long left = to - from + 1; left > 0; ) {
                        int read = data.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                        net.Write(buffer, 0, read);
                        left -= read;
                    }
                }
            }
        } catch (IOException) { }
    }
}
