/*
 * A tray-resident window that makes sure a local agent process is running on port 3211, signs that
 * agent into an account, and lets the user approve or revoke phones. On load, EnsureAgent probes
 * the agent, launches the bundled node runtime if the probe fails, and then reads a bearer token
 * from agent.json. Every later request goes through Api using that token. Button handlers run
 * their calls off the UI thread and then call RefreshStatus, which a 2.5-second timer also runs to
 * repaint the labels and the phone list. Closing the window only hides it; the tray's exit item
 * shuts the agent down first.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace WeCodexRemote {
sealed class RemoteForm:Form{
/// <summary>
/// Base is the agent's loopback address: EnsureAgent probes its /health route, and Api also sends
/// it as the Origin header.
/// </summary>
const string Base="http://127.0.0.1:3211";
const string Cloud="https://203.0.113.10";
/// <summary>
/// Folder in which EnsureAgent expects the agent to have written agent.json.
/// </summary>
readonly string data;
/// <summary>
/// token stays empty until EnsureAgent reads it. ready keeps Login and RefreshStatus inert until
/// startup succeeds. refreshing stops timer ticks from overlapping. exiting decides whether
/// FormClosing hides the window or lets it close.
/// </summary>
string token="";bool exiting,refreshing,ready,minimized;
JavaScriptSerializer json=new JavaScriptSerializer();
NotifyIcon tray;System.Windows.Forms.Timer timer;
TextBox username,password,computer,code;CheckBox legacy,allow;Button login,logout,approve,revoke;Label relayLabel,codexLabel,accountLabel,feedback;ListView phones;Panel loginPanel;
public RemoteForm(bool startMinimized){
 data=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"WeCodexRemote");minimized=startMinimized;
 Text="WeCodex Remote · 电脑连接助手 · 0.2.0 r3";Size=new Size(900,700);MinimumSize=new Size(820,650);StartPosition=FormStartPosition.CenterScreen;
 BackColor=Color.FromArgb(244,246,241);Font=new Font("Microsoft YaHei UI",9F);AutoScaleMode=AutoScaleMode.Dpi;
 try{Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);}catch{}
 var header=new Panel{Dock=DockStyle.Top,Height=106,BackColor=Color.FromArgb(23,79,63),Padding=new Padding(28,20,28,15)};var title=new Label{Text="WeCodex Remote",Font=new Font(Font.FontFamily,24,FontStyle.Bold),ForeColor=Color.White,AutoSize=true,Location=new Point(28,18)};var sub=new Label{Text="电脑继续工作，手机随时接力。",ForeColor=Color.FromArgb(207,227,210),AutoSize=true,Location=new Point(30,65)};header.Controls.Add(title);header.Controls.Add(sub);Controls.Add(header);
 var body=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,Padding=new Padding(24),BackColor=BackColor};body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,320));body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));body.RowStyles.Add(new RowStyle(SizeType.Percent,100));Controls.Add(body);body.BringToFront();
 loginPanel=new Panel{Dock=DockStyle.Fill,BackColor=Color.White,Padding=new Padding(20),Margin=new Padding(0,0,16,0)};body.Controls.Add(loginPanel,0,0);
 var loginTitle=new Label{Text="登录 TokenFour 账号",Font=new Font(Font.FontFamily,15,FontStyle.Bold),AutoSize=true,Location=new Point(20,20)};loginPanel.Controls.Add(loginTitle);
 LabelAt(loginPanel,"用户名",20,66);username=Input(loginPanel,20,89,false);LabelAt(loginPanel,"账号密码",20,132);password=Input(loginPanel,20,155,true);LabelAt(loginPanel,"这台电脑的名称",20,198);computer=Input(loginPanel,20,221,false);computer.Text=Environment.MachineName;
 legacy=new CheckBox{Text="使用旧远程账号（原用户）",AutoSize=true,Location=new Point(20,265)};loginPanel.Controls.Add(legacy);
 Label codeLabel=LabelAt(loginPanel,"两步验证码（未开启可留空）",20,291);
 code=Input(loginPanel,20,311,true);code.Text="";
 // Hiding the code box for legacy accounts does not clear it, so Login still sends whatever text
 // is in it.
 legacy.CheckedChanged+=(s,e)=>{code.Visible=codeLabel.Visible=!legacy.Checked;};
 allow=new CheckBox{Text="允许已批准的手机控制本机 Codex",AutoSize=false,Size=new Size(275,38),Location=new Point(20,350)};loginPanel.Controls.Add(allow);
 login=Btn("登录并连接",20,389,260,true);loginPanel.Controls.Add(login);login.Click+=async(s,e)=>await Login();
 // Logout posts an empty JSON object to /logout after confirmation; the button only becomes usable
 // once RefreshStatus sees loggedIn.
 logout=Btn("退出账号 / 关闭远程入口",20,440,260,false);loginPanel.Controls.Add(logout);logout.Enabled=false;logout.Click+=async(s,e)=>{if(MessageBox.Show("退出后此电脑将停止接受新的远程指令。Codex 当前任务仍会继续。","退出账号",MessageBoxButtons.OKCancel)==DialogResult.OK)await RunAction("/logout",new {});};
 var right=new Panel{Dock=DockStyle.Fill,BackColor=Color.White,Padding=new Padding(20)};body.Controls.Add(right,1,0);
 LabelAt(right,"电脑连接状态",20,22,15,true);relayLabel=LabelAt(right,"● 中转服务：正在准备",20,67);codexLabel=LabelAt(right,"● Codex：检查中",20,97);accountLabel=LabelAt(right,"请登录与手机相同的账号。",20,132);accountLabel.MaximumSize=new Size(370,50);
 LabelAt(right,"手机授权",20,194,14,true);LabelAt(right,"仅批准你本人正在使用的手机。",20,228);
 phones=new ListView{Location=new Point(20,260),Size=new Size(414,145),View=View.Details,FullRowSelect=true,HideSelection=false,MultiSelect=false,Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right};phones.Columns.Add("手机名称",240);phones.Columns.Add("授权状态",145);right.Controls.Add(phones);
 approve=Btn("批准手机",20,420,155,true);revoke=Btn("撤销授权",190,420,155,false);right.Controls.Add(approve);right.Controls.Add(revoke);
 // Both buttons act on the device id that RefreshStatus stored in the selected row's Tag.
 approve.Click+=async(s,e)=>await Grant("approved");revoke.Click+=async(s,e)=>await Grant("revoked");feedback=LabelAt(right,"首次连接：手机登录后请求连接，在这里批准。",20,478);feedback.AutoSize=false;feedback.Size=new Size(410,54);feedback.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;feedback.ForeColor=Color.FromArgb(99,119,104);
 // The compatibility launcher is looked up next to this executable, and any start failure shows
 // the reinstall message.
 var tools=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=46,Padding=new Padding(24,5,0,0)};var openMobile=Btn("打开手机工作台",0,0,160,false);openMobile.Click+=(s,e)=>Process.Start("https://mobile-workbench.example/app");tools.Controls.Add(openMobile);var download=Btn("下载与使用说明",0,0,160,false);download.Click+=(s,e)=>Process.Start("https://mobile-workbench.example/#downloads");tools.Controls.Add(download);var compat=Btn("兼容启动 Codex",0,0,160,false);compat.Click+=(s,e)=>{try{Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"CompatibilityLauncher.exe"));}catch{MessageBox.Show("兼容启动程序未找到，请重新安装完整客户端。","WeCodex Remote");}};tools.Controls.Add(compat);Controls.Add(tools);tools.BringToFront();
 // FormClosing cancels and hides unless exiting is set; once it is, the handler stops the timer
 // and removes the tray icon. In Load, Hide is posted with BeginInvoke because the form is still
 // being shown. The timer starts only after EnsureAgent succeeds on a worker thread, and any
 // failure there disables login instead.
 tray=new NotifyIcon{Icon=Icon,Text="WeCodex Remote",Visible=true};var m=new ContextMenuStrip();m.Items.Add("打开连接助手",null,(s,e)=>Restore());m.Items.Add("退出连接助手",null,async(s,e)=>await Exit());tray.ContextMenuStrip=m;tray.DoubleClick+=(s,e)=>Restore();FormClosing+=(s,e)=>{if(!exiting){e.Cancel=true;Hide();tray.ShowBalloonTip(1800,"WeCodex Remote","连接助手继续在后台运行。双击托盘图标可打开。",ToolTipIcon.Info);return;}if(timer!=null)timer.Stop();tray.Visible=false;tray.Dispose();};Load+=async(s,e)=>{if(minimized)BeginInvoke(new Action(Hide));try{await Task.Run(()=>EnsureAgent());ready=true;timer=new System.Windows.Forms.Timer();timer.Interval=2500;timer.Tick+=async(a,b)=>await RefreshStatus();timer.Start();await RefreshStatus();}catch{feedback.Text="本地助手启动失败，请确认程序已完整解压，端口3211未被占用。";login.Enabled=false;}};
}
/// <summary>
/// Returns the label so callers can keep it and change its text later.
/// </summary>
Label LabelAt(Control parent,string text,int x,int y,float size=9,bool bold=false){var l=new Label{Text=text,AutoSize=true,Location=new Point(x,y),Font=new Font(Font.FontFamily,size,bold?FontStyle.Bold:FontStyle.Regular),ForeColor=Color.FromArgb(40,67,50)};parent.Controls.Add(l);return l;}
TextBox Input(Control parent,int x,int y,bool secret){var t=new TextBox{Location=new Point(x,y),Size=new Size(260,30),Font=new Font(Font.FontFamily,11),UseSystemPasswordChar=secret,MaxLength=128};parent.Controls.Add(t);return t;}
/// <summary>
/// Unlike LabelAt and Input, this does not add the button to a parent; every caller adds it itself.
/// </summary>
Button Btn(string text,int x,int y,int width,bool primary){var b=new Button{Text=text,Location=new Point(x,y),Size=new Size(width,36),FlatStyle=FlatStyle.Flat,BackColor=primary?Color.FromArgb(23,79,63):Color.FromArgb(234,240,229),ForeColor=primary?Color.White:Color.FromArgb(23,79,63)};b.FlatAppearance.BorderSize=0;return b;}
void Restore(){Show();WindowState=FormWindowState.Normal;Activate();}
/// <summary>
/// The agent counts as running only if /health answers with a body containing its marker string;
/// otherwise node is started hidden with agent/main.mjs. The method throws when either file is
/// missing. The started process is not waited on, because the polling loop below covers its
/// startup.
/// </summary>
void EnsureAgent(){bool ok=false;try{using(var w=new WebClient())ok=w.DownloadString(Base+"/health").Contains("wecodex-remote-agent");}catch{}if(!ok){string root=AppDomain.CurrentDomain.BaseDirectory;string node=Path.Combine(root,"runtime","node.exe");string agent=Path.Combine(root,"agent","main.mjs");if(!File.Exists(node)||!File.Exists(agent))throw new Exception();var info=new ProcessStartInfo(node,"--disable-warning=ExperimentalWarning \""+agent+"\""){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,WorkingDirectory=root};Process.Start(info);}
 // Polls up to 40 times, 250 ms apart, for about 10 seconds in all. Each try rereads agent.json,
 // takes localToken, and proves it with a /status call; a missing file, a missing key or a
 // rejected token all just sleep and retry. After the 40th failure the method throws, and Load
 // shows the startup error.
 for(int i=0;i<40;i++){try{var info=json.Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(data,"agent.json"),Encoding.UTF8));token=(string)info["localToken"];Api("/status",null);return;}catch{System.Threading.Thread.Sleep(250);}}throw new Exception();}
/// <summary>
/// A null body means GET, and anything else is serialized and POSTed. For an HTTP error that
/// carries a response, the body is parsed for a message field. The inner
/// catch(ApplicationException) rethrows that message past the catch-all, which only swallows parse
/// failures. All other web failures become the generic network message.
/// </summary>
Dictionary<string,object> Api(string route,object body){using(var w=new WebClient()){w.Encoding=Encoding.UTF8;w.Headers[HttpRequestHeader.Authorization]="Bearer "+token;w.Headers["Origin"]=Base;w.Headers[HttpRequestHeader.ContentType]="application/json";try{string text=body==null?w.DownloadString(Base+route):w.UploadString(Base+route,"POST",json.Serialize(body));return json.Deserialize<Dictionary<string,object>>(text);}catch(WebException error){if(error.Response!=null)using(var stream=new StreamReader(error.Response.GetResponseStream()))try{var r=json.Deserialize<Dictionary<string,object>>(stream.ReadToEnd());throw new ApplicationException(r.ContainsKey("message")?(string)r["message"]:"请求未完成。");}catch(ApplicationException){throw;}catch{}throw new ApplicationException("连接未完成，请检查网络和客户端。");}}}
/// <summary>
/// Login requires the allow box to be checked, a non-blank username, and a password of at least 12
/// characters for legacy accounts or 1 otherwise. For example, a legacy password of 11 characters
/// only sets the hint. The button stays disabled after success so that RefreshStatus decides when
/// to re-enable it; after a failure it is re-enabled with the server's message.
/// </summary>
async Task Login(){if(!ready)return;if(!allow.Checked){MessageBox.Show("请先确认允许已批准的手机连接这台电脑。","连接授权");return;}if(password.Text.Length<(legacy.Checked?12:1)||username.Text.Trim().Length==0){feedback.Text=legacy.Checked?"请输入旧远程账号，密码至少12位。":"请输入 TokenFour 用户名和密码。";return;}login.Enabled=false;var payload=new{username=username.Text.Trim(),password=password.Text,name=computer.Text.Trim(),mode=legacy.Checked?"legacy":"tokenfour",invite=code.Text.Trim()};try{await Task.Run(()=>Api("/login",payload));password.Clear();code.Clear();feedback.Text="连接成功。手机登录同一账号，点击请求连接。";await RefreshStatus();}catch(Exception error){feedback.Text=error.Message;login.Enabled=true;}}
/// <summary>
/// Shared path for logout and grant: the call runs off the UI thread, and the status refreshes only
/// if it succeeds. Errors land in feedback rather than a dialog.
/// </summary>
async Task RunAction(string route,object payload){try{await Task.Run(()=>Api(route,payload));feedback.Text="操作已完成。";await RefreshStatus();}catch(Exception error){feedback.Text=error.Message;}}
/// <summary>
/// The id taken from the selected row is sent with the literal status "approved" or "revoked".
/// </summary>
async Task Grant(string status){if(phones.SelectedItems.Count==0){feedback.Text="请先选择一部手机。";return;}string deviceId=(string)phones.SelectedItems[0].Tag;await RunAction("/grant",new{deviceId,status});}
/// <summary>
/// Ticks come every 2.5 s but a call can take longer, so the refreshing flag skips a tick while one
/// is running. A missing clientRevision counts as an older agent, and login stays disabled until it
/// is replaced.
/// </summary>
async Task RefreshStatus(){if(!ready||refreshing)return;refreshing=true;try{var status=await Task.Run(()=>Api("/status",null));bool loggedIn=(bool)status["loggedIn"];bool relay=(bool)status["relayConnected"];bool codex=(bool)status["codexConnected"];relayLabel.Text="● 中转服务："+(loggedIn?(relay?"已连接":"连接中，请检查网络"):"等待登录");string bridgeError=status.ContainsKey("bridgeError")?status["bridgeError"] as string:null;var compat=status.ContainsKey("compatibility")?status["compatibility"] as Dictionary<string,object>:null;codexLabel.Text="● Codex："+(codex?(compat!=null&&(string)compat["mode"]=="managed-app-server"?"同进程实时连接":"旧版实时会话桥接已连接"):(bridgeError=="COMPATIBILITY_SETUP_REQUIRED"?"请用下方兼容启动入口打开":(bridgeError=="PROTOCOL_MISMATCH"?"版本通信不兼容，可只读记录":(bridgeError=="DESKTOP_ACCESS_DENIED"?"权限不一致，请使用同一用户及权限":"实时连接未建立，可尝试只读记录"))));accountLabel.Text=loggedIn?("当前账号："+status["username"]+"\n电脑名称："+status["name"]):"请登录与手机相同的账号。";bool currentClient=status.ContainsKey("clientRevision")&&Convert.ToInt32(status["clientRevision"])>=3;login.Enabled=!loggedIn&&currentClient;logout.Enabled=loggedIn;if(!currentClient)feedback.Text="旧助手仍在运行。请在方便时从托盘退出旧助手，再打开 r3；Codex 可保持运行。";
 // Account fields are locked while logged in, and allow is forced on to match the agent's state.
 username.Enabled=password.Enabled=computer.Enabled=legacy.Enabled=code.Enabled=allow.Enabled=!loggedIn;if(loggedIn)allow.Checked=true;
 // The selected id is saved before the list is cleared so the same phone can be reselected after
 // the rebuild, which would otherwise drop the selection every 2.5 seconds.
 string selected=phones.SelectedItems.Count>0?(string)phones.SelectedItems[0].Tag:null;phones.BeginUpdate();phones.Items.Clear();
 // "pending" and "revoked" show as such, and every other status as approved.
 var grants=status["grants"] as System.Collections.IEnumerable;if(grants!=null)foreach(object row in grants){var item=row as Dictionary<string,object>;var lvi=new ListViewItem((string)item["name"]);lvi.SubItems.Add((string)item["status"]=="pending"?"等待批准":((string)item["status"]=="revoked"?"已撤销":"已批准"));lvi.Tag=(string)item["id"];phones.Items.Add(lvi);if((string)lvi.Tag==selected)lvi.Selected=true;}
 phones.EndUpdate();
 }catch{relayLabel.Text="● 本地助手连接中断";} finally{refreshing=false;}}
/// <summary>
/// exiting is set before Close so FormClosing disposes the tray instead of hiding. A failed
/// /shutdown is ignored, so the window still closes when the agent is unreachable.
/// </summary>
async Task Exit(){if(MessageBox.Show("退出连接助手将断开手机访问。Codex 本身不会关闭。","退出",MessageBoxButtons.OKCancel)!=DialogResult.OK)return;exiting=true;try{await Task.Run(()=>Api("/shutdown",new{}));}catch{}Close();}
}
}
