/*
 * Finds a desktop Codex installation and starts it with CODEX_CLI_PATH pointing at a copied helper
 * executable. The installation comes from a running ChatGPT or Codex process, a saved record, or a
 * file picker. Main shows a small status window whose Shown handler awaits Run and then closes the
 * window. Run saves the chosen executable and its --user-data-dir profile to desktop.json under
 * LocalApplicationData and derives a per-version folder from a hash. It copies WindowsApps
 * installs into that folder once, writes the JSON files the helper reads, then launches the app.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Drawing;
using System.Windows.Forms;

internal class CompatibilityLauncher {
  /// <summary>
  /// CommandLineToArgvW splits a command line by Windows argument rules and returns a block that
  /// must be released with LocalFree, which Profile does in its finally block.
  /// </summary>
  [DllImport("shell32.dll", SetLastError=true)]
  private static extern IntPtr CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)] string command, out int count);
  [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr value);

  [STAThread]
  private static void Main() {
    Application.EnableVisualStyles();
    bool createdNew;
    // The Local mutex name is per session, so a second launcher in the same session returns at
    // once without showing a window.
    using (Mutex once = new Mutex(true, "Local\\WeCodexCompatibilityLauncher", out createdNew)) {
      if (!createdNew) return;
      Form form=new Form{Text="WeCodex Remote · 兼容启动",Width=480,Height=150,StartPosition=FormStartPosition.CenterScreen,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false};
      Label label=new Label{Dock=DockStyle.Fill,Text="正在检查 Codex…",TextAlign=ContentAlignment.MiddleCenter};
      form.Controls.Add(label);
      // Any exception from Run becomes one generic message box, and the finally block always
      // closes the form, which ends Application.Run and the program.
      form.Shown += async delegate {
        try { await Run(label); } catch { MessageBox.Show("兼容启动未完成。请确认所选 Codex 安装完整、目录可访问，并在任务结束后手动退出 Codex 再试。", "WeCodex Remote"); }
        finally { form.Close(); }
      };
      Application.Run(form);
    }
  }

  private static JavaScriptSerializer Json = new JavaScriptSerializer();
  /// <summary>
  /// An executable counts only if it exists and its folder holds resources\codex.exe and
  /// resources\app.asar; null or empty input returns false before any Path call.
  /// </summary>
  private static bool Valid(string app) {
    return !String.IsNullOrEmpty(app) && File.Exists(app)
      && File.Exists(Path.Combine(Path.GetDirectoryName(app), "resources", "codex.exe"))
      && File.Exists(Path.Combine(Path.GetDirectoryName(app), "resources", "app.asar"));
  }

  /// <summary>
  /// Any WMI failure or missing value yields an empty string, so callers can use Contains without a
  /// null check.
  /// </summary>
  private static string Command(Process process) {
    try {
      using (ManagementObjectSearcher searcher=new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId="+process.Id))
      foreach (ManagementObject item in searcher.Get()) return item["CommandLine"] as string ?? "";
    } catch { }
    return "";
  }

  /// <summary>
  /// The loop skips argv[0] and accepts both "--user-data-dir=X" and "--user-data-dir X". For
  /// "--user-data-dir=C:\p", Substring(16) drops the 16-character prefix and gives C:\p. The result
  /// is null if the flag is absent or parsing fails.
  /// </summary>
  private static string Profile(string command) {
    int count; IntPtr args=CommandLineToArgvW(command,out count); if (args==IntPtr.Zero) return null;
    try {
      for(int i=1;i<count;i++) {
        string value=Marshal.PtrToStringUni(Marshal.ReadIntPtr(args,i*IntPtr.Size));
        if (value.StartsWith("--user-data-dir=",StringComparison.Ordinal)) return value.Substring(16);
        if (value=="--user-data-dir" && i+1<count) return Marshal.PtrToStringUni(Marshal.ReadIntPtr(args,(i+1)*IntPtr.Size));
      }
    } finally { LocalFree(args); }
    return null;
  }

  /// <summary>
  /// Trailing backslashes are trimmed because a backslash before the closing quote would escape it,
  /// and embedded quotes are removed, so C:\p\ becomes "C:\p".
  /// </summary>
  private static string Quote(string value) { return "\""+value.TrimEnd('\\').Replace("\"","")+"\""; }

  private static void Write(string file,object value) { File.WriteAllText(file,Json.Serialize(value),new UTF8Encoding(false)); }

  private static async Task Run(Label label) {
    string helper=AppDomain.CurrentDomain.BaseDirectory;
    string root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"WeCodexRemote","compatibility-launch");
    Directory.CreateDirectory(root);
    string info=Path.Combine(root,"desktop.json");
    string app=null,profile=null;
    // A corrupt record or one missing a key leaves app and profile null, and the swallowed
    // exception lets the flow continue to detection or the picker.
    if (File.Exists(info)) {
      try { var old=Json.Deserialize<System.Collections.Generic.Dictionary<string,object>>(File.ReadAllText(info)); app=old["path"] as string; profile=old["profile"] as string; } catch { }
    }

    bool running=false;
    foreach(string name in new[] {"ChatGPT","Codex"})
    foreach(Process process in Process.GetProcessesByName(name)) {
      try {
        string path=process.MainModule.FileName; if(!Valid(path)) continue;
        // Command lines with --type= are skipped so only main processes count; an inaccessible
        // MainModule throws and that process is skipped.
        string command=Command(process); if(command.Contains("--type=")) continue; running=true;
        // Processes running from the launcher's own copy under root set running but leave the
        // record pointing at the original install.
        if (!path.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) { app=path; profile=Profile(command); Write(info,new { path=app,profile=profile }); }
      } catch { }
    }
    // A running instance is never stopped; its location is saved and the launcher exits.
    if(running) { MessageBox.Show("已记住当前 Codex 的位置。请等当前任务结束，手动退出 Codex 后，再点击“兼容启动 Codex”。不会关闭正在运行的任务。","WeCodex Remote"); return; }
    if (!Valid(app)) {
      using (OpenFileDialog dialog=new OpenFileDialog{Title="选择你使用的 Codex 桌面程序（ChatGPT.exe 或 Codex.exe）",Filter="Codex 桌面程序|ChatGPT.exe;Codex.exe",CheckFileExists=true}) {
        if(dialog.ShowDialog()!=DialogResult.OK) return;
        // Profile is cleared because the saved profile may belong to a different install.
        app=dialog.FileName; profile=null;
      }
    }
    if(!Valid(app)) { MessageBox.Show("请选择完整安装目录中的桌面程序，而不是 resources 中的命令行程序。","WeCodex Remote"); return; }
    string chatgpt=Path.Combine(Path.GetDirectoryName(app),"ChatGPT.exe"); if(File.Exists(chatgpt)) app=chatgpt; Write(info,new { path=app,profile=profile });

    string resources=Path.Combine(Path.GetDirectoryName(app),"resources");
    string pathCli=Path.Combine(resources,"codex.exe");
    // The fingerprint is the first 16 hex digits of a SHA-256 over the path and the write times of
    // codex.exe and app.asar. Updating either file changes the folder, so an old copy is not
    // reused.
    string fingerprint; using(SHA256 sha=SHA256.Create()) fingerprint=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(app+"|"+File.GetLastWriteTimeUtc(pathCli).Ticks+"|"+File.GetLastWriteTimeUtc(Path.Combine(resources,"app.asar")).Ticks))).Replace("-","").Substring(0,16);
    string versionDir=Path.Combine(root,fingerprint); Directory.CreateDirectory(versionDir);
    if (app.IndexOf("\\WindowsApps\\",StringComparison.OrdinalIgnoreCase)>=0) {
      string copy=Path.Combine(versionDir,"desktop"),marker=Path.Combine(versionDir,"desktop.ready");
      // The marker is written only after every file is copied, so an interrupted copy is redone
      // next run, overwriting partial files.
      if(!File.Exists(marker)) {
        if(MessageBox.Show("商店安装目录不能直接注入兼容启动环境。此入口会在本机保留一份当前版本的完整副本（约 2GB），不修改原安装。后续通过此入口使用副本；首次可能需要重新登录桌面应用。是否继续？","准备兼容启动",MessageBoxButtons.OKCancel)!=DialogResult.OK) return;
        label.Text="正在准备本机兼容副本，请稍候…";
        string source=Path.GetDirectoryName(app);
        await Task.Run(delegate {
          string[] files=Directory.GetFiles(source,"*",SearchOption.AllDirectories);
          long size=0; foreach(string file in files) size+=new FileInfo(file).Length;
          // The target drive needs the total size plus 200 MiB free, otherwise an IOException
          // reaches Main's message box.
          if(new DriveInfo(Path.GetPathRoot(copy)).AvailableFreeSpace < size+200L*1024*1024) throw new IOException();
          foreach(string file in files) {
            if((File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0) throw new IOException();
            // The relative path is the source path minus the source folder and its separator.
            string target=Path.Combine(copy,file.Substring(source.Length+1));
            Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(file,target,true);
          }
          File.WriteAllText(marker,"complete");
        });
      }
      // After copying, both the app and the real CLI point into the copy, while the saved record
      // still names the original.
      app=Path.Combine(copy,Path.GetFileName(app)); pathCli=Path.Combine(copy,"resources","codex.exe");
    }

    label.Text="正在启动 Codex…";
    // The helper is copied on every launch; launch-config.json holds the real CLI path, and
    // shim.json holds the node runtime, proxy script and config paths.
    string shim=Path.Combine(versionDir,"codex.exe"); File.Copy(Path.Combine(helper,"CodexCompatibilityShim.exe"),shim,true);
    string config=Path.Combine(versionDir,"launch-config.json");
    Write(config,new { path=pathCli });
    Write(Path.Combine(versionDir,"shim.json"),new { node=Path.Combine(helper,"runtime","node.exe"), proxy=Path.Combine(helper,"bridge","managed","proxy.mjs"), config=config });
    // UseShellExecute must be false for the EnvironmentVariables assignments below to apply.
    ProcessStartInfo start=new ProcessStartInfo(app); start.UseShellExecute=false; start.WorkingDirectory=Path.GetDirectoryName(app);
    if(!String.IsNullOrEmpty(profile)) start.Arguments="--user-data-dir="+Quote(profile);
    start.EnvironmentVariables["CODEX_CLI_PATH"]=shim;
    start.EnvironmentVariables["WCR_LAUNCH_CONFIG"]=config;
    using(Process process=Process.Start(start)) {
      // Only a nonzero exit within 1.5 seconds counts as failure; a process still running or
      // exiting with 0 is treated as launched.
      await Task.Delay(1500); if(process.HasExited && process.ExitCode!=0) throw new IOException();
    }
    MessageBox.Show("已发起兼容启动。等待助手显示“同进程实时连接”，再在 Codex 中打开要控制的聊天。以后请通过此入口启动。升级后会重新检测接口；如果提示不兼容，记录仍可只读查看。","WeCodex Remote");
  }
}
