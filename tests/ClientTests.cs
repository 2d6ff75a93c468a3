/*
 * Each test starts WeCodexRemote through Client with a fresh data folder, drives its window on the
 * window's own thread, and waits for the texts and control states it expects. SignIn ticks the
 * permission box, fills the three inputs in order as account, password and computer name, then
 * clicks without waiting. The follow-up Shows or PhoneShows call is the only thing that waits for
 * a result. Disposing each client exits from the tray and waits until the agent on port 3211 stops
 * answering.
 */
using System.Windows.Forms;
using Xunit;

public class ClientTests {
  static void SignIn(Client client, string password, string name) {
    // All three inputs are set in one Ui call, because the text boxes belong to the window's
    // thread.
    client.Ui(() => {
      client.Find<CheckBox>("允许已批准的手机控制本机 Codex").Checked = true;
      client.Inputs[0].Text = "alice"; client.Inputs[1].Text = password; client.Inputs[2].Text = name;
    });
    client.Click("登录并连接");
  }

  [Fact]
  public void StartStartsTheAgentAndWaitsForSignIn() {
    using (var client = new Client()) {
      client.Shows("● 中转服务：等待登录");
      client.Shows("● Codex：请用下方兼容启动入口打开");
      Assert.True(Client.AgentAnswers());
      Assert.True(client.Ui(() => client.Form.Visible));
    }
  }

  [Fact]
  public void MinimizedStartLeavesTheWindowHidden() {
    using (var client = new Client("--minimized")) {
      Assert.False(client.Ui(() => client.Form.Visible));
    }
  }

  [Fact]
  public void LoginChecksTheInputsAndLocksThemOnceSignedIn() {
    using (var client = new Client()) {
      // With this box ticked, "short" (5 characters) is refused and "twelve-chars" (exactly 12) is
      // accepted; the other tests leave it unticked and sign in with the six-character "secret".
      client.Ui(() => client.Find<CheckBox>("使用旧远程账号（原用户）").Checked = true);
      SignIn(client, "short", "Desk");
      client.Shows("请输入旧远程账号，密码至少12位。");
      SignIn(client, "twelve-chars", "");
      client.Shows("请填写这台电脑的名称。");
      SignIn(client, "twelve-chars", "Desk");
      client.Shows("当前账号：alice\n电脑名称：Desk");
      client.Shows("中转服务：已连接");
      Assert.All(client.Inputs, input => Assert.False(client.Ui(() => input.Enabled)));
      Assert.True(client.Ui(() => client.Find<Button>("退出账号 / 关闭远程入口").Enabled));
      Assert.False(client.Ui(() => client.Find<Button>("登录并连接").Enabled));
    }
  }

  /// <summary>Waits until the first phone in the list has the status: "已批准" alone also matches a label.</summary>
  static void PhoneShows(Client client, string status) {
    // The status sits in the second column (SubItems[1]). The count check keeps the probe false,
    // rather than throwing, until the agent's request reaches the list.
    Client.Wait(() => client.Ui(() => client.Phones.Items.Count > 0 && client.Phones.Items[0].SubItems[1].Text == status), status);
  }

  [Fact]
  public void PhonesAreApprovedAndRevoked() {
    using (var client = new Client()) {
      SignIn(client, "secret", "Desk");
      client.Shows("当前账号：alice");
      // Posts to the agent's /request route as a phone would, so a pending entry for phone-1
      // appears in the list.
      client.Agent("/request", new { deviceId = "phone-1", name = "Alice's phone" });
      PhoneShows(client, "等待批准");
      client.Ui(() => client.Phones.Items[0].Selected = true);
      client.Click("批准手机");
      PhoneShows(client, "已批准");
      client.Click("撤销授权");
      PhoneShows(client, "已撤销");
      // With nothing selected, the approve click should only show a message.
      client.Ui(() => client.Phones.Items[0].Selected = false);
      client.Click("批准手机");
      client.Shows("请先选择一部手机。");
    }
  }

  [Fact]
  public void LogoutSignsOutAndExitStopsTheAgent() {
    using (var client = new Client()) {
      SignIn(client, "secret", "Desk");
      client.Shows("当前账号：alice");
      client.Click("退出账号 / 关闭远程入口");
      Client.Press(DialogResult.OK);
      client.Shows("● 中转服务：等待登录");
      client.Shows("请登录与手机相同的账号。");
      client.ExitFromTray();
      // ExitFromTray has already waited for Main to return, so the form is disposed by this point.
      Assert.True(client.Form.IsDisposed);
      Client.Wait(() => !Client.AgentAnswers(), "the agent to stop");
    }
  }
}
