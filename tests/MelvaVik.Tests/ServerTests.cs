using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using MelvaVik.Stubs;
using Xunit;

namespace MelvaVik.Tests
{
  /// <summary>
  /// The card's server jobs, against the stand-in ticket server on a free loopback port.
  /// </summary>
  public class ServerTests : CardTest
  {
    private readonly string url;
    private readonly TicketServer server;

    public ServerTests()
    {
      // Port 0 lets the system choose a free port, and the listener is stopped so the server can
      // bind that port.
      TcpListener free = new TcpListener(IPAddress.Loopback, 0);
      free.Start();
      url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
      free.Stop();
      File.WriteAllText(Path.Combine(Dir, "users.txt"), "stu pw student\neng pw engineer\n");
      // The fields are id, student, engineer, state, time, category and title. For stu, T1 and T3
      // are open, T2 at 10:00 is the newest, and T1 is the newest open ticket. For eng, T1, T3 and
      // T4 are open, and T4 at 11:00 is newest overall and newest open.
      File.WriteAllText(Path.Combine(Dir, "tickets.txt"),
        "T1 stu eng open 09:00 账号 无法登录\nT2 stu eng closed 10:00 网络 断网\nT3 stu eng open 08:00 打印 卡纸\nT4 other eng open 11:00 邮箱 已满\n");
      server = new TicketServer(new Uri(url).Port, Dir);
      server.Start();
    }

    /// <summary>
    /// Forms are closed before the server stops.
    /// </summary>
    public override void Dispose()
    {
      base.Dispose();
      server.Stop();
    }

    /// <summary>
    /// GET ignores the body. WebClient throws WebException on a non-success status.
    /// </summary>
    private string Call(string method, string path, string token, string body)
    {
      using (WebClient wc = new WebClient()) {
        wc.Encoding = Encoding.UTF8;
        if (token != null) wc.Headers["X-XJ-Session"] = token;
        return method == "GET" ? wc.DownloadString(url + path) : wc.UploadString(url + path, method, body);
      }
    }

    private string Login(string user)
    {
      string resp = Call("POST", "/api/auth/login", null, "{\"username\":\"" + user + "\",\"password\":\"pw\",\"remember\":true}");
      // If the login fails, the regex does not match and the method returns an empty string.
      return Regex.Match(resp, "\"token\":\"([^\"]*)\"").Groups[1].Value;
    }

    private TicketCardForm Card(string token)
    {
      WriteConfig(url, token);
      TicketCardForm card = NewCard(false);
      WaitFor(() => Ui(() => card.OpenCount) >= 0);
      return card;
    }

    private static Form LoginDialog()
    {
      Form dialog = null;
      WaitFor(() => (dialog = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text.EndsWith("- 登录") && f.Visible))) != null);
      return dialog;
    }

    /// <summary>
    /// Logs in through the dialog, or cancels it when user is null.
    /// </summary>
    private static void Answer(Form dialog, string user)
    {
      Ui(() => {
        // The first text box takes the user name and the second takes the password. Setting
        // DialogResult closes the modal dialog.
        TextBox[] boxes = dialog.Controls.OfType<TextBox>().ToArray();
        boxes[0].Text = user ?? "";
        boxes[1].Text = "pw";
        dialog.DialogResult = user == null ? DialogResult.Cancel : DialogResult.OK;
      });
    }

    /// <summary>
    /// Under Mono, Process.Start of a URL throws Win32Exception where Windows opens the browser.
    /// </summary>
    private static void Browse(Action open)
    {
      try { Ui(open); } catch (Win32Exception) { }
    }

    [Fact]
    public void PollingShowsEachRolesSummary()
    {
      // The expected values trace the data: two open tickets, T2 as the newest activity, and T1's
      // category and title on the card.
      TicketCardForm student = Card(Login("stu"));
      Assert.Equal(2, student.OpenCount);
      Assert.False(student.IsEngineer);
      Assert.Equal("T2", student.ActivityId);
      Assert.Contains("账号 · 无法登录", Texts(student));

      // The engineer sees all three open tickets and T4 as both activity and latest; its status
      // defaults to 上班.
      TicketCardForm engineer = Card(Login("eng"));
      Assert.Equal(3, engineer.OpenCount);
      Assert.True(engineer.IsEngineer);
      Assert.Equal("上班", engineer.EffectiveWorkStatus);
      Assert.Equal("T4", engineer.ActivityId);
      Assert.Contains("邮箱 · 已满", Texts(engineer));
    }

    [Fact]
    public void SessionLostShowsOnTheCardAndTheNewLoginIsKeptForTheNextStart()
    {
      // The server knows no session called "forgotten", so the first poll gets 401 and the card
      // opens the login dialog.
      WriteConfig(url, "forgotten");
      TicketCardForm card = NewCard(false);
      Form dialog = LoginDialog();
      Assert.Contains("会话已失效", Texts(dialog));
      string texts = Texts(card);
      Assert.Contains("失效", texts);
      Assert.Contains("请重新登录", texts);
      Assert.Contains("点击卡片任意位置重新登录", texts);
      Assert.False(Find<Button>(card, "我要提问").Enabled);

      Answer(dialog, "stu");
      WaitFor(() => Ui(() => card.OpenCount) == 2);
      Assert.True(Find<Button>(card, "我要提问").Enabled);
      Assert.True(Find<Button>(card, "打开工单").Enabled);

      // A new card reaches the same count without a dialog, so the new token was written to
      // card.config.
      TicketCardForm again = NewCard(false);
      WaitFor(() => Ui(() => again.OpenCount) == 2);
    }

    [Fact]
    public void ThreeFailedPollsGoOfflineAndOneSuccessComesBack()
    {
      WriteConfig(url, Login("stu"));
      string tickets = Path.Combine(Dir, "tickets.txt");
      // The session still works, but reading tickets.txt now throws inside the server, which
      // answers 500.
      File.Move(tickets, tickets + ".away");
      TicketCardForm card = NewCard(false);
      WaitFor(() => Texts(card).Contains("更新于"));
      Ui(() => card.PollNow());
      Assert.DoesNotContain("无法连接服务器", Texts(card));
      // The first automatic poll is failure one and the next PollNow is failure two, so only this
      // third failure shows the offline text.
      Ui(() => card.PollNow());
      Assert.Contains("无法连接服务器", Texts(card));
      Assert.Contains("连接中…", Texts(card));

      File.Move(tickets + ".away", tickets);
      Ui(() => card.PollNow());
      Assert.DoesNotContain("无法连接服务器", Texts(card));
      Assert.Equal(2, card.OpenCount);
    }

    [Fact]
    public void EngineerStatusChangeReachesTheServerAndComesBack()
    {
      TicketCardForm card = Card(Login("eng"));
      ContextMenuStrip menu = (ContextMenuStrip)typeof(TicketCardForm)
        .GetField("_workStatusMenu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(card);
      Ui(() => menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text == "休息").PerformClick());
      WaitFor(() => Ui(() => card.EffectiveWorkStatus == "休息" && All(card).OfType<Button>().Any(b => b.Text == "休息" && b.Enabled)));
      // The status is kept per user name, so even a new session reads 休息.
      Assert.Contains("\"workStatus\":\"休息\"", Call("GET", "/api/card/summary", Login("eng"), null));
      Ui(() => card.RequestMinimize());
      Assert.Equal(Color.FromArgb(199, 124, 17), Ball().Fill);
    }

    [Fact]
    public void OpeningAsksTheServerForTheRightHandoff()
    {
      TicketCardForm card = Card(Login("stu"));
      Browse(() => card.OpenLatestTicket());
      Browse(() => Find<Button>(card, "我要提问").PerformClick());
      Browse(() => card.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().First(i => i.Text == "打开系统").PerformClick());
      // Each action records one handoff before any browser is launched, so the Win32Exception
      // swallowed by Browse leaves the list intact.
      Assert.Equal(new[] { "T1", "", "" }, server.Handoffs.Values);
    }

    [Fact]
    public void LogoutTellsTheServerAndClearsTheSession()
    {
      string token = Login("stu");
      TicketCardForm card = Card(token);
      Assert.Equal(2, card.OpenCount);
      // LogoutConfirmed does not return while the login dialog is open, so it is posted and the
      // dialog is cancelled from the test thread.
      Post(() => card.LogoutConfirmed());
      Answer(LoginDialog(), null);
      Assert.Equal(-1, Ui(() => card.OpenCount));
      // ReadAllLines with Contains needs the whole line to be "token=", so the saved token is
      // empty.
      Assert.Contains("token=", File.ReadAllLines(TicketCardForm.ConfigFile));
      WebException e = Assert.Throws<WebException>(() => Call("GET", "/api/card/summary", token, null));
      Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)e.Response).StatusCode);
    }
  }
}
