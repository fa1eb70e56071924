/*
 * Installs a staged release into the folder named on the command line, then hands control back to
 * the launcher. Main checks the arguments and that the updater belongs to that folder. It then
 * shows a small progress window and runs Install on a worker thread. Install holds a lock file for
 * the whole run and verifies the cached release. It waits for Trainer processes under the folder
 * to exit, backs up user data, extracts into a staging folder, moves it into versions, activates
 * it and starts the launcher. Log writes each step to the window and to updater.log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lynx.TrainerUpdates;
static class LynxUpdater {
    const string ProfileName="Lynx Trainer";
    /// <summary>
    /// Shared with Log, which runs on the worker thread and updates the label through the window.
    /// </summary>
    static Form progressWindow;
    static Label progressLabel;
    /// <summary>
    /// Called first in Main, so the later path calls see these switches and can handle paths longer
    /// than the classic limit.
    /// </summary>
    internal static void ConfigureLongPaths() {
        AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling",false);
        AppContext.SetSwitch("Switch.System.IO.BlockLongPaths",false);
    }
    /// <summary>
    /// "C:\a" becomes "\\?\C:\a", "\\srv\share\x" becomes "\\?\UNC\srv\share\x", and an already
    /// prefixed path is returned unchanged.
    /// </summary>
    internal static string LongPath(string path) {
        if(path.StartsWith(@"\\?\",StringComparison.Ordinal)) return path;
        string full=Path.GetFullPath(path);
        // The \\?\ prefix is Windows-only; on other systems the full path is used as it is.
        if(Path.DirectorySeparatorChar!='\\') return full;
        return full.StartsWith(@"\\",StringComparison.Ordinal)? @"\\?\UNC\"+full.Substring(2) : @"\\?\"+full;
    }
    [STAThread]
    static void Main(string[] args) {
        ConfigureLongPaths();
        if(args.Length!=4||args[0]!="--install"||args[2]!="--release"||!Regex.IsMatch(args[3],@"^\d+-\d+\.\d+\.\d+(?:\.\d+)?$")) return;
        var root=Path.GetFullPath(args[1]);
        var invoked=Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
        // When running from root\versions\X, the owning root is two levels up; otherwise it is the
        // updater's own folder.
        var owningRoot=Directory.GetParent(invoked).Name=="versions"?Directory.GetParent(Directory.GetParent(invoked).FullName).FullName:invoked;
        // The requested root must match the owning root, ignoring case and a trailing separator,
        // or the updater exits silently.
        if(!string.Equals(root.TrimEnd(Path.DirectorySeparatorChar),owningRoot,StringComparison.OrdinalIgnoreCase)) return;
        Application.EnableVisualStyles();
        progressWindow=new Form{Text="Lynx Trainer update",ClientSize=new System.Drawing.Size(440,90),FormBorderStyle=FormBorderStyle.FixedDialog,ControlBox=false,StartPosition=FormStartPosition.CenterScreen,BackColor=System.Drawing.Color.FromArgb(8,13,16),UseWaitCursor=true};
        using(progressWindow)
        {
            progressLabel=new Label{Text="Preparing update...",ForeColor=System.Drawing.Color.Gainsboro,Location=new System.Drawing.Point(18,20),Size=new System.Drawing.Size(404,56)};
            progressWindow.Controls.Add(progressLabel);
            // Install catches its own exceptions, so Close runs after every attempt and ends
            // Application.Run.
            progressWindow.Shown+=async delegate{await Task.Run(()=>Install(args,root));progressWindow.Close();};
            Application.Run(progressWindow);
        }
    }

    static void Install(string[] args,string root) {
        // exclusive becomes true once no Trainer process remains, and activated becomes true after
        // Activate. The catch block uses them to decide whether to roll back and relaunch.
        bool exclusive=false;bool activated=false;
        try {
            // FileShare.None makes a second updater on the same root fail here and land in the
            // catch block before touching anything.
            using(new FileStream(Path.Combine(root,"update.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)) {
                var cached=UpdateCore.Read<SignedRelease>(Path.Combine(root,"update-cache",args[3]+".json"));
                var prepared=UpdateCore.Verify(cached,UpdateCore.Config(root),UpdateCore.State(root).HighestSequence,DateTime.UtcNow,true);
                // The release verified from the cache must have the same directory name as the
                // release id given on the command line.
                if(prepared.DirectoryName!=args[3]) throw new InvalidDataException("The staged release differs from the approved release");
                var downloaded=Path.Combine(root,"update-cache",prepared.DirectoryName+".zip");
                Log(root,"Waiting for Trainer windows to close");
                var wait=Stopwatch.StartNew();
                // Polls every 250 ms for up to 3 minutes. A timeout throws while exclusive is
                // still false, so nothing is replaced and the launcher is not restarted.
                while(HasRunningTerminal(root)) {
                    if(wait.Elapsed.TotalMinutes>3) throw new IOException("Trainer is still running. Update cancelled; no files were replaced.");
                    System.Threading.Thread.Sleep(250);
                }
                exclusive=true;
                // The space needed is the user data size plus the unpacked size; checked makes an
                // overflowing sum throw instead of wrapping.
                UpdateCore.RequireFreeSpace(root,checked(UserDataSize(UserDataRoot)+prepared.UnpackedSize));
                Log(root,"Backing up settings and trade history...");
                BackupUserData(root);
                var versions=Path.Combine(root,"versions"); Directory.CreateDirectory(versions);
                var staging=Path.Combine(versions,".staging-"+Guid.NewGuid().ToString("N"));
                Log(root,"Verifying and installing the new version...");
                // Verification is repeated with configuration and state read again after the wait,
                // and this result drives extraction and activation.
                var verified=UpdateCore.Verify(cached,UpdateCore.Config(root),UpdateCore.State(root).HighestSequence,DateTime.UtcNow,true);
                UpdateCore.ExtractVerified(downloaded,staging,verified);
                var destination=Path.Combine(versions,verified.DirectoryName);
                // An existing folder still named by Current or Previous aborts the install. Any
                // other existing folder is moved aside under an .orphan- name, so the staged copy
                // can take its place.
                if(Directory.Exists(destination)) {
                    var state=UpdateCore.State(root);
                    if(state.Current==verified.DirectoryName||state.Previous==verified.DirectoryName) throw new IOException("Version is already referenced by the installation");
                    Directory.Move(destination,Path.Combine(versions,".orphan-"+Guid.NewGuid().ToString("N")));
                }
                // activated is set only after Activate returns, so a failure inside Activate does
                // not trigger Rollback.
                Directory.Move(staging,destination); UpdateCore.Activate(root,verified); activated=true;
                Log(root,"Installed "+verified.Version+"; awaiting startup confirmation");
                StartLauncher(root);
            }
        } catch(Exception exception) {
            Log(root,"Update failed: "+exception.GetType().Name+" "+exception.Message);
            // Failures while rolling back or relaunching are swallowed, so the warning below is
            // still shown.
            try { if(activated) UpdateCore.Rollback(root,"Update failed: "+exception.Message); if(exclusive) StartLauncher(root); } catch {}
            MessageBox.Show("The update was not completed. The previous version is preserved.\n\n"+exception.Message,"Lynx Trainer update",MessageBoxButtons.OK,MessageBoxIcon.Warning);
        }
    }
    internal static bool HasRunningTerminal(string root) {
        // The trailing separator keeps "C:\App" from matching a process under "C:\App2".
        string prefix=root.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        foreach(string name in new[]{"Lynx.Trainer","Lynx.Trainer.Start"})
            foreach(var process in Process.GetProcessesByName(name)) using(process) { try { if(MayBeRunningTerminal(process.Id,prefix)) return true; } catch(InvalidOperationException) {} }
        return false;
    }
    internal static bool MayBeRunningTerminal(int processId,string prefix)
    {
        IntPtr process=OpenProcess(0x1000,false,processId);
        // If the process cannot be opened, it counts as possibly running unless the last error is
        // 87.
        if(process==IntPtr.Zero)return System.Runtime.InteropServices.Marshal.GetLastWin32Error()!=87;
        try
        {
            uint code;
            // A known exit code other than 259 means the process has ended.
            if(GetExitCodeProcess(process,out code)&&code!=259)return false;
            var path=new StringBuilder(32768);int length=path.Capacity;
            // If the image path is readable, only a path under the root counts. Otherwise the exit
            // code is checked again, and an unknown result counts as running.
            return QueryFullProcessImageName(process,0,path,ref length)?path.ToString().StartsWith(prefix,StringComparison.OrdinalIgnoreCase):!(GetExitCodeProcess(process,out code)&&code!=259);
        }
        finally{CloseHandle(process);}
    }
    [System.Runtime.InteropServices.DllImport("kernel32.dll",SetLastError=true)] static extern IntPtr OpenProcess(uint access,bool inheritHandle,int processId);
    [System.Runtime.InteropServices.DllImport("kernel32.dll",SetLastError=true,CharSet=System.Runtime.InteropServices.CharSet.Unicode)] static extern bool QueryFullProcessImageName(IntPtr process,uint flags,System.Text.StringBuilder path,ref int length);
    [System.Runtime.InteropServices.DllImport("kernel32.dll",SetLastError=true)] static extern bool GetExitCodeProcess(IntPtr process,out uint exitCode);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
    static void BackupUserData(string root) {
        // With no user data folder, no backup is made and nothing is logged.
        var source=UserDataRoot; if(!Directory.Exists(source)) return;
        // A UTC timestamp plus a GUID gives each backup its own folder, even for two backups in
        // the same second.
        var destination=Path.Combine(root,"backups",DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N"));
        CopyData(source,destination); Log(root,"User data backup completed");
    }
    static string UserDataRoot=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"AppData","LocalLow","Lynx",ProfileName,"TickTerminalBench");
    /// <summary>
    /// Skips diagnostics just as CopyData does, so the space estimate covers what is actually
    /// copied. It returns 0 for a missing folder.
    /// </summary>
    static long UserDataSize(string directory) {
        directory=LongPath(directory); if(!Directory.Exists(directory)) return 0;
        if((File.GetAttributes(directory)&FileAttributes.ReparsePoint)!=0) throw new IOException("User data contains a directory link");
        long total=0;
        foreach(string file in Directory.GetFiles(directory)) total=checked(total+new FileInfo(file).Length);
        foreach(string child in Directory.GetDirectories(directory)) if(!Path.GetFileName(child).Equals("diagnostics",StringComparison.OrdinalIgnoreCase)) total=checked(total+UserDataSize(child));
        return total;
    }
    /// <summary>
    /// Refuses a link at any level by throwing. Copying never overwrites, so a file already at the
    /// destination also throws.
    /// </summary>
    internal static void CopyData(string source,string destination) {
        source=LongPath(source);destination=LongPath(destination);
        if((File.GetAttributes(source)&FileAttributes.ReparsePoint)!=0) throw new IOException("User data contains a directory link; backup cancelled.");
        Directory.CreateDirectory(destination);
        foreach(string file in Directory.GetFiles(source)) { if((File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0) throw new IOException("User data contains a file link; backup cancelled."); File.Copy(file,Path.Combine(destination,Path.GetFileName(file)),false); }
        foreach(string child in Directory.GetDirectories(source)) {
            string name=Path.GetFileName(child);
            if(name.Equals("diagnostics",StringComparison.OrdinalIgnoreCase)) continue;
            CopyData(child,Path.Combine(destination,name));
        }
    }
    static void StartLauncher(string root) {
        // Runs the launcher from the root, without the shell.
        Process.Start(new ProcessStartInfo(Path.Combine(root,"Lynx.Trainer.Start.exe")){WorkingDirectory=root,UseShellExecute=false});
    }
    static void Log(string root,string text) {
        // Log is called from the worker thread, so the label is changed through BeginInvoke. If
        // the window is not yet shown or is closing, the update is skipped.
        try { if(progressWindow!=null&&progressWindow.IsHandleCreated) progressWindow.BeginInvoke((Action)(()=>progressLabel.Text=text)); } catch(InvalidOperationException) {}
        // Errors writing the log are ignored, so logging never stops an install.
        try { File.AppendAllText(Path.Combine(root,"updater.log"),DateTime.UtcNow.ToString("O")+" "+text+Environment.NewLine); } catch {}
    }
}
