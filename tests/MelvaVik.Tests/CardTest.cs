/*
 * Base class for the UI tests. One static STA thread with its own message loop hosts every form.
 * Ui and Post marshal work onto that thread through a hidden control. Each test gets a new temp
 * folder as the card's config folder, and Dispose deletes it after closing every open form. Tests
 * run one at a time because the config paths are static and all forms share the one thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelvaVik.Tests
{
  /// <summary>
  /// Runs every form of the tests on one UI thread, with a fresh config folder for each test.
  /// </summary>
  public abstract class CardTest : IDisposable
  {
    private static readonly Control host = StartUiThread();
    protected readonly string Dir = Path.Combine(Path.GetTempPath(), "melvavik-" + Guid.NewGuid().ToString("N"));

    protected CardTest()
    {
      Directory.CreateDirectory(Dir);
      // These paths are static, so every test resets them to its own folder, and a second card in
      // the same test reads what the first one wrote.
      TicketCardForm.ConfigDir = Dir;
      TicketCardForm.ConfigFile = Path.Combine(Dir, "card.config");
    }

    private static Control StartUiThread()
    {
      Control c = null;
      var ready = new ManualResetEvent(false);
      // The control gets its handle on this thread before the loop starts. The event is set only
      // afterwards, so no caller can Invoke before a handle exists.
      var t = new Thread(() => { c = new Control(); c.CreateControl(); ready.Set(); Application.Run(); });
      t.IsBackground = true;
      t.SetApartmentState(ApartmentState.STA);
      t.Start();
      ready.WaitOne();
      return c;
    }

    /// <summary>
    /// Runs f synchronously on the UI thread. Any exception is caught there and thrown again on the
    /// test thread, so assertions and Assert.Throws see it.
    /// </summary>
    protected static T Ui<T>(Func<T> f)
    {
      T result = default(T);
      Exception error = null;
      host.Invoke(new Action(() => { try { result = f(); } catch (Exception e) { error = e; } }));
      if (error != null) throw error;
      return result;
    }

    protected static void Ui(Action a) { Ui(() => { a(); return 0; }); }

    /// <summary>
    /// Returns at once. This is for actions that do not return until a modal dialog they open is
    /// closed.
    /// </summary>
    protected static void Post(Action a) { host.BeginInvoke(a); }

    protected static void WaitFor(Func<bool> condition)
    {
      // Checks up to 200 times, 50 ms apart (about 10 s), then asserts once more, so a timeout
      // fails as an assertion.
      for (int i = 0; i < 200 && !condition(); i++) Thread.Sleep(50);
      Assert.True(condition());
    }

    /// <summary>
    /// Starts a card the way the program does; waits past its first poll, which comes 800 ms
    /// after the start.
    /// </summary>
    protected static TicketCardForm NewCard(bool testMode)
    {
      TicketCardForm card = Ui(() => { TicketCardForm c = Program.CreateCard(); c.TestMode = testMode; c.Show(); return c; });
      Thread.Sleep(1000);
      return card;
    }

    protected static IEnumerable<Control> All(Control c)
    {
      foreach (Control x in c.Controls) { yield return x; foreach (Control y in All(x)) yield return y; }
    }

    protected static string Texts(Control c) { return Ui(() => string.Join("\n", All(c).Select(x => x.Text))); }

    protected static T Find<T>(Control c, string text) where T : Control
    {
      return Ui(() => All(c).OfType<T>().First(x => x.Text == text));
    }

    protected static FloatingBallForm Ball()
    {
      return Ui(() => Application.OpenForms.OfType<FloatingBallForm>().Single(b => b.Visible));
    }

    /// <summary>
    /// Writes card.config as SaveConfig does, the token encrypted for the current user.
    /// </summary>
    protected static void WriteConfig(string server, string token)
    {
      byte[] enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser);
      File.WriteAllText(TicketCardForm.ConfigFile, "server=" + server + "\ntoken=" + Convert.ToBase64String(enc) + "\n");
    }

    public virtual void Dispose()
    {
      Ui(() => {
        // The forms are copied to a list first, because disposing a form removes it from OpenForms
        // while it is being enumerated.
        foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) {
          TicketCardForm card = f as TicketCardForm;
          if (card != null) card.SuspendPolling();
          f.Dispose();
        }
      });
      Directory.Delete(Dir, true);
    }
  }
}
