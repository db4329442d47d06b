/*
 * Runs a five-page Windows Forms setup wizard, or a silent command-line install, for the app.
 * Render rebuilds the visible page from the page index, and Next moves that index forward,
 * checking the chosen folder before the install starts. The install copies an embedded worker
 * executable into a temp folder, checks its SHA-256 against SetupBuild, runs it elevated, and then
 * checks package.json, every manifest entry and the installed license file before it writes an
 * acceptance receipt. Each step is appended as one JSON line to a per-run log, and Main allows
 * only one setup per user name at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

internal sealed class BelmerelSetup : Form {
  readonly Color ink = Color.FromArgb(21, 60, 66), mint = Color.FromArgb(195, 244, 223), paper = Color.FromArgb(245, 248, 246);
  readonly Panel content = new Panel();
  readonly Label title = new Label(), subtitle = new Label(), stepLabel = new Label(), error = new Label();
  readonly Button back = new Button(), next = new Button(), cancel = new Button();
  readonly CheckBox agree = new CheckBox(), run = new CheckBox();
  readonly TextBox destination = new TextBox();
  readonly RichTextBox terms = new RichTextBox();
  readonly ProgressBar progress = new ProgressBar();
  readonly JavaScriptSerializer json = new JavaScriptSerializer();
  /// <summary>
  /// All four are set once in the constructor. logFile gets a new GUID on each run, so separate
  /// runs never append to the same log.
  /// </summary>
  readonly string termsText, privacyText, guideText, logFile;
  /// <summary>
  /// installDirectory starts from /D= or the registry default. It is overwritten from the
  /// destination box when the user goes Back from page 2 or passes validation there.
  /// </summary>
  string installDirectory, workerDirectory;
  /// <summary>
  /// page indexes the five names in PageName, so it must stay within 0 to 4. resultCode becomes
  /// Run's exit code: it stays 1 if the window closes before a successful install, becomes 0 on
  /// success and becomes 2 on failure.
  /// </summary>
  int page, resultCode=1;
  /// <summary>
  /// installing blocks both Back and closing the window while the worker runs. installed only
  /// decides which action name is logged on close.
  /// </summary>
  bool installing, installed;

  [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr window);
  [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool ShowWindow(IntPtr window, int command);
  [System.Runtime.InteropServices.DllImport("user32.dll")] static extern IntPtr GetLastActivePopup(IntPtr window);

  static string ResourceText(string name) {
    // Any resource name that is not embedded yields a null stream, which is reported as an
    // incomplete package instead of failing later.
    using (Stream input=Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
      if (input==null) throw new IOException("The setup package is incomplete.");
      // The reader detects a byte-order mark if one is present and otherwise decodes the text as
      // UTF-8.
      using (StreamReader reader=new StreamReader(input, Encoding.UTF8, true)) return reader.ReadToEnd();
    }
  }
  /// <summary>
  /// Produces 64 lowercase hex characters with the dashes removed. Every digest comparison in this
  /// class is an exact, case-sensitive string match against this form.
  /// </summary>
  static string Hash(Stream stream) { using (SHA256 hash=SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-","").ToLowerInvariant(); }
  static string HashFile(string file) { using (FileStream stream=File.OpenRead(file)) return Hash(stream); }
  /// <summary>
  /// Returns whatever follows the key in the first argument that starts with it, ignoring case, or
  /// null if none does. For example, "/D=E:\Apps" with key "/D=" gives "E:\Apps".
  /// </summary>
  static string Option(string[] args, string key) { return args.FirstOrDefault(a=>a.StartsWith(key, StringComparison.OrdinalIgnoreCase)) == null ? null : args.First(a=>a.StartsWith(key, StringComparison.OrdinalIgnoreCase)).Substring(key.Length); }
  static string DefaultDirectory() {
    using (RegistryKey key=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"Software\BELMEREL-Brain")) {
      string value=key==null ? null : key.GetValue("InstallDir") as string;
      // Reads the 64-bit registry view. A missing key or an empty value falls back to "BELMEREL
      // Brain" under Program Files.
      return string.IsNullOrEmpty(value) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BELMEREL Brain") : value;
    }
  }
  /// <summary>
  /// Writes one JSON object per line, stamped with round-trip UTC time. Any write failure is
  /// swallowed, so logging can never interrupt setup.
  /// </summary>
  void Log(string action, object detail) {
    try { File.AppendAllText(logFile, json.Serialize(new { at=DateTime.UtcNow.ToString("o"), action=action, detail=detail })+Environment.NewLine); } catch {}
  }
  /// <summary>
  /// The width is taken from the content panel at the moment of creation. The left and right
  /// anchors then let the label follow later resizes.
  /// </summary>
  Label TextBlock(string text, int top, int height) { Label label=new Label{Text=text,Left=0,Top=top,Width=content.ClientSize.Width,Height=height,ForeColor=ink,Font=new Font("Segoe UI",11),Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right}; content.Controls.Add(label); return label; }
  Button ActionButton(string text, int left, int top, EventHandler action) { Button button=new Button{Text=text,Left=left,Top=top,Width=190,Height=42,FlatStyle=FlatStyle.Flat,BackColor=Color.White,ForeColor=ink}; button.Click+=action; content.Controls.Add(button); return button; }
  /// <summary>
  /// Opens a modal viewer owned by the setup window. Both the form and the text box are disposed
  /// when it closes.
  /// </summary>
  void ShowDocument(string heading, string text) {
    using (Form form=new Form{Text=heading,Size=new Size(820,650),StartPosition=FormStartPosition.CenterParent,MinimizeBox=false,MaximizeBox=false})
    using (RichTextBox box=new RichTextBox{Text=text,ReadOnly=true,Dock=DockStyle.Fill,Font=new Font("Segoe UI",10),BackColor=Color.White,DetectUrls=true}) { form.Controls.Add(box); form.ShowDialog(this); }
  }
  /// <summary>
  /// Saves the decoded terms text as UTF-8 without a byte-order mark. A failure is shown in the
  /// footer error label and stays there until the next Render clears it.
  /// </summary>
  void SaveTerms(object sender, EventArgs args) {
    try {
      using (SaveFileDialog dialog=new SaveFileDialog{Title="Save your license terms",FileName="BELMEREL-Brain-Software-License-2026-12-01.1.txt",Filter="Text file (*.txt)|*.txt",OverwritePrompt=true})
        if (dialog.ShowDialog(this)==DialogResult.OK) { File.WriteAllText(dialog.FileName, termsText, new UTF8Encoding(false)); Log("terms-copy-saved", new { version=SetupBuild.TermsVersion, sha256=SetupBuild.TermsSha256 }); }
    } catch(Exception exception) { error.Text="The copy could not be saved. Choose a folder you can write to and try again."; Log("terms-save-failed", new { type=exception.GetType().Name }); }
  }

  /// <summary>
  /// Any throw here, such as a missing resource or a terms digest mismatch, reaches Run's catch,
  /// which returns 2.
  /// </summary>
  BelmerelSetup(string[] args) {
    termsText=ResourceText("BelmerelTerms"); privacyText=ResourceText("BelmerelPrivacy"); guideText=ResourceText("BelmerelGuide");
    // The digest is taken over the raw resource bytes, not over the decoded termsText, so a change
    // of encoding or byte-order mark alters it. The same SetupBuild.TermsSha256 is compared against
    // the installed legal file and written to the log, the receipt and the worker arguments.
    using (Stream terms=Assembly.GetExecutingAssembly().GetManifestResourceStream("BelmerelTerms"))
      if (Hash(terms)!=SetupBuild.TermsSha256) throw new IOException("The license terms do not match this setup package.");
    // The log folder lives in local AppData and is created before the first Log call, so the
    // "opened" entry at the end of the constructor can be written.
    string logDirectory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BELMEREL-Brain-Setup", "Logs");
    // A /D= argument takes priority. Otherwise DefaultDirectory supplies the folder.
    Directory.CreateDirectory(logDirectory); logFile=Path.Combine(logDirectory, "setup-"+Guid.NewGuid().ToString("N")+".jsonl"); installDirectory=Option(args,"/D=")??DefaultDirectory();
    Text="BELMEREL Brain Setup 1.6.12"; Width=900; Height=700; MinimumSize=new Size(760,620); StartPosition=FormStartPosition.CenterScreen; BackColor=paper; ForeColor=ink; Font=new Font("Segoe UI",11);
    AutoScaleMode=AutoScaleMode.Dpi;
    // The window icon is optional: without the resource, the default icon stays.
    using (Stream icon=Assembly.GetExecutingAssembly().GetManifestResourceStream("BelmerelIcon")) if (icon!=null) Icon=new Icon(icon);
    Panel header=new Panel{Dock=DockStyle.Top,Height=132,BackColor=ink,Padding=new Padding(30)}; Label wordmark=new Label{Text="BELMEREL BRAIN",Left=30,Top=20,Width=500,Height=30,ForeColor=mint,Font=new Font("Segoe UI",15,FontStyle.Bold)};
    title.SetBounds(30,57,800,36); title.Font=new Font("Segoe UI",20,FontStyle.Bold); title.ForeColor=Color.White; stepLabel.SetBounds(30,100,800,22); stepLabel.Font=new Font("Segoe UI",10); stepLabel.ForeColor=mint;
    header.Controls.AddRange(new Control[]{wordmark,title,stepLabel});
    Panel footer=new Panel{Dock=DockStyle.Bottom,Height=102,Width=ClientSize.Width,Padding=new Padding(30,12,30,15)}; error.SetBounds(30,0,800,31); error.ForeColor=Color.FromArgb(152,53,44); error.Font=new Font("Segoe UI",10); error.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
    back.Text="Back"; back.SetBounds(30,42,110,40); back.FlatStyle=FlatStyle.Flat; back.BackColor=Color.White; cancel.Text="Cancel"; cancel.SetBounds(610,42,110,40); cancel.Anchor=AnchorStyles.Top|AnchorStyles.Right; cancel.FlatStyle=FlatStyle.Flat; next.Text="Next"; next.SetBounds(730,42,110,40); next.Anchor=AnchorStyles.Top|AnchorStyles.Right; next.FlatStyle=FlatStyle.Flat; next.BackColor=ink; next.ForeColor=Color.White;
    // The Fill panel is added before the docked footer and header, so it takes only the space they
    // leave.
    footer.Controls.AddRange(new Control[]{error,back,cancel,next}); Panel body=new Panel{Dock=DockStyle.Fill,Padding=new Padding(30,20,30,10)}; content.Dock=DockStyle.Fill; body.Controls.Add(content); Controls.Add(body); Controls.Add(footer); Controls.Add(header);
    // Going back from page 2 keeps whatever folder was typed, so the box shows it again when the
    // user returns.
    back.Click+=(s,e)=>{ if(page>0 && !installing){ if(page==2) installDirectory=destination.Text; page--; Render(); } };
    // Enter triggers Next and Esc triggers Close. While installing, that close is refused by the
    // FormClosing handler.
    cancel.Click+=(s,e)=>Close(); next.Click+=Next; AcceptButton=next; CancelButton=cancel;
    // Setting e.Cancel while installing keeps the form, and with it the UI thread that Install
    // resumes on, alive until the worker ends.
    FormClosing+=(s,e)=>{ if(installing){e.Cancel=true;return;} Log(installed?"closed-after-install":"cancelled-before-commit",new {page=PageName(),installed}); };
    // The first Render waits for Shown, so content.ClientSize already has its laid-out size when
    // page controls are placed.
    agree.CheckedChanged+=(s,e)=>{ if(page==1) next.Enabled=agree.Checked; }; Shown+=(s,e)=>Render();
    Log("opened", new { version=SetupBuild.Version, workerSha256=SetupBuild.WorkerSha256, termsVersion=SetupBuild.TermsVersion, termsSha256=SetupBuild.TermsSha256, scope="ordinary-user decision UI; Windows elevation only at commit" });
  }
  /// <summary>
  /// Throws if page ever leaves the range 0 to 4.
  /// </summary>
  string PageName(){ return new[]{"welcome","license","directory","progress","finish"}[page]; }
  void Render() {
    // Each call clears the page controls and the footer error. Back shows only on pages 1 and 2,
    // Cancel on pages 0 to 2, and Next everywhere except page 3. The field controls keep their
    // state between pages, so the accept box stays checked after going back.
    content.Controls.Clear(); error.Text=""; back.Visible=page>0 && page<3; cancel.Visible=page<3; next.Visible=page!=3; next.Enabled=page!=1 || agree.Checked; stepLabel.Text="Step "+(page+1)+" of 5  |  Version 1.6.12"; next.Text=page==2?"Install":page==4?"Finish":"Next";
    if (page==0) { title.Text="Make yourself at home."; TextBlock("Your memories, on your own device. Let's get BELMEREL Brain ready.",5,50); TextBlock("@Home Free\nPrivate, professional and commercial use. Five memory spaces, with up to 1,000 messages per space and ten agent keys per space.",70,90); TextBlock("@Home Personal\nPrivate and noncommercial use, including your family and unpaid community. A lifetime license for one active installation, with 500 spaces.",175,95); TextBlock("Enterprise\nCommercial use, customer solutions and your own paid hosting. A lifetime license for one active stack, with 500 spaces.",280,95); }
    if (page==1) {
      title.Text="Your license terms."; TextBlock("All three local license models are explained below. Your confirmed license determines your plan. Cloud is a separate service.",0,48);
      // Its height leaves 160 pixels below it for the three document buttons and the accept box,
      // all anchored to the bottom.
      terms.Text=termsText; terms.ReadOnly=true; terms.DetectUrls=false; terms.Font=new Font("Segoe UI",10); terms.BackColor=Color.White; terms.SetBounds(0,55,content.ClientSize.Width,content.ClientSize.Height-160); terms.Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right; terms.AccessibleName="BELMEREL Brain Software License Terms"; content.Controls.Add(terms);
      int actionsTop=content.ClientSize.Height-96;
      ActionButton("Save a copy of the terms",0,actionsTop,SaveTerms).Anchor=AnchorStyles.Bottom|AnchorStyles.Left;
      ActionButton("Activation privacy notice",205,actionsTop,(s,e)=>ShowDocument("Activation privacy notice",privacyText)).Anchor=AnchorStyles.Bottom|AnchorStyles.Left;
      ActionButton("Installation information",410,actionsTop,(s,e)=>ShowDocument("Installation information",guideText)).Anchor=AnchorStyles.Bottom|AnchorStyles.Left;
      agree.Text="I accept the BELMEREL Brain Software License Terms (2026-12-01.1)."; agree.SetBounds(0,content.ClientSize.Height-44,content.ClientSize.Width,40); agree.Anchor=AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right; agree.AccessibleName="I accept the BELMEREL Brain Software License Terms"; content.Controls.Add(agree);
    }
    if (page==2) {
      title.Text="A place for BELMEREL Brain."; TextBlock("BELMEREL Brain will be installed for this computer. Your memories and settings are kept separately in your Windows profile.",0,70); TextBlock("Installation folder",90,30);
      destination.SetBounds(0,125,content.ClientSize.Width-120,34); destination.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right; destination.Text=installDirectory; destination.AccessibleName="Installation folder"; content.Controls.Add(destination);
      Button browse=ActionButton("Browse...",content.ClientSize.Width-110,122,(s,e)=>{ using(FolderBrowserDialog dialog=new FolderBrowserDialog{Description="Choose the BELMEREL Brain installation folder",SelectedPath=destination.Text,ShowNewFolderButton=true}) if(dialog.ShowDialog(this)==DialogResult.OK) destination.Text=dialog.SelectedPath; }); browse.Width=110; browse.Anchor=AnchorStyles.Top|AnchorStyles.Right;
      TextBlock("Choose Install when you're ready. Windows will ask for administrator approval for the installation step. Cancelling that request does not install the new version.",190,95); TextBlock("You can begin with Free. A paid key can be activated later in the app. This installation does not make a purchase or create a subscription.",300,75);
    }
    if (page==3) {
      title.Text="Getting your memory ready."; subtitle.Text="Preparing the installation..."; subtitle.SetBounds(0,45,content.ClientSize.Width,80); content.Controls.Add(subtitle);
      progress.SetBounds(0,140,content.ClientSize.Width,26); progress.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right; progress.Style=ProgressBarStyle.Marquee; content.Controls.Add(progress);
      TextBlock("This window will finish when the installation and file checks are complete. No memories are sent to an AI service.",200,80);
    }
    if (page==4) {
      title.Text="You're ready to begin."; TextBlock("BELMEREL Brain 1.6.12 is installed. Start with the simple view, or switch to Expert whenever you want. You can always switch back.",10,95);
      TextBlock("Your versioned license terms and activation notice are available in the app and in the installation folder. Your accepted terms were recorded locally.",140,95);
      // run is checked again every time page 4 renders.
      run.Text="Start BELMEREL Brain"; run.Checked=true; run.SetBounds(0,260,500,40); content.Controls.Add(run);
    }
    // Every page change is logged together with the current acceptance state.
    Log("page-shown", new {page=PageName(), termsAccepted=agree.Checked});
  }
  void Next(object sender, EventArgs args) {
    if (page==0) { page=1; Render(); return; }
    // The checked test repeats the rule behind next.Enabled, so an Enter press cannot skip
    // acceptance.
    if (page==1) { if(!agree.Checked) return; Log("terms-accepted", new{version=SetupBuild.TermsVersion, sha256=SetupBuild.TermsSha256}); page=2; Render(); return; }
    // A rejected folder stays on page 2 with the message shown. On success, installing is set
    // before Render and Install, so the progress page renders with Back and close already blocked.
    if (page==2) { try { installDirectory=ValidateDirectory(destination.Text); } catch(Exception exception) { error.Text=exception.Message; Log("directory-rejected", new{reason=exception.Message}); return; } page=3; installing=true; Render(); Install(false); return; }
    // Page 3 has no branch because Next is hidden there, and Install itself moves to page 4.
    if (page==4) {
      resultCode=0;
      // The tray app starts in the user's profile folder. If the launch fails, the window stays
      // open with the error and resultCode stays 0.
      if(run.Checked) try { Process.Start(new ProcessStartInfo(Path.Combine(installDirectory,"BELMEREL-Brain-Tray.exe")){WorkingDirectory=Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),UseShellExecute=true}); } catch(Exception launchException) { error.Text="Installed, but the app could not be opened: "+launchException.Message; return; }
      Close();
    }
  }
  /// <summary>
  /// Turns framework path exceptions into IOExceptions whose messages are fit to show. IOExceptions
  /// raised by the core check pass through unchanged.
  /// </summary>
  internal static string ValidateDirectory(string value) {
    try {
      return ValidateDirectoryCore(value);
    } catch (UnauthorizedAccessException) {
      throw new IOException("This folder cannot be accessed. Choose another installation folder.");
    } catch (ArgumentException) {
      throw new IOException("Choose a valid installation folder path.");
    } catch (NotSupportedException) {
      throw new IOException("Choose a supported installation folder path.");
    } catch (PathTooLongException) {
      throw new IOException("This folder path is too long. Choose a shorter path.");
    }
  }
  static string ValidateDirectoryCore(string value) {
    // A relative or blank path is rejected before any normalisation.
    if (string.IsNullOrWhiteSpace(value) || !Path.IsPathRooted(value)) throw new IOException("Choose a full installation folder path.");
    // Trailing separators are trimmed so the result compares equal to the protected folders:
    // "D:\Apps\Brain\" becomes "D:\Apps\Brain".
    string full=Path.GetFullPath(value.Trim()).TrimEnd(Path.DirectorySeparatorChar);
    // The drive root is included in trimmed form. "C:\" trims to "C:", which matches the
    // normalised path "C:" and is therefore rejected.
    string[] protectedRoots={ Path.GetPathRoot(full).TrimEnd('\\'), Environment.GetFolderPath(Environment.SpecialFolder.Windows),
      Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
      Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
      Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
      Environment.GetFolderPath(Environment.SpecialFolder.Personal) };
    // Only exact matches are rejected. Subfolders such as Program Files\BELMEREL Brain, the
    // default, pass here.
    if (protectedRoots.Any(x=>!string.IsNullOrEmpty(x) && string.Equals(full, x.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))) throw new IOException("Choose a dedicated BELMEREL Brain folder, not a shared system or personal folder.");
    // Unlike the exact-match list, anything beneath the Windows folder is refused.
    if (full.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows)+"\\", StringComparison.OrdinalIgnoreCase)) throw new IOException("Choose a folder outside the Windows system directory.");
    // Every existing ancestor, up to and including the drive root, is checked for a reparse point.
    for(DirectoryInfo walk=new DirectoryInfo(full);walk!=null;walk=walk.Parent) if(walk.Exists && (walk.Attributes&FileAttributes.ReparsePoint)!=0) throw new IOException("Choose a direct folder path without a directory link.");
    if (Directory.Exists(full) && Directory.EnumerateFileSystemEntries(full).Any()) {
      // A non-empty folder counts as an earlier install only when package.json names
      // "belmerel-brain" and both belmerel-brain.exe and manifest.json exist. Any read or parse
      // error leaves it false.
      bool existingBelmerel=false; try { var package=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(full,"package.json"))); existingBelmerel=Convert.ToString(package["name"])=="belmerel-brain" && File.Exists(Path.Combine(full,"belmerel-brain.exe")) && File.Exists(Path.Combine(full,"manifest.json")); } catch {}
      if (!existingBelmerel) throw new IOException("This folder contains other files. Choose an empty folder or the existing BELMEREL Brain folder.");
    }
    // A path that names an existing file skips the non-empty check, because Directory.Exists is
    // false for it, and is rejected here.
    if (File.Exists(full)) throw new IOException("Choose a folder, not a file.");
    return full;
  }
  async void Install(bool silent) {
    // The await resumes on the UI thread, so Render and the field updates run there. The finish
    // page is shown before the completion is logged.
    try { await Task.Run(()=>InstallWorker(silent)); installing=false; installed=true; resultCode=0; page=4; Render(); Log("installation-complete", new{version=SetupBuild.Version,verified=true}); }
    catch(Exception exception) { installing=false; resultCode=2; page=2; Render(); error.Text=exception.Message; Log("installation-failed", new{message=exception.Message}); }
  }
  /// <summary>
  /// Marshals status text onto the UI thread. In silent runs no handle exists, so the text is
  /// dropped.
  /// </summary>
  void Status(string text) { if(IsHandleCreated) BeginInvoke(new Action(()=>subtitle.Text=text)); }
  void InstallWorker(bool silent) {
    // A fresh GUID folder in temp. With CreateNew below, the worker file cannot already exist.
    workerDirectory=Path.Combine(Path.GetTempPath(),"BELMEREL-Brain-Setup-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(workerDirectory); string worker=Path.Combine(workerDirectory,"BELMEREL-Brain-Install-Worker.exe");
    try {
      Status("Preparing the signed installation package...");
      using(Stream input=Assembly.GetExecutingAssembly().GetManifestResourceStream("BelmerelWorker")) using(FileStream output=new FileStream(worker,FileMode.CreateNew,FileAccess.Write,FileShare.None)) input.CopyTo(output);
      // The extracted copy is hashed from disk, not from the resource stream, so exactly what will
      // be launched is checked.
      if(HashFile(worker)!=SetupBuild.WorkerSha256) throw new IOException("The installation package did not pass its file check.");
      // The open handle shares only reading, so no other handle can open the checked file for
      // writing while the elevated process starts.
      using(FileStream workerLock=new FileStream(worker,FileMode.Open,FileAccess.Read,FileShare.Read)) {
        Status("Waiting for Windows approval, then installing BELMEREL Brain...");
        Log("worker-requested", new{workerSha256=SetupBuild.WorkerSha256, termsSha256=SetupBuild.TermsSha256, context=silent?"explicit-command-line":"interactive-checkbox"});
        // The runas verb through the shell asks Windows for elevation. The worker receives the
        // accepted terms digest and the validated folder after /D=.
        ProcessStartInfo start=new ProcessStartInfo(worker,"/S /TERMS_SHA256="+SetupBuild.TermsSha256+" /D="+installDirectory){UseShellExecute=true,Verb="runas",WindowStyle=ProcessWindowStyle.Hidden,WorkingDirectory=workerDirectory};
        // The wait blocks only this background thread. A nonzero exit stops the install before
        // verification or the receipt.
        using(Process process=Process.Start(start)) { process.WaitForExit(); Log("worker-exited", new{exitCode=process.ExitCode}); if(process.ExitCode!=0) throw new IOException("The installation did not complete (code "+process.ExitCode+"). Your memories remain in your Windows profile."); }
      }
      Status("Checking the installed files...");
      VerifyInstalledFiles(installDirectory);
      WriteReceipt(silent);
      Log("installed-files-verified", new{version=SetupBuild.Version});
    } catch(System.ComponentModel.Win32Exception exception) { if(exception.NativeErrorCode==1223) throw new IOException("Windows approval was cancelled. Nothing new was installed."); throw; }
    finally { try{if(File.Exists(worker))File.Delete(worker);if(Directory.Exists(workerDirectory)&&!Directory.EnumerateFileSystemEntries(workerDirectory).Any())Directory.Delete(workerDirectory);}catch{} }
  }
  static void VerifyInstalledFiles(string root) {
    JavaScriptSerializer serializer=new JavaScriptSerializer();
    // The version must equal SetupBuild.Version exactly. A missing key throws, which also fails the
    // install.
    var package=serializer.Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(root,"package.json"))); if(Convert.ToString(package["version"])!=SetupBuild.Version) throw new IOException("The installed version could not be confirmed.");
    var manifest=serializer.Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(root,"manifest.json")));
    // Each entry needs a "path" and a "sha256". A missing key or a non-list "files" value throws
    // and fails the install.
    foreach(Dictionary<string,object> file in (System.Collections.IEnumerable)manifest["files"]) {
      string path=Path.GetFullPath(Path.Combine(root,Convert.ToString(file["path"]).Replace('/',Path.DirectorySeparatorChar)));
      // Forward slashes are converted and the path resolved first, so an entry such as "../x" that
      // lands outside root is rejected before any hashing.
      if(!path.StartsWith(Path.GetFullPath(root)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase) || HashFile(path)!=Convert.ToString(file["sha256"])) throw new IOException("An installed file did not pass its file check.");
    }
    // Requires the installed license file to be byte-identical to the embedded terms resource that
    // was hashed at startup.
    if(HashFile(Path.Combine(root,"legal","SOFTWARE-LICENSE.txt"))!=SetupBuild.TermsSha256) throw new IOException("The installed license terms do not match the accepted terms.");
  }
  void WriteReceipt(bool silent) {
    // The receipt goes to roaming AppData and replaces any earlier one at the same path.
    string directory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"BELMEREL-Brain-Native"); Directory.CreateDirectory(directory);
    // acceptedAt is the moment of writing, after the file checks, and method records whether
    // acceptance came from the checkbox or from /S.
    var receipt=new { documentId="belmerel-selfhost-license", version=SetupBuild.TermsVersion, sha256=SetupBuild.TermsSha256, acceptedAt=DateTime.UtcNow.ToString("o"), method=silent?"explicit-command-line":"interactive-checkbox", appVersion=SetupBuild.Version, models=new[]{"free","home","enterprise"}, scope="Local installation acknowledgement; not a purchase, marketing consent or proof of a person's legal identity" };
    File.WriteAllText(Path.Combine(directory,"license-terms-acceptance.json"),json.Serialize(receipt),new UTF8Encoding(false));
  }
  static void FocusExistingSetup() {
    // Looks for other processes with this executable's name. The loop stops after the first one
    // that has a main window. Errors from a process that exits meanwhile are ignored.
    foreach(Process process in Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName)) using(process) {
      try { if(process.Id==Process.GetCurrentProcess().Id) continue; IntPtr window=process.MainWindowHandle; if(window==IntPtr.Zero) continue; ShowWindow(window,9); SetForegroundWindow(GetLastActivePopup(window)); break; } catch { }
    }
  }
  [STAThread] static int Main(string[] args) {
    bool owns=false;
    // One instance per user name in the session-local namespace (Mono has no user SID). Other
    // users, or the same user in another session, are not blocked.
    using(Mutex mutex=new Mutex(false, @"Local\BELMEREL-Brain-Setup-"+Environment.UserName)) {
      // Zero timeout: the check never waits. An abandoned mutex from a crashed run counts as
      // owned.
      try { owns=mutex.WaitOne(0); } catch(AbandonedMutexException) { owns=true; }
      // A second setup brings the running one forward and exits with 19.
      if(!owns) { FocusExistingSetup(); return 19; }
      try { return Run(args); } finally { if(owns) mutex.ReleaseMutex(); }
    }
  }
  static int Run(string[] args) {
  // Visual styles are enabled before the constructor runs, because the field initialisers create
  // controls.
  Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
    try {
      BelmerelSetup setup=new BelmerelSetup(args);
      if(args.Any(a=>string.Equals(a,"/S",StringComparison.OrdinalIgnoreCase))) {
        // Silent mode needs the exact terms digest on the command line, or it exits with 18
        // without installing.
        if(Option(args,"/TERMS_SHA256=")!=SetupBuild.TermsSha256) return 18;
        // The silent path skips the form, so the folder is validated here. Any failure reaches the
        // catch below and returns 2.
        setup.installDirectory=ValidateDirectory(setup.installDirectory); setup.InstallWorker(true); return 0;
      }
      Application.Run(setup); return setup.resultCode;
    } catch(Exception exception) { if(!args.Any(a=>string.Equals(a,"/S",StringComparison.OrdinalIgnoreCase))) MessageBox.Show(exception.Message,"BELMEREL Brain Setup",MessageBoxButtons.OK,MessageBoxIcon.Error); return 2; }
  }
}
