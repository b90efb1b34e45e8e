/*
 * Card tests that need no server, run in test mode. They cover minimising to the ball and
 * restoring, the ball mirroring card data, and the read baseline and collapse state surviving a
 * restart. They also check that stale local server addresses are replaced, that the card is placed
 * by default or from a saved position, and that the autostart registry value is written and
 * removed. A second NewCard within one test reads the config the first card wrote.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace MelvaVik.Tests
{
  public class CardTests : CardTest
  {
    [Fact]
    public void MinimiseShowsTheBallAndClickingTheBallRestoresTheCard()
    {
      TicketCardForm card = NewCard(true);
      // The button text is the minus sign character, not a hyphen, and Find matches text exactly.
      Ui(() => Find<Button>(card, "−").PerformClick());
      FloatingBallForm ball = Ball();
      Assert.False(Ui(() => card.Visible));
      // OnMouseClick is protected, so reflection raises MouseClick as a real left click at (20,
      // 20), inside the circle, would.
      MethodInfo click = typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance);
      Ui(() => click.Invoke(ball, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 20, 20, 0) }));
      Assert.True(Ui(() => card.Visible && !ball.Visible));
    }

    [Fact]
    public void BallFollowsCardData()
    {
      TicketCardForm card = NewCard(true);
      Ui(() => card.RequestMinimize());
      FloatingBallForm ball = Ball();
      Assert.Equal("--", ball.CountText);
      Assert.False(ball.Dot);
      Ui(() => card.SetTestActivity("T1", "10:00"));
      Assert.True(ball.Dot);
      Ui(() => card.SetReadBaseline("T1", "10:00", false));
      Assert.False(ball.Dot);
    }

    [Fact]
    public void ReadStateComesBackAtTheNextStart()
    {
      TicketCardForm card = NewCard(true);
      Ui(() => card.SetReadBaseline("T1", "10:00", true));
      // The second card is built through Program.CreateCard, so it reads read-state.config from
      // the same folder. The same id and time then count as read, and a new id counts as unread.
      TicketCardForm again = NewCard(true);
      Ui(() => again.SetTestActivity("T1", "10:00"));
      Assert.False(again.HasUnread);
      Ui(() => again.SetTestActivity("T2", "10:05"));
      Assert.True(again.HasUnread);
    }

    [Fact]
    public void CollapseIsKeptForTheNextStart()
    {
      TicketCardForm card = NewCard(true);
      Ui(() => Find<Button>(card, "⌄").PerformClick());
      Assert.Contains("collapsed=1", File.ReadAllText(TicketCardForm.ConfigFile));
      TicketCardForm again = NewCard(true);
      // The restarted card shows the expand arrow rather than the collapse arrow; Find throws if
      // no button has that text, so this also proves the collapsed state came back.
      Ui(() => Find<Button>(again, "⌃").PerformClick());
      Assert.Contains("collapsed=0", File.ReadAllText(TicketCardForm.ConfigFile));
    }

    [Theory]
    [InlineData("http://127.0.0.1:8081/", "https://ticket-card.example")]
    [InlineData("http://localhost", "https://ticket-card.example")]
    [InlineData("http://127.0.0.1:8090", "http://127.0.0.1:8090")]
    public void StaleLocalServerIsReplacedByTheDefault(string saved, string used)
    {
      File.WriteAllText(TicketCardForm.ConfigFile, "server=" + saved + "\n");
      TicketCardForm card = NewCard(true);
      Ui(() => Find<Button>(card, "⌄").PerformClick());
      Assert.Contains("server=" + used, File.ReadAllLines(TicketCardForm.ConfigFile));
    }

    [Fact]
    public void SavedPositionComesBackElseTheCardSitsBottomRight()
    {
      TicketCardForm card = NewCard(true);
      // The default places the card 24 pixels in from the working area's right and bottom. For
      // example, a 1920×1040 area and a 300×200 client give (1596, 816).
      Assert.True(Ui(() => card.Location == new Point(Screen.PrimaryScreen.WorkingArea.Right - card.ClientSize.Width - 24,
        Screen.PrimaryScreen.WorkingArea.Bottom - card.ClientSize.Height - 24)));
      File.WriteAllText(TicketCardForm.ConfigFile, "x=100\ny=100\n");
      TicketCardForm again = NewCard(true);
      Assert.Equal(new Point(100, 100), Ui(() => again.Location));
    }

    [Fact]
    public void AutoStartItemWritesAndRemovesTheRunValue()
    {
      const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
      // The value is removed first so the first click starts from no entry; false means a missing
      // value does not throw. This touches the current user's real Run key.
      using (RegistryKey key = Registry.CurrentUser.CreateSubKey(run)) key.DeleteValue("MelvaVik", false);
      TicketCardForm card = NewCard(true);
      ToolStripMenuItem item = Ui(() => card.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().First(i => i.Text == "开机自启"));
      Ui(() => item.PerformClick());
      using (RegistryKey key = Registry.CurrentUser.OpenSubKey(run)) Assert.NotNull(key.GetValue("MelvaVik"));
      Ui(() => item.PerformClick());
      using (RegistryKey key = Registry.CurrentUser.OpenSubKey(run)) Assert.Null(key.GetValue("MelvaVik"));
    }
  }
}
