/*
 * Shows a small borderless, always-on-top card that polls a ticket server every minute and
 * displays the open-ticket count, the newest ticket's category and title, and, for engineers, a
 * work-status switch. The session token comes from a login dialog and is stored DPAPI-encrypted in
 * a key=value config file, together with the server address, the collapsed flag and the window
 * position. Poll fills the shared fields, and UpdateDisplay turns them into labels, colours and
 * the unread flag that CardDataChanged subscribers read. Opening a ticket asks the server for a
 * handoff URL, starts it in the browser and records the current activity as read. The timers,
 * buttons and menus call in on the UI thread, while popup refreshes and status changes run on pool
 * threads and marshal Poll back.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace MelvaVik
{
  /// <summary>
  /// Closing by the user only hides this form to the tray; it really exits only after ExitApp sets
  /// forceClose.
  /// </summary>
  public class TicketCardForm : Form
  {
    internal static readonly Color ACCENT = Color.FromArgb(10, 92, 184);    // #0a5cb8 深蓝
    private static readonly Color WARN = Color.FromArgb(199, 124, 17);
    private static readonly Color DANGER = Color.FromArgb(212, 56, 13);
    private static readonly Color ONLINE = Color.FromArgb(30, 142, 78);

    /// <summary>
    /// Both settings files live under the roaming AppData folder: card.config holds the server,
    /// token, collapsed, x and y lines, and read-state.config holds the read baseline.
    /// </summary>
    internal static string ConfigDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelvaVik");
    internal static string ConfigFile = Path.Combine(ConfigDir, "card.config");
    /// <summary>
    /// These are design sizes at 96 DPI and are multiplied by the DPI factor at runtime; at 144 DPI
    /// (factor 1.5) 300×218 becomes 450×327, and the collapsed height of 42 becomes 63.
    /// </summary>
    private const int W_EXPANDED = 300;
    private const int H_EXPANDED = 218;
    private const int H_COLLAPSED = 42;
    private const string APP_NAME = "信捷杯工单";
    /// <summary>
    /// A value under this HKCU Run key makes Windows start the executable at logon for the current
    /// user.
    /// </summary>
    private const string REG_KEY = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string REG_NAME = "MelvaVik";
    private const string ProductionServer = "https://ticket-card.example";

    private Label lblDot, lblTitle, lblCount, lblCountLabel, lblLatest;
    private Panel latestCard;
    private Label lblLatestCaption;
    private Label lblTime;
    private Button btnToggle, btnRefresh, btnSettings, btnMin, btnClose, btnOpen, btnAsk, btnWorkStatus;
    private string _workStatus = "上班";
    private ContextMenuStrip _workStatusMenu;
    /// <summary>
    /// Starts empty so that SyncWorkStatusMenu loops over nothing if it runs before
    /// BuildWorkStatusButton fills the array.
    /// </summary>
    private ToolStripMenuItem[] _workStatusItems = new ToolStripMenuItem[] {};
    /// <summary>
    /// True while a status PUT is in flight; it disables the menu items and blocks a second,
    /// overlapping change.
    /// </summary>
    private bool _changingWorkStatus;
    private System.Windows.Forms.Timer pollTimer;
    private System.Threading.Timer firstPollTimer;
    private NotifyIcon tray;
    private ToolTip toolTip;
    private ContextMenuStrip trayMenu;
    private bool collapsed;
    /// <summary>
    /// Set only by a 401 reply; it switches the card to the "session lost" look until a login or
    /// ClearLocalSession resets it.
    /// </summary>
    private bool sessionDead;
    /// <summary>
    /// Becomes true after three consecutive failed requests that are not 401, or at once on any
    /// other exception; it greys the dot and slows polling.
    /// </summary>
    private bool offline;
    private bool forceClose;
    /// <summary>
    /// Guards RefreshForPopup so that only one background refresh is queued at a time.
    /// </summary>
    private bool polling;
    /// <summary>
    /// Keeps a second login dialog from opening while one is shown, for example when a timer tick
    /// polls with no token during ShowDialog.
    /// </summary>
    private bool loginVisible;
    private int failStreak;
    internal bool TestMode;
    private bool unreadBaselineLoaded;

    /// <summary>
    /// Holds "activityId|activityAt" for the last activity the user opened, and HasUnread compares
    /// against it.
    /// </summary>
    private string unreadBaseline = "";
    private string effectiveWorkStatus = "上班";
    private string serverUrl = ProductionServer;
    private string token = "";
    /// <summary>
    /// -1 means no count yet: before the first successful poll, after logout, or when the reply
    /// lacks openCount. It shows as "--".
    /// </summary>
    private int openCount = -1;
    private string latestTicketId = "";
    private string latestSummary = "";
    /// <summary>
    /// MinValue marks "never polled successfully", which UpdateDisplay uses to choose the
    /// "connecting" layout over a stale one.
    /// </summary>
    private DateTime lastPollOk = DateTime.MinValue;
    private string _role = "";

    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

    /// <summary>
    /// Posting WM_NCLBUTTONDOWN with HTCAPTION makes the OS drag the window as if its caption were
    /// pressed; WM_EXITSIZEMOVE arrives when that move ends.
    /// </summary>
    private const int WM_NCLBUTTONDOWN = 0xA1;
    private const int WM_EXITSIZEMOVE = 0x0232;
    private const int HTCAPTION = 0x2;

    public int OpenCount { get { return openCount; } }
    public string EffectiveWorkStatus { get { return effectiveWorkStatus; } }
    public bool IsEngineer { get { return _role == "engineer"; } }
    public bool HasUnread { get; private set; }
    public string ActivityId { get; private set; }
    public string ActivityAt { get; private set; }

    public event EventHandler CardDataChanged;
    public event EventHandler MinimizeRequested;
    public event EventHandler RestoreRequested;
    public event EventHandler OpenedTicket;
    private void OnCardDataChanged() {
      // Unread needs a loaded baseline and a non-empty activity id. Example: baseline "42|10:05"
      // and a new activity at 10:07 give "42|10:07", which differs, so HasUnread is true.
      HasUnread = unreadBaselineLoaded && !string.IsNullOrEmpty(ActivityId) && ActivityId + "|" + ActivityAt != unreadBaseline;
      EventHandler h = CardDataChanged; if (h != null) h(this, EventArgs.Empty);
    }
    /// <summary>
    /// Marks the given activity as read; with save set it is also written to read-state.config, and
    /// listeners are notified either way.
    /// </summary>
    public void SetReadBaseline(string id, string at, bool save) { unreadBaseline = (id ?? "") + "|" + (at ?? ""); unreadBaselineLoaded = true; if (save) SaveReadBaseline(); OnCardDataChanged(); }
    /// <summary>
    /// Takes the stored value as the baseline exactly as given and compares it with "id|at".
    /// </summary>
    public void LoadReadBaseline(string value) { unreadBaseline = value ?? ""; unreadBaselineLoaded = true; OnCardDataChanged(); }
    public string GetReadBaseline() { return unreadBaseline; }
    /// <summary>
    /// Write errors are ignored; the file holds the single line "activity=" followed by the
    /// baseline.
    /// </summary>
    private void SaveReadBaseline() { try { Directory.CreateDirectory(ConfigDir); File.WriteAllText(Path.Combine(ConfigDir, "read-state.config"), "activity=" + unreadBaseline); } catch {} }
    /// <summary>
    /// The id, summary and session are captured before opening, because opening can show the login
    /// dialog, whose poll replaces them; no activity is marked read when only the dialog showed.
    /// </summary>
    public string ReadLatestTicket() { string id = latestTicketId; string summary = latestSummary; bool signedIn = !sessionDead && !string.IsNullOrEmpty(token); OpenLatestTicket(); if (!string.IsNullOrEmpty(id) && signedIn) SetReadBaseline(ActivityId, ActivityAt, true); return summary; }

    /// <summary>
    /// Feeds activity values without a network poll, for use together with TestMode.
    /// </summary>
    internal void SetTestActivity(string id, string at) { ActivityId = id ?? ""; ActivityAt = at ?? ""; OnCardDataChanged(); }
    /// <summary>
    /// Safe to call from a pool thread, because Poll itself marshals onto the UI thread.
    /// </summary>
    public void PollNow() { Poll(); }
    /// <summary>
    /// A subscriber, if any, handles minimizing; otherwise the card hides itself to the tray.
    /// </summary>
    public void RequestMinimize() {
      EventHandler h = MinimizeRequested;
      if (h != null) h(this, EventArgs.Empty); else HideToTray();
    }
    public void ForceExit() { ExitApp(); }

    /// <summary>
    /// The UI is built in 96-DPI coordinates and then scaled by the DPI factor, after which the
    /// saved config may move the form and set its collapsed state.
    /// </summary>
    public TicketCardForm()
    {
      Text = APP_NAME;
      FormBorderStyle = FormBorderStyle.None;
      StartPosition = FormStartPosition.Manual;
      Icon = FloatingBallForm.LoadAppIcon();
      AutoScaleDimensions = new SizeF(96F, 96F);
      AutoScaleMode = AutoScaleMode.Dpi;
      Font = new Font("Microsoft YaHei UI", 9);
      BackColor = Color.FromArgb(246, 249, 253);
      ShowInTaskbar = false;
      TopMost = true;
      DoubleBuffered = true;

      // The factor is read once before building, so every later layout uses the same screen DPI.
      float dpiScale = CurrentDpiScale();
      ClientSize = new Size(W_EXPANDED, H_EXPANDED);
      UpdateRegion();

      BuildUi();
      // Reset to the design size so that the following Scale multiplies design values.
      ClientSize = new Size(W_EXPANDED, H_EXPANDED);
      // Form.Scale multiplies the bounds of the form and its child controls; at a factor of 1.25
      // the open button's top of 147 becomes about 184.
      Scale(new SizeF(dpiScale, dpiScale));
      lblTitle.AutoSize = false;
      // Set after scaling, in already-scaled pixels; the width of 126 keeps the title clear of the
      // toggle button at x 158.
      lblTitle.Bounds = new Rectangle(Scale(26, dpiScale), Scale(2, dpiScale), Scale(126, dpiScale), Scale(34, dpiScale));
      lblTitle.Font = new Font(lblTitle.Font.FontFamily, lblTitle.Font.Size * 0.94F, lblTitle.Font.Style);
      lblTitle.TextAlign = ContentAlignment.MiddleLeft;
      lblTitle.AutoEllipsis = true;
      // Captured so the code can tell whether LoadConfig set a saved x or y.
      Point unplaced = Location;
      LoadConfig();
      // Passes save=false so that applying the saved state at startup doesn't rewrite the config
      // file.
      ApplyCollapsed(collapsed, false);
      ClientSize = new Size(Scale(W_EXPANDED, CurrentDpiScale()), Scale(CurrentHeight(), CurrentDpiScale()));

      // 默认放在主屏右下角（未保存位置时）
      if (Location == unplaced) {
        Rectangle wa = Screen.PrimaryScreen.WorkingArea;
        // Places the form 24 px from the bottom-right corner; with a 1920×1040 working area at the
        // origin and a 300×218 client area it lands at (1596, 798).
        Location = new Point(wa.Left + wa.Width - ClientSize.Width - 24, wa.Top + wa.Height - ClientSize.Height - 24);
      }
      UpdateRegion();

      // 每 1 分钟轮询；启动后稍候先刷新一次
      pollTimer = new System.Windows.Forms.Timer();
      // The interval is 60 s normally; Poll switches it to 300 s while offline and back after a
      // success.
      pollTimer.Interval = 60000;
      pollTimer.Tick += (s, e) => Poll();
      pollTimer.Start();
      // One-shot thread-pool timer with an infinite period, so it fires once after 800 ms; the field
      // keeps it from being collected before then. BeginInvoke moves the first Poll onto the UI thread.
      firstPollTimer = new System.Threading.Timer(_ => BeginInvoke(new Action(Poll)), null, 800, System.Threading.Timeout.Infinite);
    }

    /// <summary>
    /// Returns an unscaled height, so callers pass it through Scale.
    /// </summary>
    private int CurrentHeight()
    {
      return collapsed ? H_COLLAPSED : H_EXPANDED;
    }

    /// <summary>
    /// The factor is relative to 96 DPI, so 120 DPI gives 1.25; CreateGraphics needs the window
    /// handle.
    /// </summary>
    private float CurrentDpiScale()
    {
      using (Graphics g = CreateGraphics())
        return g.DpiX / 96.0F;
    }

    /// <summary>
    /// Math.Round rounds halves to even, so 218 × 1.25 = 272.5 becomes 272.
    /// </summary>
    private static int Scale(int value, float scale)
    {
      return (int)Math.Round(value * scale);
    }

    /// <summary>
    /// Every bound here is in 96-DPI units, and the constructor scales them afterwards.
    /// </summary>
    private void BuildUi()
    {
      // 标题栏（#edf4fc）
      Panel title = new Panel() { Bounds = new Rectangle(0, 0, W_EXPANDED, 38), BackColor = Color.FromArgb(237, 244, 252) };
      Controls.Add(title);

      lblDot = new Label();
      lblDot.Text = "●";
      lblDot.ForeColor = ONLINE;
      lblDot.Location = new Point(8, 5);
      lblDot.AutoSize = true;
      lblDot.Font = new Font("Segoe UI Symbol", 7);
      title.Controls.Add(lblDot);

      lblTitle = new Label();
      lblTitle.Text = APP_NAME;
      lblTitle.ForeColor = ACCENT;
      lblTitle.Font = new Font(Font.FontFamily, 9, FontStyle.Bold);
      lblTitle.Location = new Point(26, 7);
      lblTitle.AutoSize = true;
      title.Controls.Add(lblTitle);

      // The title buttons sit right to left in 28-px steps: 270, 242, 214, 186 and 158.
      btnClose = MakeTitleBtn("×", W_EXPANDED - 30, title, (s, e) => ExitApp());
      btnMin = MakeTitleBtn("−", 242, title, (s, e) => RequestMinimize());
      btnSettings = MakeTitleBtn("⚙", 214, title, (s, e) => ShowSettingsMenu(btnSettings));
      btnRefresh = MakeTitleBtn("↻", 186, title, (s, e) => Poll());
      btnToggle = MakeTitleBtn("⌄", 158, title, (s, e) => ApplyCollapsed(!collapsed, true));

      // Created before BuildWorkStatusButton, which registers a tooltip on it.
      toolTip = new ToolTip();

      lblCount = new Label();
      lblCount.Text = "--";
      lblCount.Font = new Font(Font.FontFamily, 26, FontStyle.Bold);
      lblCount.ForeColor = ACCENT;
      lblCount.TextAlign = ContentAlignment.MiddleLeft;
      lblCount.Bounds = new Rectangle(18, 43, 44, 49);
      Controls.Add(lblCount);

      lblCountLabel = new Label();
      lblCountLabel.Text = "条未解决";
      lblCountLabel.ForeColor = Color.FromArgb(79, 96, 116);
      lblCountLabel.Font = new Font(Font.FontFamily, 9.5F);
      lblCountLabel.TextAlign = ContentAlignment.MiddleLeft;
      lblCountLabel.Bounds = new Rectangle(64, 56, 100, 28);
      Controls.Add(lblCountLabel);
      BuildWorkStatusButton();

      latestCard = new Panel();
      latestCard.Bounds = new Rectangle(16, 96, W_EXPANDED - 32, 45);
      latestCard.BackColor = Color.White;
      latestCard.Padding = new Padding(10, 0, 8, 0);
      latestCard.Paint += CardBorderPaint;
      Controls.Add(latestCard);

      lblLatestCaption = new Label();
      lblLatestCaption.Text = "最新工单";
      lblLatestCaption.ForeColor = Color.FromArgb(120, 135, 153);
      lblLatestCaption.Font = new Font(Font.FontFamily, 7.5F);
      lblLatestCaption.AutoSize = true;
      lblLatestCaption.Location = new Point(10, 3);
      latestCard.Controls.Add(lblLatestCaption);

      lblLatest = new Label();
      lblLatest.Text = "等待数据…";
      lblLatest.ForeColor = Color.FromArgb(31, 45, 61);
      lblLatest.TextAlign = ContentAlignment.MiddleLeft;
      lblLatest.AutoEllipsis = true;
      lblLatest.Bounds = new Rectangle(10, 18, W_EXPANDED - 54, 19);
      lblLatest.Cursor = Cursors.Hand;
      latestCard.Controls.Add(lblLatest);

      btnOpen = new Button();
      btnOpen.Text = "打开工单  →";
      // The open and ask buttons overlap at x 152; for students UpdateButtons narrows the open
      // button to 132 so that both fit side by side.
      btnOpen.Bounds = new Rectangle(16, 147, W_EXPANDED - 32, 32);
      btnOpen.FlatStyle = FlatStyle.Flat;
      btnOpen.BackColor = ACCENT;
      btnOpen.ForeColor = Color.White;
      btnOpen.Font = new Font(Font.FontFamily, 9, FontStyle.Bold);
      btnOpen.Cursor = Cursors.Hand;
      btnOpen.TabStop = false;
      btnOpen.FlatAppearance.BorderSize = 0;
      btnOpen.FlatAppearance.MouseOverBackColor = Color.FromArgb(8, 79, 159);
      btnOpen.Click += (s, e) => OpenLatestTicket();
      Controls.Add(btnOpen);

      btnAsk = new Button();
      btnAsk.Text = "我要提问";
      btnAsk.Bounds = new Rectangle(152, 147, 132, 32);
      btnAsk.FlatStyle = FlatStyle.Flat;
      btnAsk.BackColor = Color.FromArgb(224, 235, 248);
      btnAsk.ForeColor = ACCENT;
      btnAsk.Font = new Font(Font.FontFamily, 9, FontStyle.Bold);
      btnAsk.Cursor = Cursors.Hand;
      btnAsk.TabStop = false;
      btnAsk.FlatAppearance.BorderSize = 0;
      btnAsk.FlatAppearance.MouseOverBackColor = Color.FromArgb(208, 226, 245);
      btnAsk.Click += (s, e) => OpenNewTicket();
      Controls.Add(btnAsk);

      lblTime = new Label();
      lblTime.Text = "";
      lblTime.ForeColor = Color.FromArgb(139, 151, 167);
      lblTime.Font = new Font(Font.FontFamily, 7.5F);
      lblTime.TextAlign = ContentAlignment.MiddleRight;
      lblTime.Bounds = new Rectangle(W_EXPANDED - 156, 187, 140, 20);
      Controls.Add(lblTime);

      // 拖拽：拖动标题栏
      title.MouseDown += BeginDrag;
      lblDot.MouseDown += BeginDrag;
      lblTitle.MouseDown += BeginDrag;
      title.Cursor = Cursors.SizeAll;
      lblDot.Cursor = Cursors.SizeAll;
      lblTitle.Cursor = Cursors.SizeAll;
      // Needs lblTitle and toolTip, so it must come after both are created.
      UpdateTitle();

      // 卡片点击打开工单
      Click += (s, e) => OpenLatestTicket();
      lblCount.Click += (s, e) => OpenLatestTicket();
      lblLatest.Click += (s, e) => OpenLatestTicket();
      latestCard.Click += (s, e) => OpenLatestTicket();
      lblLatestCaption.Click += (s, e) => OpenLatestTicket();
      latestCard.Cursor = Cursors.Hand;
      lblLatestCaption.Cursor = Cursors.Hand;

      // One menu instance serves the form, its non-button controls, the tray icon and the gear
      // button.
      ContextMenuStrip m = new ContextMenuStrip();
      m.Items.Add("立即刷新", null, (s, e) => Poll());
      m.Items.Add("打开系统", null, (s, e) => OpenSystemHome());
      m.Items.Add("-");
      ToolStripMenuItem autoStartItem = new ToolStripMenuItem("开机自启");
      autoStartItem.CheckOnClick = true;
      // The checked state is read from the registry only once, here; later changes write it
      // through SetAutoStart.
      autoStartItem.Checked = IsAutoStartEnabled();
      autoStartItem.CheckedChanged += (s, e) => SetAutoStart(autoStartItem.Checked);
      m.Items.Add(autoStartItem);
      m.Items.Add("-");
      m.Items.Add("注销登录", null, (s, e) => Logout());
      m.Items.Add("退出", null, (s, e) => ExitApp());
      ContextMenuStrip = m;
      // 非按钮控件共用右键菜单
      foreach (Control c in Controls) {
        if (!(c is Button)) c.ContextMenuStrip = m;
        foreach (Control cc in c.Controls) if (!(cc is Button)) cc.ContextMenuStrip = m;
      }

      tray = new NotifyIcon();
      tray.Icon = FloatingBallForm.LoadAppIcon();
      tray.Text = APP_NAME;
      tray.Visible = true;
      // Keeps the same menu instance so ShowSettingsMenu can drop it below the gear button.
      trayMenu = m;
      tray.ContextMenuStrip = m;
      // 托盘左键单击：请求恢复
      tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) { RequestRestore(); } };
    }

    /// <summary>
    /// The button stays hidden until a poll reports the engineer role, and its menu lists the three
    /// fixed states.
    /// </summary>
    private void BuildWorkStatusButton()
    {
      btnWorkStatus = new Button();
      btnWorkStatus.Text = "上班";
      btnWorkStatus.ForeColor = ONLINE;
      btnWorkStatus.BackColor = Color.White;
      btnWorkStatus.FlatStyle = FlatStyle.Flat;
      btnWorkStatus.Font = new Font(Font.FontFamily, 9, FontStyle.Bold);
      btnWorkStatus.Bounds = new Rectangle(W_EXPANDED - 68, 54, 52, 30);
      btnWorkStatus.Cursor = Cursors.Hand;
      btnWorkStatus.TabStop = false;
      btnWorkStatus.Visible = false;
      btnWorkStatus.TextAlign = ContentAlignment.MiddleCenter;
      btnWorkStatus.FlatAppearance.BorderColor = Color.FromArgb(200, 214, 230);
      btnWorkStatus.FlatAppearance.BorderSize = 1;
      btnWorkStatus.Click += (s, e) => {
        // Synced before showing so the check mark matches the current status.
        SyncWorkStatusMenu();
        _workStatusMenu.Show(btnWorkStatus, new Point(0, btnWorkStatus.Height));
      };
      Controls.Add(btnWorkStatus);
      btnWorkStatus.BringToFront();
      toolTip.SetToolTip(btnWorkStatus, "点击切换上班状态\n到点自动切换；手动保留到下一切换点");

      _workStatusMenu = new ContextMenuStrip();
      _workStatusMenu.ShowImageMargin = false;
      _workStatusMenu.MinimumSize = new Size(52, 0);
      string[] names = {"上班", "下班", "休息"};
      _workStatusItems = new ToolStripMenuItem[names.Length];
      for (int i = 0; i < names.Length; i++) {
        // Copied into a loop-local variable so each click handler captures its own state name.
        string state = names[i];
        _workStatusItems[i] = new ToolStripMenuItem(state);
        _workStatusItems[i].Click += (s, e) => ChangeWorkStatus(state);
        _workStatusMenu.Items.Add(_workStatusItems[i]);
      }
      _workStatusMenu.Items.Add(new ToolStripSeparator());
      _workStatusMenu.Opening += (s, e) => {
        SyncWorkStatusMenu();
        // Matches the menu width to the button so the dropdown lines up under it.
        _workStatusMenu.Width = btnWorkStatus.Width;
      };
    }

    private void SyncWorkStatusMenu()
    {
      foreach (ToolStripMenuItem item in _workStatusItems) {
        item.Checked = item.Text == _workStatus;
        // Items are disabled while a change is running or when there is no live session.
        item.Enabled = !_changingWorkStatus && !sessionDead && !string.IsNullOrEmpty(token);
      }
    }

    /// <summary>
    /// Sends the chosen status with a PUT on a pool thread, takes the status the server replies
    /// with, polls again and finally re-enables the button on the UI thread.
    /// </summary>
    private void ChangeWorkStatus(string next)
    {
      if (_changingWorkStatus || sessionDead || string.IsNullOrEmpty(token)) return;
      // Picking the status already in place does nothing and sends no request.
      if (next == _workStatus) return;
      _changingWorkStatus = true;
      btnWorkStatus.Enabled = false;
      SyncWorkStatusMenu();
      ThreadPool.QueueUserWorkItem(_ => {
        try {
          string resp = HttpPut(serverUrl + "/api/engineer/status",
            "{\"workStatus\":\"" + next + "\"}");
          string sw = ParseString(resp, "workStatus");
          string eff = ParseString(resp, "effectiveWorkStatus");
          // A reply without workStatus counts as a failure and leads to the warning box.
          if (string.IsNullOrEmpty(sw)) throw new Exception("状态更新失败");
          _workStatus = sw;
          // effectiveWorkStatus falls back to the requested status when the server omits it.
          effectiveWorkStatus = string.IsNullOrEmpty(eff) ? sw : eff;
          // 稍候再刷新一次卡片数据
          Thread.Sleep(300);
          // Poll marshals itself onto the UI thread, and its own exceptions are discarded here so
          // they can't show as a status error.
          try { Poll(); } catch {}
        } catch (Exception ex) {
          string msg = ex.Message;
          SafeInvoke(() => {
            MessageBox.Show("状态切换失败：" + msg, APP_NAME,
              MessageBoxButtons.OK, MessageBoxIcon.Warning);
          });
        } finally {
          // Runs after success or failure, so the button never stays disabled.
          SafeInvoke(FinishWorkStatusChange);
        }
      });
    }

    /// <summary>
    /// Invoke blocks the pool thread until the action finishes. Without a live handle the action
    /// runs directly, and if Invoke throws the action is retried on the calling thread, with a
    /// second failure swallowed.
    /// </summary>
    private void SafeInvoke(Action action)
    {
      try { if (IsHandleCreated && !IsDisposed) Invoke(action); else action(); } catch { try { action(); } catch {} }
    }

    private void FinishWorkStatusChange()
    {
      _changingWorkStatus = false;
      btnWorkStatus.Enabled = true;
      UpdateWorkStatusUi();
      SyncWorkStatusMenu();
    }

    /// <summary>
    /// The caller supplies only the x position; every title button is 26×24 at y 7, borderless, and
    /// kept out of tab order.
    /// </summary>
    private Button MakeTitleBtn(string text, int x, Panel parent, EventHandler onClick)
    {
      Button b = new Button();
      b.Text = text;
      b.Bounds = new Rectangle(x, 7, 26, 24);
      b.FlatStyle = FlatStyle.Flat;
      b.BackColor = Color.Transparent;
      b.ForeColor = Color.FromArgb(99, 115, 135);
      b.Font = new Font("Segoe UI Symbol", 9);
      b.Cursor = Cursors.Hand;
      b.TabStop = false;
      b.UseVisualStyleBackColor = false;
      b.FlatAppearance.BorderSize = 0;
      b.FlatAppearance.MouseOverBackColor = Color.FromArgb(214, 228, 247);
      b.Click += onClick;
      parent.Controls.Add(b);
      return b;
    }

    /// <summary>
    /// Draws a 1-px border; one is subtracted because DrawRectangle paints the right and bottom
    /// edges at x + width and y + height.
    /// </summary>
    private static void CardBorderPaint(object sender, PaintEventArgs e)
    {
      Panel panel = (Panel)sender;
      using (Pen pen = new Pen(Color.FromArgb(226, 233, 242)))
        e.Graphics.DrawRectangle(pen, 0, 0, panel.Width - 1, panel.Height - 1);
    }

    /// <summary>
    /// Capture is released first so the synthetic caption press can start the OS move loop.
    /// </summary>
    private void BeginDrag(object sender, MouseEventArgs e)
    {
      if (e.Button != MouseButtons.Left) return;
      ReleaseCapture();
      SendMessage(Handle, WM_NCLBUTTONDOWN, HTCAPTION, 0);
    }

    /// <summary>
    /// Saves the position once the OS move loop ends, so a dragged location survives a restart.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
      base.WndProc(ref m);
      if (m.Msg == WM_EXITSIZEMOVE)
        SaveConfig();
    }

    /// <summary>
    /// When collapsed the title itself carries the status line; when expanded it shows the app
    /// name. The tooltip always has the status and summary. For example, openCount 120 gives "99+
    /// 条未解决".
    /// </summary>
    private void UpdateTitle()
    {
      string n = openCount > 99 ? "99+" : openCount.ToString();
      string line = sessionDead ? "会话失效" : offline ? "离线" : openCount < 0 ? "连接中" : n + " 条未解决";
      lblTitle.Text = collapsed ? line : APP_NAME;
      // The order of precedence is session lost (red), offline (grey), collapsed with more than 3
      // open (amber), and otherwise accent blue.
      lblTitle.ForeColor = sessionDead ? DANGER : offline ? Color.FromArgb(107, 118, 134) : collapsed && openCount > 3 ? WARN : ACCENT;
      string sum = string.IsNullOrEmpty(latestSummary) ? "暂无未解决工单" : latestSummary;
      toolTip.SetToolTip(lblTitle, APP_NAME + "\n" + line + "\n" + sum);
    }

    /// <summary>
    /// Shows the work-status button and appends the status to the tray text only for engineers;
    /// everyone else gets the plain app name.
    /// </summary>
    private void UpdateWorkStatusUi()
    {
      bool engineer = _role == "engineer";
      lblCountLabel.AutoEllipsis = true;
      btnWorkStatus.Visible = engineer;
      btnWorkStatus.Text = effectiveWorkStatus;
      btnWorkStatus.ForeColor = WorkStatusColor(effectiveWorkStatus);
      if (engineer) {
        // Runs after UpdateDisplay has set the dot, so for engineers the status colour replaces
        // the online or offline colour unless the session is lost.
        lblDot.ForeColor = sessionDead ? DANGER : WorkStatusColor(effectiveWorkStatus);
        tray.Text = APP_NAME + " · " + effectiveWorkStatus;
      } else {
        tray.Text = APP_NAME;
      }
    }

    /// <summary>
    /// 上班 green, 休息 amber, anything else grey: the status button, an engineer's dot and the ball.
    /// </summary>
    internal static Color WorkStatusColor(string status)
    {
      return status == "上班" ? ONLINE : status == "休息" ? WARN : Color.FromArgb(107, 118, 134);
    }

    /// <summary>
    /// A left-button release on the form surface saves the config as well as a finished drag does.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e)
    {
      base.OnMouseUp(e);
      if (e.Button == MouseButtons.Left)
        SaveConfig();
    }

    /// <summary>
    /// Resizes between the title-only strip and the full card and hides the body controls when
    /// collapsed; save=false is used at startup.
    /// </summary>
    private void ApplyCollapsed(bool next, bool save)
    {
      collapsed = next;
      // The size comes from the unscaled constants each time, so toggling never compounds any
      // rounding.
      ClientSize = new Size(Scale(W_EXPANDED, CurrentDpiScale()), Scale(CurrentHeight(), CurrentDpiScale()));
      btnToggle.Text = collapsed ? "⌃" : "⌄";
      latestCard.Visible = !collapsed;
      lblCount.Visible = !collapsed;
      lblCountLabel.Visible = !collapsed;
      lblLatest.Visible = !collapsed;
      lblTime.Visible = !collapsed;
      btnOpen.Visible = !collapsed;
      // The ask button exists only for the student role.
      btnAsk.Visible = !collapsed && IsStudentRole();
      btnWorkStatus.Visible = !collapsed && _role == "engineer";
      UpdateButtons();
      UpdateTitle();
      if (save) SaveConfig();
      UpdateRegion();
    }

    /// <summary>
    /// Lays out the open button again in scaled pixels; for students it is narrowed so the ask
    /// button fits beside it.
    /// </summary>
    private void UpdateButtons()
    {
      bool student = IsStudentRole();
      float scale = CurrentDpiScale();
      bool hasOpen = openCount > 0 && !string.IsNullOrEmpty(latestTicketId);
      btnOpen.Bounds = new Rectangle(Scale(16, scale), Scale(147, scale), Scale(student ? 132 : W_EXPANDED - 32, scale), Scale(32, scale));
      // Without an open ticket, non-students see a disabled-looking "no open tickets" text, while
      // students keep "打开工单", which leads to a new ticket.
      btnOpen.Text = hasOpen ? (student ? "打开工单" : "打开工单  →") : (IsStudentRole() ? "打开工单" : "暂无未解决工单");
      btnAsk.Visible = collapsed ? false : student;
    }

    /// <summary>
    /// Clips the window to a rounded rectangle; the arcs use a bounding square of r, so the corner
    /// radius is r/2 (6 px at 96 DPI).
    /// </summary>
    private void UpdateRegion()
    {
      System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
      int r = Scale(12, CurrentDpiScale());
      int w = ClientSize.Width, h = ClientSize.Height;
      path.AddArc(0, 0, r, r, 180, 90);
      path.AddArc(w - r, 0, r, r, 270, 90);
      path.AddArc(w - r, h - r, r, r, 0, 90);
      path.AddArc(0, h - r, r, r, 90, 90);
      path.CloseAllFigures();
      Region = new Region(path);
    }

    private bool IsStudentRole() {
      return _role == "student";
    }

    /// <summary>
    /// Fetches the summary synchronously, updates the shared fields and display, and sorts failures
    /// into session lost, transient failure or offline.
    /// </summary>
    private void Poll()
    {
      // Popup refreshes and status changes call this from pool threads; it runs on the UI thread,
      // which owns the fields and the timer.
      if (InvokeRequired) { Invoke(new Action(Poll)); return; }
      // Test mode only redraws from whatever values were injected.
      if (TestMode) { UpdateDisplay(); return; }
      if (string.IsNullOrEmpty(token))
      {
        // With no token it asks for a login, and a successful login triggers its own poll.
        ShowLoginDialog();
        return;
      }
      try
      {
        // The request runs on the UI thread and has a 10-second timeout, so the card can freeze
        // for that long.
        string json = HttpGet(serverUrl + "/api/card/summary");
        // A missing openCount parses to -1, which shows as "--" rather than zero.
        openCount = ParseInt(json, "openCount");
        _role = ParseString(json, "role");
        ActivityId = ParseString(json, "activityId");
        ActivityAt = ParseString(json, "activityAt");
        // Work status is read only for engineers; other roles keep the previous values.
        if (_role == "engineer") {
          _workStatus = ParseString(json, "workStatus");
          effectiveWorkStatus = ParseString(json, "effectiveWorkStatus");
          if (string.IsNullOrEmpty(_workStatus)) _workStatus = "上班";
          if (string.IsNullOrEmpty(effectiveWorkStatus)) effectiveWorkStatus = _workStatus;
        }
        latestTicketId = ParseLatestId(json);
        latestSummary = ParseLatestSummary(json);
        lastPollOk = DateTime.Now;
        failStreak = 0;
        offline = false;
        sessionDead = false;
        // A success restores the 1-minute interval after an offline period.
        if (pollTimer.Interval != 60000) pollTimer.Interval = 60000;
        UpdateDisplay();
      }
      catch (WebException wex)
      {
        HttpWebResponse resp = wex.Response as HttpWebResponse;
        // Only a 401 means the session is gone; other HTTP errors and timeouts count as transient
        // failures.
        bool unauthorized = resp != null && resp.StatusCode == HttpStatusCode.Unauthorized;
        // The error response is closed so that it doesn't hold its connection.
        if (resp != null) resp.Close();
        if (unauthorized)
        {
          sessionDead = true; offline = false;
          UpdateDisplay();
          ShowLoginDialog("会话已失效，请重新登录");
        }
        else
        {
          failStreak++;
          // For example, the first and second failures keep polling each minute, and the third
          // marks the card offline and slows polling to 5 minutes until a success resets the
          // streak.
          offline = failStreak >= 3;
          pollTimer.Interval = offline ? 300000 : 60000;
          UpdateDisplay();
        }
      }
      catch
      {
        // Any other exception, such as an overflowing number in the reply, marks the card offline
        // at once without touching the streak or the interval.
        offline = true;
        UpdateDisplay();
      }
    }

    /// <summary>
    /// Turns the current fields into labels and colours for one of three cases: session lost, never
    /// connected, or data (possibly stale).
    /// </summary>
    private void UpdateDisplay()
    {
      // Marshalled to the UI thread when called from another thread.
      if (InvokeRequired) { BeginInvoke(new Action(UpdateDisplay)); return; }
      UpdateTitle();
      if (sessionDead) {
        lblDot.ForeColor = DANGER;
        lblCount.Text = "失效"; lblCount.ForeColor = DANGER;
        lblCountLabel.Text = "请重新登录";
        lblLatest.Text = "点击卡片任意位置重新登录";
        btnOpen.Enabled = false;
        btnAsk.Enabled = false;
      } else if (offline && lastPollOk == DateTime.MinValue) {
        lblDot.ForeColor = Color.FromArgb(138, 147, 163);
        lblCount.Text = "--"; lblCountLabel.Text = "连接中…";
        lblLatest.Text = "无法连接服务器";
      } else {
        // Offline after an earlier success keeps the last numbers and only greys the dot.
        if (offline) lblDot.ForeColor = Color.FromArgb(138, 147, 163);
        else lblDot.ForeColor = ONLINE;
        if (openCount < 0) { lblCount.Text = "--"; }
        else {
          // 0 也照常显示
          lblCount.Text = openCount > 99 ? "99+" : openCount.ToString();
          lblCount.ForeColor = openCount > 3 ? WARN : ACCENT;
        }
        // The session-lost and never-connected branches above keep their own label.
        lblCountLabel.Text = _role == "engineer" ? "条未解决 ·" : "条未解决";
        bool hasOpen = openCount > 0 && !string.IsNullOrEmpty(latestTicketId);
        if (openCount == 0) {
          lblLatestCaption.Text = "最新工单";
          lblLatest.Text = "暂无未解决工单"; lblLatest.ForeColor = Color.FromArgb(120, 135, 153);
        } else {
          lblLatestCaption.Text = "最新工单";
          // Long summaries are cut to 22 characters; a 30-character one shows its first 22
          // followed by "…".
          lblLatest.Text = latestSummary.Length > 22 ? latestSummary.Substring(0, 22) + "…" : latestSummary;
          lblLatest.ForeColor = Color.FromArgb(31, 45, 61);
        }
        // The time shown is that of the last successful poll, not of this attempt.
        lblTime.Text = "更新于 " + lastPollOk.ToString("HH:mm");
        // Students may always press open, because with no ticket it creates a new one.
        btnOpen.Enabled = hasOpen || IsStudentRole();
        btnAsk.Enabled = true;
        Cursor cur = hasOpen ? Cursors.Hand : Cursors.Default;
        latestCard.Cursor = cur; lblLatest.Cursor = cur; lblLatestCaption.Cursor = cur;
      }
      // The event is raised last, so subscribers read fully updated fields and HasUnread.
      UpdateButtons();
      UpdateWorkStatusUi();
      OnCardDataChanged();
    }

    /// <summary>
    /// Polls on a pool thread for a popup. Poll's blocking Invoke runs it on the UI thread, so the
    /// flag clears only after the refresh is done.
    /// </summary>
    public void RefreshForPopup()
    {
      if (TestMode || polling) return;
      polling = true;
      ThreadPool.QueueUserWorkItem(_ => {
        try { PollNow(); } finally { polling = false; }
      });
    }

    public bool IsExiting { get { return forceClose; } }

    // 仅停止轮询
    public void SuspendPolling()
    {
      // Only the minute timer is stopped; the one-shot first poll and manual refreshes can still
      // run.
      if (pollTimer != null) pollTimer.Stop();
    }

    public void RestoreVisible()
    {
      RestoreFromTray();
    }

    // 有订阅者时交给订阅者恢复，否则恢复本窗体
    public void RequestRestore()
    {
      // Another window that subscribes takes over restoring; otherwise this card shows itself
      // again.
      EventHandler h = RestoreRequested;
      if (h != null) { h(this, EventArgs.Empty); return; }
      RestoreVisible();
    }

    /// <summary>
    /// With no open ticket, students are sent to a new ticket and others get nothing. Otherwise the
    /// URL is tried in order: handoff, ticket URL, server root. The current activity is then marked
    /// read.
    /// </summary>
    public void OpenLatestTicket()
    {
      if (openCount == 0 || string.IsNullOrEmpty(latestTicketId))
      {
        if (IsStudentRole())
          OpenNewTicket();
        return;
      }
      EventHandler openedHandler = OpenedTicket;
      // OpenedTicket is raised before the session check, so it also fires when only the login
      // dialog follows.
      if (openedHandler != null) openedHandler(this, EventArgs.Empty);
      if (sessionDead || string.IsNullOrEmpty(token)) { ShowLoginDialog(); return; }
      string url = BuildHandoffUrl();
      if (string.IsNullOrEmpty(url)) url = BuildTicketUrl();
      if (string.IsNullOrEmpty(url)) url = serverUrl;
      // If the browser launch fails, the server root is started instead; a failure there
      // propagates to the caller.
      try { Process.Start(url); }
      catch { Process.Start(serverUrl); }
      SetReadBaseline(ActivityId, ActivityAt, true);
    }

    /// <summary>
    /// Asks for a handoff URL with an empty ticket id so the browser opens signed in, and falls
    /// back to the plain server address.
    /// </summary>
    public void OpenSystemHome()
    {
      string url = serverUrl;
      if (!sessionDead && !string.IsNullOrEmpty(token))
      {
        try
        {
          string resp = HttpPost(serverUrl + "/api/card/handoff", "{\"ticketId\":\"\"}");
          string u = ParseString(resp, "url");
          if (!string.IsNullOrEmpty(u)) url = u;
        }
        catch {}
      }
      try { Process.Start(url); } catch {}
    }

    /// <summary>
    /// Returns "" on any failure or missing url, which tells OpenLatestTicket to try the next
    /// option.
    /// </summary>
    private string BuildHandoffUrl()
    {
      try
      {
        string body = "{\"ticketId\":\"" + JsonEscape(latestTicketId ?? "") + "\"}";
        string resp = HttpPost(serverUrl + "/api/card/handoff", body);
        return ParseString(resp, "url");
      }
      catch { return ""; }
    }

    private string BuildTicketUrl()
    {
      try
      {
        // The id is URL-escaped; with no id the plain endpoint is requested.
        string resp = HttpGet(serverUrl + "/api/card/ticket-url" + (!string.IsNullOrEmpty(latestTicketId) ? "?id=" + Uri.EscapeDataString(latestTicketId) : ""));
        return ParseString(resp, "url");
      }
      catch { return ""; }
    }

    private void OpenNewTicket()
    {
      if (sessionDead || string.IsNullOrEmpty(token))
      {
        ShowLoginDialog();
        return;
      }
      try
      {
        string resp = HttpPost(serverUrl + "/api/card/handoff", "{\"ticketId\":\"\"}");
        string url = ParseString(resp, "url");
        if (!string.IsNullOrEmpty(url))
        {
          // Appended with "&", which joins a query string already present in the handoff URL.
          url += "&newTicket=1";
          Process.Start(url);
          return;
        }
      }
      catch {}
      // Reached when the handoff fails or returns no url; a reply here without a url opens
      // nothing, and a failed request opens the server root.
      try
      {
        string resp2 = HttpGet(serverUrl + "/api/card/ticket-url?newTicket=1");
        string url2 = ParseString(resp2, "url");
        if (!string.IsNullOrEmpty(url2))
        {
          Process.Start(url2);
        }
      }
      catch
      {
        Process.Start(serverUrl);
      }
    }

    private void ShowLoginDialog(string msg = null)
    {
      // Always runs on the UI thread, posted asynchronously when called from elsewhere.
      if (InvokeRequired) { BeginInvoke(new Action(() => ShowLoginDialog(msg))); return; }
      // Re-entry is refused: ShowDialog keeps pumping messages, so timer polls with an empty token
      // would otherwise stack dialogs.
      if (loginVisible) return;
      loginVisible = true;
      try
      {
        Form f = new Form();
        try {
          f.Text = APP_NAME + " - 登录";
          f.Width = 320;
          f.Height = 210;
          f.StartPosition = FormStartPosition.CenterScreen;
          f.FormBorderStyle = FormBorderStyle.FixedDialog;
          f.MaximizeBox = false;
          f.MinimizeBox = false;
          f.TopMost = true;

          Label lbl = new Label();
          lbl.Text = msg ?? "请输入系统账户";
          lbl.Left = 16;
          lbl.Top = 12;
          lbl.Width = 280;

          Label lbu = new Label();
          lbu.Text = "账户：";
          lbu.Left = 16; lbu.Top = 42; lbu.Width = 50;

          TextBox txtu = new TextBox();
          txtu.Left = 66; txtu.Top = 40; txtu.Width = 220;

          Label lbp = new Label();
          lbp.Text = "密码：";
          lbp.Left = 16; lbp.Top = 72; lbp.Width = 50;

          TextBox txtp = new TextBox();
          txtp.Left = 66; txtp.Top = 70; txtp.Width = 220; txtp.UseSystemPasswordChar = true;

          Button ok = new Button();
          ok.Text = "登录";
          ok.Left = 130; ok.Top = 110; ok.Width = 75;
          ok.DialogResult = DialogResult.OK;

          Button cancel = new Button();
          cancel.Text = "取消";
          cancel.Left = 212; cancel.Top = 110; cancel.Width = 75;
          cancel.DialogResult = DialogResult.Cancel;

          f.Controls.AddRange(new Control[] { lbl, lbu, txtu, lbp, txtp, ok, cancel });
          f.AcceptButton = ok;
          f.CancelButton = cancel;
          if (f.ShowDialog() == DialogResult.OK)
          {
            try
            {
              // The username is trimmed and the password is sent as typed; both are escaped for
              // the JSON string.
              string body = "{\"username\":\"" + JsonEscape(txtu.Text.Trim()) + "\",\"password\":\"" + JsonEscape(txtp.Text) + "\",\"remember\":true}";
              string resp = HttpPost(serverUrl + "/api/auth/login", body);
              // The old token is replaced even when the reply has none, so a failed login leaves
              // the card signed out.
              token = ParseString(resp, "token");
              if (string.IsNullOrEmpty(token)) throw new Exception("登录失败，请检查账户密码");
              // The encrypted token is saved before polling, so a restart keeps the session.
              SaveConfig();
              sessionDead = false;
              offline = false;
              // Polls while loginVisible is still true, so a 401 here reports the problem without
              // opening a nested dialog.
              Poll();
            }
            catch (Exception ex)
            {
              MessageBox.Show(ex.Message, "登录失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
          }
        } finally {
          f.Dispose();
        }
      }
      finally { loginVisible = false; }
    }

    private string HttpGet(string url)
    {
      // TLS 1.2 is forced process-wide on every call. A non-2xx status makes GetResponse throw a
      // WebException, which callers inspect.
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
      HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
      req.Method = "GET";
      req.Timeout = 10000;
      // The session token travels in this custom header on every request once signed in.
      if (!string.IsNullOrEmpty(token)) req.Headers["X-XJ-Session"] = token;
      using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
      using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
        return sr.ReadToEnd();
    }

    private string HttpPost(string url, string body)
    {
      return HttpJson("POST", url, body);
    }

    private string HttpPut(string url, string body)
    {
      return HttpJson("PUT", url, body);
    }

    /// <summary>
    /// Shared by POST and PUT: it writes the UTF-8 JSON body, then reads the whole reply as text,
    /// with the same header and timeout as HttpGet.
    /// </summary>
    private string HttpJson(string method, string url, string body)
    {
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
      HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
      req.Method = method;
      req.ContentType = "application/json";
      req.Timeout = 10000;
      if (!string.IsNullOrEmpty(token)) req.Headers["X-XJ-Session"] = token;
      byte[] data = Encoding.UTF8.GetBytes(body);
      using (Stream ws = req.GetRequestStream())
        ws.Write(data, 0, data.Length);
      using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
      using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
        return sr.ReadToEnd();
    }

    private string ParseString(string json, string key)
    {
      // Takes the first matching key anywhere in the text, whatever its nesting; the value stops
      // at the next quote and escapes are not decoded. A missing key gives "".
      Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"([^\"]*)\"");
      return m.Success ? m.Groups[1].Value : "";
    }

    private int ParseInt(string json, string key)
    {
      Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*(-?\\d+)");
      // A missing key gives -1; digits too large for int make int.Parse throw an
      // OverflowException.
      return m.Success ? int.Parse(m.Groups[1].Value) : -1;
    }

    private string ParseLatestId(string json)
    {
      // Searches only inside the "latest" object up to its first closing brace, so the id must
      // come before any nested object.
      Match m = Regex.Match(json, "\"latest\"\\s*:\\s*\\{[^}]*\"id\"\\s*:\\s*\"([^\"]*)\"");
      return m.Success ? m.Groups[1].Value : "";
    }

    private string ParseLatestSummary(string json)
    {
      Match mid = Regex.Match(json, "\"latest\"\\s*:\\s*\\{[^}]*\"id\"\\s*:\\s*\"([^\"]*)\"");
      Match m = Regex.Match(json, "\"latest\"\\s*:\\s*\\{[^}]*\"title\"\\s*:\\s*\"([^\"]*)\"");
      Match cat = Regex.Match(json, "\"latest\"\\s*:\\s*\\{[^}]*\"category\"\\s*:\\s*\"([^\"]*)\"");
      // Without a latest id, the placeholder text is returned even when a title exists.
      if (!mid.Success) return "暂无未解决工单，保持关注";
      string title = m.Success ? m.Groups[1].Value : "";
      string category = cat.Success ? cat.Groups[1].Value : "";
      // A missing title or category leaves that side empty, for example "硬件 · " when only the
      // category is present.
      return category + " · " + title;
    }

    private string JsonEscape(string s)
    {
      // Only backslashes and double quotes are escaped before the value goes into hand-built JSON.
      return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    // 旧版单机默认地址（localhost:8081 / 127.0.0.1:8081）—— 视为过时配置
    private static bool IsLegacyLocalServer(string url)
    {
      if (string.IsNullOrEmpty(url)) return true;
      Uri u;
      if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
      if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return false;
      if (u.Host != "localhost" && u.Host != "127.0.0.1") return false;
      // 仅当端口省略，或显式就是旧版参考端口 8081 时才视为过时
      return u.IsDefaultPort || u.Port == 8081;
    }

    /// <summary>
    /// Each line is split at its first '=', so the padding '=' of a base64 token stays in the
    /// value. Any exception stops reading silently and keeps the values already applied.
    /// </summary>
    private void LoadConfig()
    {
      try
      {
        if (!File.Exists(ConfigFile)) return;
        string[] lines = File.ReadAllLines(ConfigFile);
        foreach (var line in lines)
        {
          int sep = line.IndexOf('=');
          if (sep < 0) continue;
          string k = line.Substring(0, sep).Trim(), v = line.Substring(sep + 1).Trim();
          // Trailing slashes are removed because the "/api/..." paths are appended directly.
          if (k == "server") { var s = v.TrimEnd('/'); serverUrl = IsLegacyLocalServer(s) ? ProductionServer : s; }
          else if (k == "token") token = Decrypt(v);
          else if (k == "collapsed") collapsed = v == "1";
          else if (k == "x") Location = new Point(int.Parse(v), Location.Y);
          else if (k == "y") Location = new Point(Location.X, int.Parse(v));
        }
      }
      catch { }
    }

    /// <summary>
    /// Rewrites the whole file each time: on login, the end of a drag, a mouse-up, a collapse
    /// toggle and a session clear. Errors are ignored.
    /// </summary>
    private void SaveConfig()
    {
      try
      {
        Directory.CreateDirectory(ConfigDir);
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("server=" + serverUrl);
        sb.AppendLine("token=" + Encrypt(token));
        sb.AppendLine("collapsed=" + (collapsed ? "1" : "0"));
        sb.AppendLine("x=" + Location.X);
        sb.AppendLine("y=" + Location.Y);
        File.WriteAllText(ConfigFile, sb.ToString());
      }
      catch { }
    }

    /// <summary>
    /// DPAPI with CurrentUser scope means only the same Windows user can decrypt it; if encryption
    /// fails "" is saved, and the session is lost on the next start.
    /// </summary>
    private string Encrypt(string plain)
    {
      if (string.IsNullOrEmpty(plain)) return "";
      try
      {
        byte[] data = Encoding.UTF8.GetBytes(plain);
        byte[] enc = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(enc);
      }
      catch { return ""; }
    }

    /// <summary>
    /// A token that can't be decoded or decrypted becomes "", and the next poll asks for a login.
    /// </summary>
    private string Decrypt(string b64)
    {
      if (string.IsNullOrEmpty(b64)) return "";
      try
      {
        byte[] enc = Convert.FromBase64String(b64);
        byte[] data = ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(data);
      }
      catch { return ""; }
    }

    private void HideToTray()
    {
      Hide();
      // The balloon shows for the 1000 ms requested.
      tray.ShowBalloonTip(1000, APP_NAME, "已最小化到托盘，双击图标恢复", ToolTipIcon.Info);
    }

    private void RestoreFromTray()
    {
      Show();
      WindowState = FormWindowState.Normal;
      Activate();
    }


    /// <summary>
    /// Enabled means the Run value exists at all; its path is not compared.
    /// </summary>
    private bool IsAutoStartEnabled()
    {
      try
      {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REG_KEY))
          return key != null && key.GetValue(REG_NAME) != null;
      }
      catch
      {
        return false;
      }
    }

    private void SetAutoStart(bool enable)
    {
      try
      {
        // If the Run key is missing, key is null and the resulting exception is swallowed with the
        // rest.
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REG_KEY, true))
        {
          if (enable)
            key.SetValue(REG_NAME, Application.ExecutablePath);
          else
            key.DeleteValue(REG_NAME, false);
        }
      }
      catch { }
    }

    private void ShowSettingsMenu(Control anchor)
    {
      trayMenu.Show(anchor, new Point(0, anchor.Height));
    }

    /// <summary>
    /// Setting forceClose first lets OnFormClosing allow the close that Application.Exit starts;
    /// the tray icon is hidden so it doesn't linger.
    /// </summary>
    private void ExitApp()
    {
      forceClose = true;
      tray.Visible = false;
      Application.Exit();
    }

    internal void Logout()
    {
      // Without a live session there is nothing to confirm, so it goes straight to the login
      // dialog.
      if (string.IsNullOrEmpty(token) || sessionDead)
      {
        ShowLoginDialog();
        return;
      }
      DialogResult confirm = MessageBox.Show("确定注销当前账号吗？\n注销后需要重新登录。", APP_NAME, MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
      if (confirm != DialogResult.OK)
        return;
      LogoutConfirmed();
    }

    internal void LogoutConfirmed()
    {
      // The server logout is attempted but not required; local state is cleared either way.
      try { HttpPost(serverUrl + "/api/auth/logout", "{}"); } catch {}
      ClearLocalSession();
      ShowLoginDialog();
    }

    /// <summary>
    /// Returns the card to its never-signed-in state and saves the empty token, so a restart also
    /// asks for a login.
    /// </summary>
    internal void ClearLocalSession()
    {
      token = "";
      sessionDead = false;
      offline = false;
      failStreak = 0;
      openCount = -1;
      latestTicketId = "";
      latestSummary = "";
      _role = "";
      ActivityId = "";
      ActivityAt = "";
      _workStatus = "上班";
      effectiveWorkStatus = "上班";
      SaveConfig();
      btnWorkStatus.Visible = false;
      UpdateDisplay();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
      base.OnFormClosing(e);
      // Only a close by the user is turned into hiding; Application.Exit, shutdown and other
      // reasons close normally.
      if (!forceClose && e.CloseReason == CloseReason.UserClosing)
      {
        e.Cancel = true;
        HideToTray();
      }
    }
  }
}
