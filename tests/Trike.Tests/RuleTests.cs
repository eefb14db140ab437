/*
 * The rules that the engine's jobs rest on, related cases grouped, one test each.
 */
using System;
using System.IO;
using Trike;
using Xunit;

public class RuleTests {
    [Fact]
    public void CleanReplacesBadCharactersGuardsReservedNamesAndShortensLongNames() {
        // The slash, the colon and the invisible left-to-right mark U+200E each become one
        // underscore.
        Assert.Equal("a_b_c_d", Transfer.Clean("a/b:c\u200Ed"));
        // Leading spaces and trailing dots and spaces are trimmed, and a name that ends up empty
        // becomes download.
        Assert.Equal("name", Transfer.Clean(" name. . "));
        Assert.Equal("download", Transfer.Clean(" .. "));
        // Windows device names get a leading underscore even with an extension, COM with a
        // superscript digit counts as one, and console, which only starts with con, is left alone.
        Assert.Equal("_con.txt", Transfer.Clean("con.txt"));
        Assert.Equal("_COM\u00B9", Transfer.Clean("COM\u00B9"));
        Assert.Equal("console.txt", Transfer.Clean("console.txt"));
        // A 200-character name comes out as 145 characters and still ends in x.mp4, so the cut is
        // taken from the stem and the extension survives.
        string clean = Transfer.Clean(new string('x', 196) + ".mp4");
        Assert.Equal(145, clean.Length);
        Assert.EndsWith("x.mp4", clean);
    }

    [Fact]
    public void DestinationAllowedRefusesUnsafeFolders() {
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // A relative path, an empty string, a drive path with forward slashes, a \\?\ path, a path
        // carrying a second colon, a folder inside the Windows folder and one inside Library.Root
        // are each refused.
        Assert.False(Transfer.DestinationAllowed("downloads"));
        Assert.False(Transfer.DestinationAllowed(""));
        Assert.False(Transfer.DestinationAllowed(@"C:/Users/me"));
        Assert.False(Transfer.DestinationAllowed(@"\\?\C:\Downloads"));
        Assert.False(Transfer.DestinationAllowed(@"C:\Downloads:hidden"));
        Assert.False(Transfer.DestinationAllowed(windows + @"\Temp"));
        Assert.False(Transfer.DestinationAllowed(Path.Combine(Library.Root, "jobs")));
        // windows + "2" only shares a string prefix with the Windows folder, so the check has to
        // compare whole path segments.
        Assert.True(Transfer.DestinationAllowed(windows + "2"));
        Assert.True(Transfer.DestinationAllowed(@"C:\Downloads"));
    }

    [Fact]
    public void VideoIdsAreTakenOnlyFromTheirSitesAndShapes() {
        // v is found anywhere in the query, and the watch, youtu.be and shorts forms all give the
        // same 11-character id.
        Assert.Equal("dQw4w9WgXcQ", Transfer.YoutubeId("https://www.youtube.com/watch?feature=share&v=dQw4w9WgXcQ"));
        Assert.Equal("dQw4w9WgXcQ", Transfer.YoutubeId("https://youtu.be/dQw4w9WgXcQ"));
        Assert.Equal("dQw4w9WgXcQ", Transfer.YoutubeId("https://m.youtube.com/shorts/dQw4w9WgXcQ"));
        // An id of the wrong length, one with a non-ASCII letter, a host that merely begins with
        // youtube.com, and text that is not a URL all give null.
        Assert.Null(Transfer.YoutubeId("https://www.youtube.com/watch?v=short"));
        Assert.Null(Transfer.YoutubeId("https://youtu.be/dQw4w9WgXc\u00E9"));
        Assert.Null(Transfer.YoutubeId("https://youtube.com.example/watch?v=dQw4w9WgXcQ"));
        Assert.Null(Transfer.YoutubeId("not a url"));
        // Vimeo ids are digits taken after the host, after /video/ on player.vimeo.com, or after
        // /video/ in a showcase; a leading zero, an explicit port, user info, a non-HTTP scheme,
        // or a player URL without /video/ each give null.
        Assert.Equal("76979871", Transfer.VimeoId("https://vimeo.com/76979871"));
        Assert.Equal("76979871", Transfer.VimeoId("https://player.vimeo.com/video/76979871/"));
        Assert.Equal("456", Transfer.VimeoId("https://vimeo.com/showcase/123/video/456"));
        Assert.Null(Transfer.VimeoId("https://vimeo.com/0123"));
        Assert.Null(Transfer.VimeoId("https://vimeo.com:8443/76979871"));
        Assert.Null(Transfer.VimeoId("https://user@vimeo.com/76979871"));
        Assert.Null(Transfer.VimeoId("ftp://vimeo.com/76979871"));
        Assert.Null(Transfer.VimeoId("https://player.vimeo.com/76979871"));
    }

    [Fact]
    public void FractionAndPercentHoldBelowFullUntilCompleted() {
        // count above total would be 125%, but while the job is not Completed the fraction is held
        // at 0.99, so 99% shows instead.
        var transfer = new Transfer { status = "Downloading", total = 4, count = 5 };
        Assert.Equal(0.99, transfer.Fraction);
        Assert.Equal("99%", transfer.Percent);
        transfer.count = 1;
        // With estimated set, 1 of 4 bytes shows as ≈25%, marking the total as a guess.
        transfer.estimated = true;
        Assert.Equal("≈25%", transfer.Percent);
        transfer.status = "Completed";
        Assert.Equal(1, transfer.Fraction);
        Assert.Equal("100%", transfer.Percent);
        // With total -1 the percent comes from segments: 1 of 3 gives 33%.
        var playlist = new Transfer { status = "Downloading", total = -1, segmentCount = 3, segmentsDone = 1 };
        Assert.Equal("33%", playlist.Percent);
        // An unknown total with no segments shows Working… while downloading and a dash once the
        // job has failed.
        var unknown = new Transfer { status = "Downloading", total = -1 };
        Assert.Equal("Working…", unknown.Percent);
        unknown.status = "Failed: x";
        Assert.Equal("—", unknown.Percent);
    }

    [Fact]
    public void ExpiredCountsDaysFromTheCompletionStamp() {
        // day is the tick count of one day (10,000,000 ticks per second × 86,400), and now is day
        // 1000.
        long day = 864000000000L, now = 1000 * day;
        // A Completed job without a stamp gets finishedUtc set to now on its first Expired call,
        // and it expires exactly keep days later.
        var done = new Transfer { status = "Completed" };
        Assert.False(done.Expired(now, 7));
        Assert.Equal(now, done.finishedUtc);
        Assert.False(done.Expired(now + 7 * day - 1, 7));
        Assert.True(done.Expired(now + 7 * day, 7));
        // keep values of 0 and 3651 do not expire even after 9000 days, so neither is taken as a
        // plain day count.
        Assert.False(done.Expired(now + 9000 * day, 0));
        Assert.False(done.Expired(now + 9000 * day, 3651));
        // A stamp in the future is pulled back to now.
        done.finishedUtc = now + day;
        Assert.False(done.Expired(now, 1));
        Assert.Equal(now, done.finishedUtc);
        // An Interrupted job does not expire even after 90 days with keep 1, and its stamp is
        // cleared to 0.
        var open = new Transfer { status = "Interrupted", finishedUtc = now };
        Assert.False(open.Expired(now + 90 * day, 1));
        Assert.Equal(0, open.finishedUtc);
    }

    [Fact]
    public void SignInRequiredKnowsTheSignInPhrases() {
        // Matching ignores case and covers the bot check, the age check, not a BOT, and a status
        // that carries SignInMessage; a confirm without bot, an unrelated error or null give
        // false.
        Assert.True(Transfer.SignInRequired("ERROR: [youtube] x: Sign in to confirm you're not a bot"));
        Assert.True(Transfer.SignInRequired("Please sign in to verify your age"));
        Assert.True(Transfer.SignInRequired("Confirm you are not a BOT"));
        Assert.True(Transfer.SignInRequired("Failed: " + Transfer.SignInMessage));
        Assert.False(Transfer.SignInRequired("Please confirm your email"));
        Assert.False(Transfer.SignInRequired("Video unavailable"));
        Assert.False(Transfer.SignInRequired(null));
    }
}
