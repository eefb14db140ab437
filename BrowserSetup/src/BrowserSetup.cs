/*
 * A setup window that points a browser at the extension folder stored beside the executable.
 * Choosing Chrome or Edge looks for that browser's executable and opens its extensions page, while
 * a label tells the user to enable Developer mode. The folder can be dragged out as a file drop or
 * its path copied. When the window is first shown, it opens one browser on its own.
 */
using System; using System.Diagnostics; using System.Drawing; using System.IO; using System.Windows.Forms;
internal class BrowserSetup:Form{readonly string bridge=Path.Combine(Application.StartupPath,"bridge");Label message;[STAThread]static void Main(){Application.EnableVisualStyles();Application.Run(new BrowserSetup());}
/// <summary>
/// Checks Program Files, Program Files (x86) and the local application data folder in that order,
/// and returns the first path that exists, or null if none does.
/// </summary>
string FindBrowser(bool edge){foreach(var f in new[]{Environment.SpecialFolder.ProgramFiles,Environment.SpecialFolder.ProgramFilesX86,Environment.SpecialFolder.LocalApplicationData}){var p=Path.Combine(Environment.GetFolderPath(f),edge?@"Microsoft\Edge\Application\msedge.exe":@"Google\Chrome\Application\chrome.exe");if(File.Exists(p))return p;}return null;}
/// <summary>
/// The prompt is set before launching, so it stays visible even when no browser is found. If the
/// launch throws, the prompt is replaced by a manual instruction.
/// </summary>
void Open(bool edge){var u=edge?"edge://extensions/":"chrome://extensions/";message.Text="Enable Developer mode on "+u;try{var p=FindBrowser(edge);if(p!=null)Process.Start(p,u);}catch{message.Text="Open "+u+" and enable Developer mode.";}}
Button Btn(string title,int left,int top,int width,Action run){var b=new Button{Text=title,Left=left,Top=top,Width=width,Height=36,FlatStyle=FlatStyle.Flat,BackColor=Color.White,Cursor=Cursors.Hand};b.FlatAppearance.BorderColor=Color.Gainsboro;b.Click+=(s,e)=>run();Controls.Add(b);return b;}
/// <summary>
/// UseMnemonic is off, so an ampersand in the text shows as written.
/// </summary>
Label Line(string text,int top,int height){var label=new Label{Left=20,Top=top,Text=text,Width=395,Height=height,UseMnemonic=false};Controls.Add(label);return label;}
/// <summary>
/// Math.Max keeps the top edge on screen when the window is taller than the working area. Dragging
/// offers only the folder path, as a copy. If the clipboard fails, the path is selected for manual
/// copying. On first show, Edge opens only if Chrome is missing and Edge is found; otherwise
/// Chrome's page is used.
/// </summary>
BrowserSetup(){Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);Text="Trike  •  Browser setup";Font=new Font("Segoe UI",10);BackColor=Color.WhiteSmoke;ForeColor=Color.FromArgb(27,35,49);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;TopMost=true;ClientSize=new Size(440,375);StartPosition=FormStartPosition.Manual;var area=Screen.PrimaryScreen.WorkingArea;Location=new Point(area.Left+22,area.Top+Math.Max(0,(area.Height-Height)/2));var title=Line("Connect your browser",18,38);title.Font=new Font("Segoe UI",16,FontStyle.Bold);Btn("Google Chrome",20,63,190,()=>Open(false));Btn("Microsoft Edge",220,63,190,()=>Open(true));message=Line("",112,44);var drag=Btn("Drag this folder onto the Extensions page",156,156,390,()=>{});drag.Left=20;drag.BackColor=Color.FromArgb(214,69,18);drag.ForeColor=Color.White;drag.MouseDown+=(s,e)=>{if(e.Button==MouseButtons.Left)drag.DoDragDrop(new DataObject(DataFormats.FileDrop,new[]{bridge}),DragDropEffects.Copy);};Line("Or click Load unpacked and paste this folder path.",208,25);var path=new TextBox{Left=20,Top=237,Width=309,ReadOnly=true,Text=bridge};Controls.Add(path);Btn("Copy",337,232,74,()=>{try{Clipboard.SetText(bridge);}catch{path.Focus();path.SelectAll();}});Line("Already using Trike? Reload the connector and accept the new permissions. Refresh open video tabs.",276,52);Btn("Done",309,329,101,Close);Shown+=(s,e)=>Open(FindBrowser(false)==null&&FindBrowser(true)!=null);}}
