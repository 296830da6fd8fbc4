/*
 * Builds a small fixed dialog, centred on screen, that shows the program's name and closes from
 * its one button.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TrayTest
{
	/// <summary>
	/// The About window: names the program and closes from its own button.
	/// </summary>
	class About : Form
	{
		public About()
		{
			this.Text = "About Olive";
			this.ClientSize = new Size(260, 100);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.StartPosition = FormStartPosition.CenterScreen;

			Label label = new Label() { Text = "Olive P2P Proxy", Location = new Point(20, 20), AutoSize = true };
			Button closeButton = new Button() { Text = "&Close", Location = new Point(165, 60) };
			closeButton.Click += (sender, e) => this.Close();

			this.Controls.Add(label);
			this.Controls.Add(closeButton);
			// Making the close button both accept and cancel button lets Enter and Escape close
			// the window as well.
			this.AcceptButton = closeButton;
			this.CancelButton = closeButton;
		}
	}
}
