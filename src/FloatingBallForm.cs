/*
 * A round, always-on-top window that takes the card's place while the card is minimised. It copies
 * the card's open count, unread flag and colour into its fields whenever the card reports new
 * data, and paints them. A left click hands control back to the card. The card's event handlers
 * capture the ball, and they are all that keep it alive.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MelvaVik
{
  /// <summary>
  /// The small round ball that stands in for the card while the card is minimised.
  /// </summary>
  public class FloatingBallForm : Form
  {
    private const int SIZE = 48;
    private readonly TicketCardForm card;
    /// <summary>
    /// These are set only by UpdateFromCard and read by OnPaint; they are internal so tests can
    /// check them.
    /// </summary>
    internal string CountText;
    internal Color Fill;
    internal bool Dot;

    public static Icon LoadAppIcon()
    {
      // A blank placeholder icon embedded in the program.
      using (var s = typeof(FloatingBallForm).Assembly.GetManifestResourceStream("MelvaVik.app.ico"))
        return new Icon(s);
    }

    public FloatingBallForm(TicketCardForm card)
    {
      this.card = card;
      Text = card.Text;
      Icon = LoadAppIcon();
      FormBorderStyle = FormBorderStyle.None;
      StartPosition = FormStartPosition.Manual;
      ShowInTaskbar = false;
      TopMost = true;
      DoubleBuffered = true;
      Font = new Font("Microsoft YaHei UI", 10, FontStyle.Bold);
      ClientSize = new Size(SIZE, SIZE);
      GraphicsPath path = new GraphicsPath();
      path.AddEllipse(0, 0, SIZE, SIZE);
      // The window's shape is the circle itself, so the corners outside it are not part of the
      // form.
      Region = new Region(path);
      Cursor = Cursors.Hand;

      card.MinimizeRequested += (s, e) => {
        // The card is hidden before the ball appears. For example, a card with Right 1000 and Top
        // 500 puts the ball at (952, 500), with its right edge on the card's right edge.
        card.Hide();
        // 显示在卡片原来的右上角
        Location = new Point(card.Right - SIZE, card.Top);
        Show();
      };
      card.RestoreRequested += (s, e) => RestoreCard();
      card.CardDataChanged += (s, e) => UpdateFromCard();
      MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) RestoreCard(); };
      // Running this once here gives CountText and Fill values before the first paint.
      UpdateFromCard();
    }

    private void RestoreCard()
    {
      Hide();
      card.RestoreVisible();
    }

    private void UpdateFromCard()
    {
      int n = card.OpenCount;
      // Any negative count shows "--", 150 shows "99+", and 7 shows "7".
      CountText = n < 0 ? "--" : n > 99 ? "99+" : n.ToString();
      Dot = card.HasUnread;
      // Engineers see their work status as the card's status button colours it.
      Fill = card.IsEngineer ? TicketCardForm.WorkStatusColor(card.EffectiveWorkStatus) : TicketCardForm.ACCENT;
      Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      base.OnPaint(e);
      e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
      // Filling to SIZE - 1 keeps the anti-aliased edge inside the 48-pixel client area.
      using (Brush b = new SolidBrush(Fill))
        e.Graphics.FillEllipse(b, 0, 0, SIZE - 1, SIZE - 1);
      TextRenderer.DrawText(e.Graphics, CountText, Font, ClientRectangle, Color.White,
        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
      // The dot is 10 pixels across, spanning x 33 to 43 and y 3 to 13, inside the circle's upper
      // right.
      if (Dot)
        e.Graphics.FillEllipse(Brushes.Red, SIZE - 15, 3, 10, 10);
    }
  }
}
