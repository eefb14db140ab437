/*
 * One transfer as stored between runs: the fields that Transfer.Snapshot fills and
 * Transfer.LoadJob reads, written as JSON with System.Text.Json (IncludeFields).
 */
using Trike;

class SavedJob {
    public long finishedUtc;
    public Request input;
    public string name, path, status, directory, part, etag, digest;
    public long count, total, prefix, due;
    public int priority;
    public int? fileLimit;
}
