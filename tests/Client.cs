using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs WeCodexRemote.exe's Main with a data folder of its own, waits until its agent answers, and
/// drives its window from the test's thread. Dispose exits from the tray, which stops that agent.
/// </summary>
sealed class Client : IDisposable {
  public readonly string Data = Path.Combine(Path.GetTempPath(), "wcr-" + Guid.NewGuid().ToString("N"));
  public readonly Form Form;
  readonly ManualResetEvent closed;

  /// <summary>
  /// Runs a program's Main on a UI thread of its own; the event is set when Main returns. Under Mono
  /// every await of every window goes on through one static control of WindowsFormsSynchronizationContext,
  /// made on the first UI thread: a program that has it point at its own thread keeps its awaits there.
  /// </summary>
  public static ManualResetEvent Run(string program, bool ownAwaits, params object[] args) {
    var done = new ManualResetEvent(false);
    var thread = new Thread(() => {
      try {
        if (ownAwaits) { var control = new Control(); control.CreateControl(); typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static)?.SetValue(null, control); }
        Assembly.Load(program).EntryPoint.Invoke(null, args);
      } finally { done.Set(); }
    });
    thread.SetApartmentState(ApartmentState.STA);
    thread.Start();
    return done;
  }

  public Client(params string[] args) {
    Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
    closed = Run("WeCodexRemote", true, (object)args);
    Form = Wait(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "RemoteForm"), "the window");
    Shows("等待登录");
  }

  public static T Wait<T>(Func<T> probe, string what) {
    for (int i = 0; i < 200; i++) {
      try { T value = probe(); if (value != null && !value.Equals(false)) return value; } catch (InvalidOperationException) { }
      Thread.Sleep(100);
    }
    throw new TimeoutException("waited in vain for " + what);
  }

  /// <summary>Presses the button of the modal box or dialog that opens next.</summary>
  public static void Press(DialogResult result) {
    Form box = Wait(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible), "a dialog");
    box.Invoke(new Action(() => (result == DialogResult.OK ? box.AcceptButton : box.CancelButton).PerformClick()));
  }

  public T Ui<T>(Func<T> action) { return (T)Form.Invoke(action); }
  public void Ui(Action action) { Form.Invoke(action); }

  static IEnumerable<Control> All(Control parent) {
    foreach (Control child in parent.Controls) { yield return child; foreach (Control inner in All(child)) yield return inner; }
  }

  public T Find<T>(string text) where T : Control { return Ui(() => All(Form).OfType<T>().First(c => c.Text == text)); }
  public ListView Phones { get { return Ui(() => All(Form).OfType<ListView>().Single()); } }
  public TextBox[] Inputs { get { return Ui(() => All(Form).OfType<TextBox>().ToArray()); } }
  /// <summary>Clicks without waiting, as a click may open a modal box.</summary>
  public void Click(string button) { Form.BeginInvoke(new Action(() => Find<Button>(button).PerformClick())); }

  /// <summary>Waits until a control shows the text.</summary>
  public void Shows(string text) {
    Wait(() => Ui(() => All(Form).Any(c => c.Text.Contains(text))), text);
  }

  public void ExitFromTray() {
    var tray = (NotifyIcon)Form.GetType().GetField("tray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
    Form.BeginInvoke(new Action(() => tray.ContextMenuStrip.Items[1].PerformClick()));
    Press(DialogResult.OK);
    Assert.True(closed.WaitOne(20000), "the window did not close");
  }

  /// <summary>Calls the agent as the relay or a bridge would, with the token from agent.json.</summary>
  public void Agent(string route, object body) {
    var info = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Data, "WeCodexRemote", "agent.json")));
    using (var web = new WebClient { Encoding = Encoding.UTF8 }) {
      web.Headers[HttpRequestHeader.Authorization] = "Bearer " + info["localToken"];
      web.UploadString("http://127.0.0.1:3211" + route, new JavaScriptSerializer().Serialize(body));
    }
  }

  public static bool AgentAnswers() {
    try { using (var web = new WebClient()) return web.DownloadString("http://127.0.0.1:3211/health") != null; } catch (WebException) { return false; }
  }

  public void Dispose() {
    if (!closed.WaitOne(0)) ExitFromTray();
    Wait(() => !AgentAnswers(), "the agent to stop");
  }
}
