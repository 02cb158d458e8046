/*
 * A small centred waiting window with a label and a marquee bar, which animates without any known
 * amount of progress.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Obromex.PicasaUploader
{
	internal class ProgressForm : Form
	{
		public ProgressForm()
		{
			Text = "Obromex.net";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			// Without a control box there is no close button.
			ControlBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(300, 70);
			Controls.Add(new Label { Text = "Program se načítá, čekejte prosím...", Location = new Point(12, 12), AutoSize = true });
			Controls.Add(new ProgressBar { Style = ProgressBarStyle.Marquee, Location = new Point(12, 38), Size = new Size(276, 20) });
		}
	}
}
