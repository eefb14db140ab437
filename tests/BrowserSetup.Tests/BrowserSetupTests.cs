/*
 * BrowserSetup's window under Mono and Xvfb: the stand-in browser is put where FindBrowser looks
 * (MONO_IOMAP=all maps its backslashes), and the page each launch opens is read from opened.txt.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class BrowserSetupTests {
    [Fact]
    public void ShownOpensChromeAndTheEdgeButtonOpensEdgeWithItsPrompt() {
        // Each run gets a fresh data folder, so an opened.txt left by an earlier run cannot
        // satisfy Wait; on Unix, .NET and Mono resolve LocalApplicationData to XDG_DATA_HOME.
        var data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "trike-browser", Guid.NewGuid().ToString("N"))).FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        var opened = Path.Combine(data, "Google", "Chrome", "Application", "opened.txt");
        foreach (var place in new[] { "Google/Chrome/Application/chrome.exe", "Microsoft/Edge/Application/msedge.exe" }) {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(data, place)));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Browser.exe"), Path.Combine(data, place));
        }
        // The type is found by its assembly-qualified name and created with nonPublic true, so a
        // non-public parameterless constructor is accepted.
        var form = (Form)Activator.CreateInstance(Type.GetType("BrowserSetup, BrowserSetup"), true);
        form.Show();
        Assert.Equal("chrome.exe chrome://extensions/", Wait(opened));
        form.Controls.OfType<Button>().First(b => b.Text == "Microsoft Edge").PerformClick();
        Assert.Contains(form.Controls.OfType<Label>(), l => l.Text == "Enable Developer mode on edge://extensions/");
        Assert.Equal("msedge.exe edge://extensions/", Wait(Path.Combine(data, "Microsoft", "Edge", "Application", "opened.txt")));
        form.Close();
    }

    static string Wait(string file) {
        for (int i = 0; i < 200 && !File.Exists(file); i++) {
            Application.DoEvents();
            Thread.Sleep(50);
        }
        return File.ReadAllText(file).Trim();
    }
}
