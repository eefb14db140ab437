/*
 * Stand-in for Chrome and Edge: copied to where BrowserSetup.FindBrowser looks (for example
 * ~/.local/share/Google/Chrome/Application/chrome.exe under Mono), it records the page it was
 * opened with as a line "<its own file name> <page>" in opened.txt beside itself.
 */
using System;
using System.IO;

static class Browser {
    static void Main(string[] args) {
        string self = System.Reflection.Assembly.GetEntryAssembly().Location;
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(self), "opened.txt"), Path.GetFileName(self) + " " + string.Join(" ", args) + Environment.NewLine);
    }
}
