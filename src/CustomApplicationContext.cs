/*
 * Runs the tray icon. It builds the icon and its menu, then hands the icon to an OliveManager,
 * which changes the icon as the service state changes. The menu is rebuilt from that manager each
 * time it opens. Double click and the Help item show one shared About window. Exit clears the
 * proxy, asks the service to stop, hides the icon and ends the message loop.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace TrayTest
{
	class CustomApplicationContext : ApplicationContext
	{
		/// <summary>
		/// The path is relative, so it resolves against the process's current directory; if the
		/// file is not there, the Icon constructor throws and construction fails.
		/// </summary>
		private static readonly string IconFileName = "Resources/olive-red.ico";
		private static readonly string DefaultTooltip = "Olive P2P Proxy";
		private readonly OliveManager oliveManager;
		/// <summary>
		/// Stays null while no About window is open; ShowIntroForm and aboutForm_Closed keep it so,
		/// which allows at most one window at a time.
		/// </summary>
		private About aboutForm = null;

		private IContainer components;
		private NotifyIcon notifyIcon;

		public CustomApplicationContext()
		{
			// The icon must exist before the manager is built, because the manager keeps it and
			// changes its image later.
			InitializeContext();
			oliveManager = new OliveManager(this.notifyIcon);
		}

		private void ContextMenuStrip_Opening(object sender, CancelEventArgs e)
		{
			// The strip is empty before its first build, so the opening is un-cancelled here to
			// let it open and be filled.
			e.Cancel = false;
			// The manager clears the strip before adding its items, so the Help and Exit entries
			// added after it always end the menu and never pile up across openings.
			oliveManager.BuildContextMenu(this.notifyIcon.ContextMenuStrip);
			this.notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
			this.notifyIcon.ContextMenuStrip.Items.Add(this.oliveManager.ToolStripMenuItemWithHandler("&Help/About", false, this.showHelpItem_Click));
			this.notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
			this.notifyIcon.ContextMenuStrip.Items.Add(this.oliveManager.ToolStripMenuItemWithHandler("&Exit", false, this.exitItem_Click));
		}

		private void ShowIntroForm()
		{
			if (aboutForm == null)
			{
				this.aboutForm = new About();
				this.aboutForm.Closed += this.aboutForm_Closed;
				aboutForm.Show();
			}
			else
			{
				aboutForm.Activate();
			}
		}

		private void ShowDetailsForm()
		{
		}

		private void notifyIcon_DoubleClick(object sender, EventArgs e)
		{
			this.ShowIntroForm();
		}

		private void notifyIcon_MouseUp(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left)
			{
				// NotifyIcon opens its menu only on right click; its non-public ShowContextMenu is
				// called by reflection so a left click does the same. Where it cannot be found, as
				// under Mono, the strip is shown at the cursor.
				var mi = typeof(NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic);
				if (mi != null)
					mi.Invoke(this.notifyIcon, null);
				else
					this.notifyIcon.ContextMenuStrip.Show(Cursor.Position);
			}
		}

		private void showHelpItem_Click(object sender, EventArgs e)
		{
			this.ShowIntroForm();
		}

		private void showDetailsItem_Click(object sender, EventArgs e)
		{
			this.ShowDetailsForm();
		}

		void detailsForm_Closed(object sender, EventArgs e)
		{
		}

		void aboutForm_Closed(object sender, EventArgs e)
		{
			this.aboutForm = null;
		}

		private void InitializeContext()
		{
			this.components = new System.ComponentModel.Container();
			// The container owns the icon, so Dispose(true) on components also releases the icon.
			this.notifyIcon = new NotifyIcon(this.components)
			{
				ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(),
				Icon = new System.Drawing.Icon(CustomApplicationContext.IconFileName),
				Text = CustomApplicationContext.DefaultTooltip,
				Visible = true
			};

			notifyIcon.ContextMenuStrip.Opening += ContextMenuStrip_Opening;
			notifyIcon.DoubleClick += this.notifyIcon_DoubleClick;
			notifyIcon.MouseUp += this.notifyIcon_MouseUp;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
				components.Dispose();
		}

		private void exitItem_Click(object sender, EventArgs e)
		{
			// The proxy is cleared first, and the stop request is only sent, not waited for;
			// ExitThread then ends Application.Run in Main.
			TrayTest.Proxifier.unproxy();
			this.oliveManager.tellServiceToStopQuietly();
			this.ExitThread();
		}

		protected override void ExitThreadCore()
		{
			// Hiding the icon here keeps it from lingering in the tray after the loop ends.
			this.notifyIcon.Visible = false;
			base.ExitThreadCore();
		}
	}

}
