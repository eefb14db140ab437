/*
 * Holds one download request as public fields and derives a single output key from its flags.
 */
using System.Text.Json;

namespace Trike;

public class Request
{
    public string? url;
    public string? name;
    public string? mime;
    public string? ticket;
    public string? poll;
    public long size;
    public int height;
    public bool video;
    public bool hls;
    public bool automatic;
    public bool mp3;
    public string? expected;
    public string? output;
    public int[]? heights;
    public string[]? formats;
    /// <summary>
    /// The mp3 flag overrides output; with mp3 false, a null output gives "original", while output
    /// "webm" gives "webm".
    /// </summary>
    public string OutputKey() => mp3 ? "mp3" : (output ?? "original");
}
