/*
 * Appends text to a given RichTextBox, with WriteLine adding a trailing newline.
 */
using System.Windows.Forms;

namespace GmailerXP
{
  public class Log
  {
    RichTextBox rtb;

    public Log(RichTextBox rtb)
    {
      this.rtb = rtb;
    }

    public void Write(string text)
    {
      rtb.AppendText(text);
    }

    public void WriteLine(string text)
    {
      rtb.AppendText(text + "\n");
    }
  }
}
