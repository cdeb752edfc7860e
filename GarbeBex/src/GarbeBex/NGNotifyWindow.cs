using System;
using System.Drawing;
using System.Windows.Forms;

namespace GarbeBex
{
	/// <summary>
	/// The hidden window that receives the notification icon's messages (1026) and hands them to
	/// its NGNotifyIcon: a double click or a balloon click shows the status, a click is the
	/// user's click, the right button opens the icon's context menu.
	/// </summary>
	public class NGNotifyWindow : Form
	{
		internal const int WM_NOTIFYICON = 1026;
		private const int WM_LBUTTONUP = 0x0202;
		private const int WM_LBUTTONDBLCLK = 0x0203;
		private const int WM_RBUTTONUP = 0x0205;
		private const int NIN_BALLOONUSERCLICK = 0x0405;

		private NGNotifyIcon icon;

		public NGNotifyWindow(NGNotifyIcon icon)
		{
			this.icon = icon;
			this.ShowInTaskbar = false;
			this.FormBorderStyle = FormBorderStyle.None;
			this.Size = new Size(1, 1);
		}

		protected override void WndProc(ref Message m)
		{
			if (m.Msg == WM_NOTIFYICON)
			{
				switch ((int)m.LParam)
				{
					case WM_LBUTTONDBLCLK:
						icon.ShowStatusWindow();
						break;
					case WM_LBUTTONUP:
						icon.OnUserClick();
						break;
					case WM_RBUTTONUP:
						icon.ShowContextMenu(this, PointToClient(Cursor.Position));
						break;
					case NIN_BALLOONUSERCLICK:
						icon.OnBalloonClick();
						icon.ShowStatusWindow();
						break;
				}
				return;
			}
			base.WndProc(ref m);
		}
	}
}
