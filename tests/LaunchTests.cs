/*
 * Tests the compatibility launcher. Each test writes a remembered app into desktop.json so that no
 * file dialog opens, then runs CompatibilityLauncher's Main on a UI thread of its own and answers
 * the box it shows. Stub finds files under the nearest stubs folder above the test directory. In
 * the successful case, the test checks that the launcher copied the shim as codex.exe and pointed
 * launch-config.json at the app's resources\codex.exe. It also checks that shim.json names node,
 * the managed bridge and that config. Stop kills the launched processes afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

public class LaunchTests {
  static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
  static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

  static string Stub(params string[] path) {
    var dir = new DirectoryInfo(Here);
    while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
    return Path.Combine(new[] { dir.FullName, "stubs" }.Concat(path).ToArray());
  }

  /// <summary>Writes desktop.json as the launcher remembers an app, so that no file dialog opens.</summary>
  static string Remember(string data, string app) {
    string root = Path.Combine(data, "WeCodexRemote", "compatibility-launch");
    Directory.CreateDirectory(root);
    File.WriteAllText(Path.Combine(root, "desktop.json"), Json.Serialize(new { path = app, profile = (string)null }));
    return root;
  }

  static Dictionary<string, object> Read(string file) { return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file)); }

  /// <summary>Kills every process of the launch: each one inherits WCR_LAUNCH_CONFIG from the launcher.</summary>
  static void Stop(string root) {
    // Finds the launched processes through each /proc/<pid>/environ. Entries that cannot be read,
    // or whose names do not parse as a pid, throw and are skipped by the catch.
    foreach (string proc in Directory.GetDirectories("/proc")) {
      try { if (File.ReadAllText(Path.Combine(proc, "environ")).Contains("WCR_LAUNCH_CONFIG=" + root)) Process.GetProcessById(int.Parse(Path.GetFileName(proc))).Kill(); } catch (Exception) { }
    }
  }

  [Fact]
  public void LaunchRunsCodexThroughTheShimAndTheClientSeesIt() {
    using (var client = new Client()) {
      client.Shows("● Codex：请用下方兼容启动入口打开");
      string root = Remember(client.Data, Stub("codex", "ChatGPT.exe"));
      // Passing false leaves the shared await control on the running client's thread. The other
      // test has no client, so it passes true.
      var launcher = Client.Run("CompatibilityLauncher", false, null);
      try {
        Client.Press(DialogResult.OK);
        Assert.True(launcher.WaitOne(20000));
        // Each launch makes one folder under root, so Single fails if there are none or several.
        string dir = Directory.GetDirectories(root).Single(), config = Path.Combine(dir, "launch-config.json");
        Assert.Equal(File.ReadAllBytes(Path.Combine(Here, "CodexCompatibilityShim.exe")), File.ReadAllBytes(Path.Combine(dir, "codex.exe")));
        Assert.Equal(Stub("codex", "resources", "codex.exe"), Read(config)["path"]);
        var shim = Read(Path.Combine(dir, "shim.json"));
        Assert.Equal(new object[] { Path.Combine(Here, "runtime", "node.exe"), Path.Combine(Here, "bridge", "managed", "proxy.mjs"), config }, new[] { shim["node"], shim["proxy"], shim["config"] });
        // The client shows the live connection only while the launched processes run; after Stop
        // it goes back to the launch prompt.
        client.Shows("● Codex：同进程实时连接");
      } finally { Stop(root); }
      client.Shows("● Codex：请用下方兼容启动入口打开");
    }
  }

  [Fact]
  public void ARememberedAppWithoutResourcesIsNotStarted() {
    // There is no Client here, so the test sets XDG_DATA_HOME itself. The copied ChatGPT.exe has
    // no resources folder beside it.
    string data = Path.Combine(Path.GetTempPath(), "wcr-" + Guid.NewGuid().ToString("N")), app = Path.Combine(data, "Codex", "ChatGPT.exe");
    Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
    Directory.CreateDirectory(Path.GetDirectoryName(app));
    File.Copy(Stub("codex", "ChatGPT.exe"), app);
    string root = Remember(data, app);
    var launcher = Client.Run("CompatibilityLauncher", true, null);
    // It asks for a complete install instead, and the test declines.
    Client.Press(DialogResult.Cancel);
    Assert.True(launcher.WaitOne(20000));
    // Declining leaves no launch folder under root.
    Assert.Empty(Directory.GetDirectories(root));
  }
}
