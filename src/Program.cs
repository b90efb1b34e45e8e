/*
 * Builds the card, gives it the saved read baseline and attaches its floating ball, then runs the
 * card as the main form.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace MelvaVik
{
  internal static class Program
  {
    [STAThread]
    private static void Main()
    {
      Application.Run(CreateCard());
    }

    internal static TicketCardForm CreateCard()
    {
      TicketCardForm card = new TicketCardForm();
      // read-state.config holds "activity=<id>|<at>", written by the card's SaveReadBaseline.
      string readState = Path.Combine(TicketCardForm.ConfigDir, "read-state.config");
      card.LoadReadBaseline(File.Exists(readState) ? File.ReadAllText(readState).Substring("activity=".Length) : null);
      // The ball is not stored. It stays alive through the card's event handlers, which it
      // subscribes to in its constructor.
      new FloatingBallForm(card);
      return card;
    }
  }
}
