using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal class CodexCompatibilityShim {
  /// <summary>
  /// Codex desktop runs this copy as its command-line tool. shim.json beside it, written by the
  /// launcher, names node, the managed bridge and the launch config that the bridge reads.
  /// </summary>
  private static int Main(string[] args) {
    var shim=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"shim.json")));
    string arguments=Quote((string)shim["proxy"]); foreach(string arg in args) arguments+=" "+Quote(arg);
    // No stream is redirected, so Codex talks to the bridge through this process's own stdio.
    ProcessStartInfo start=new ProcessStartInfo((string)shim["node"],arguments); start.UseShellExecute=false;
    start.EnvironmentVariables["WCR_LAUNCH_CONFIG"]=(string)shim["config"];
    using(Process process=Process.Start(start)) { process.WaitForExit(); return process.ExitCode; }
  }

  /// <summary>
  /// Backslashes are doubled only before a quote or the closing quote, as the command line is
  /// split back into arguments.
  /// </summary>
  private static string Quote(string value) {
    return "\""+Regex.Replace(Regex.Replace(value,"(\\\\*)\"","$1$1\\\""),"(\\\\+)$","$1$1")+"\"";
  }
}
