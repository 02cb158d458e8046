/*
 * A fixed-size, centred dialog that shows the given text in a read-only, vertically scrolling box
 * and closes with its single OK button.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Obromex.PicasaUploader
{
	internal class NewsForm : Form
	{
		public NewsForm(string description)
		{
			Text = "Novinky v nové verzi";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(420, 300);
			Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(333, 265), Size = new Size(75, 23) };
			Controls.Add(ok);
			Controls.Add(new TextBox { Text = description, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Location = new Point(12, 12), Size = new Size(396, 243) });
			// Making OK both the accept and the cancel button lets Enter and Escape each close the
			// dialog with DialogResult.OK.
			AcceptButton = ok;
			CancelButton = ok;
		}
	}
}
