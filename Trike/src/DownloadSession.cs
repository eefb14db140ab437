/*
 * The HTTP side of one transfer: every request and body read of a Transfer goes through one
 * session, so Cancel, called from another thread, ends them all at once. Responses are returned
 * as soon as the headers are in and are never decompressed, so callers see the bytes on the wire.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Threading;

class DownloadSession : IDisposable {
    readonly HttpClient client = new HttpClient();
    readonly CancellationTokenSource stop = new CancellationTokenSource();

    /// <summary>
    /// from and to give an inclusive byte range, open-ended when to is null; etag makes the range
    /// conditional (If-Range), so a changed file comes back whole with 200. part marks the extra
    /// range and segment requests, which share the session's connection pool with the first one.
    /// </summary>
    public HttpResponseMessage Get(Uri uri, bool part, long? from, long? to, string etag) {
        var request = new HttpRequestMessage(HttpMethod.Get, uri);
        if (from != null) request.Headers.Range = new RangeHeaderValue(from, to);
        if (etag != null) request.Headers.IfRange = new RangeConditionHeaderValue(EntityTagHeaderValue.Parse(etag));
        return client.Send(request, HttpCompletionOption.ResponseHeadersRead, stop.Token);
    }

    /// <summary>
    /// Reads at most count bytes; when nothing arrives within timeoutMs it throws an IOException
    /// over a SocketException, which Transfer.Fail treats as transient.
    /// </summary>
    public int Read(Stream stream, byte[] buffer, int count, int timeoutMs) {
        using (CancellationTokenSource wait = CancellationTokenSource.CreateLinkedTokenSource(stop.Token)) {
            wait.CancelAfter(timeoutMs);
            try { return stream.ReadAsync(buffer, 0, count, wait.Token).GetAwaiter().GetResult(); }
            catch (OperationCanceledException) when (!stop.IsCancellationRequested) {
                throw new IOException("No data received for " + timeoutMs / 1000 + " seconds", new SocketException((int)SocketError.TimedOut));
            }
        }
    }

    public void Cancel() { stop.Cancel(); }

    /// <summary>
    /// The token source is left undisposed, so a late Cancel from Stop still works.
    /// </summary>
    public void Dispose() { client.Dispose(); }
}
