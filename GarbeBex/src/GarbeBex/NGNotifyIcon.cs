/*
 * Puts an icon in the Windows notification area through Shell_NotifyIcon, updates its tip and
 * image, shows balloon tips and removes it again. Init picks one of two NOTIFYICONDATA layouts
 * from the OS version and points it at a new NGNotifyWindow handle and callback message. Visible,
 * Text, Icon and ShowBalloon then edit that one stored struct and send it as an add, modify or
 * delete. Init must run before the other members, because they all rely on the window and on the
 * chosen layout. ShowBalloonAndHide pairs a balloon with a timer that later removes the icon, and
 * the status and click callbacks are single delegates the owner sets.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: AssemblyVersion("2.5.12.534")]

namespace GarbeBex {
	public class NGNotifyIcon : IDisposable {
		// Balloon icon codes
		public enum BalloonIcon {
			None    = 0,
			Error	= 3,
			Info	= 1,
			Warning = 2,
		}
			
		// Flags for icon data structure
		public const int NIF_MESSAGE = 1;
		/// <summary>
		/// These are bits OR-ed into uFlags to mark which struct fields the shell should read, so
		/// Init's NIF_MESSAGE | NIF_ICON | NIF_TIP gives 1|2|4 = 7.
		/// </summary>
		public const int NIF_ICON = 2;
		public const int NIF_STATE = 8;
		public const int NIF_INFO = 16;
		public const int NIF_TIP = 4;

		// Messages for Shell_NotifyIcon
		public const int NIM_ADD		= 0;
		public const int NIM_MODIFY		= 1;
		public const int NIM_DELETE		= 2;
		public const int NIM_SETVERSION = 4;

		public const int NOTIFYICON_VERSION = 5;

		// Callbacks from C#
		protected EventHandler statusCallback;
		protected EventHandler userClickCallback;

		/// <summary>
		/// Strings are fixed inline buffers of 128, 256 and 64 characters, and Init sets cbSize
		/// from Marshal.SizeOf so the shell can tell this layout from the shorter one.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
		public struct NOTIFYICONDATA {
			public int cbSize;
			public IntPtr hwnd;
			public int uID;
			public int uFlags;
			public int uCallbackMessage;
			public IntPtr hIcon;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=128)]
			public string szTip;
			public int dwState;
			public int dwStateMask;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=256)]
			public string szInfo;
			public int uVersion;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=64)]
			public string szInfoTitle;
			public int dwInfoFlags;
		}

		/// <summary>
		/// This layout ends after a 64-character tip, so longer Text values are truncated when
		/// marshalled.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
		public struct NOTIFYICONDATA_V1 {
			public int cbSize;
			public IntPtr hwnd;
			public int uID;
			public int uFlags;
			public int uCallbackMessage;
			public IntPtr hIcon;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=64)]
			public string szTip;
		}


		[DllImport("Shell32", EntryPoint="Shell_NotifyIcon", CharSet=CharSet.Auto)]
		public static extern short Shell_NotifyIcon(int dwMessage, ref NOTIFYICONDATA lpData);

		/// <summary>
		/// This is the same export under a second signature, so the shorter struct can be passed by
		/// ref.
		/// </summary>
		[DllImport("Shell32", EntryPoint="Shell_NotifyIcon", CharSet=CharSet.Auto)]
		public static extern short Shell_NotifyIcon_V1(int dwMessage, ref NOTIFYICONDATA_V1 lpData);

		private NOTIFYICONDATA nid = new NOTIFYICONDATA();
		private NOTIFYICONDATA_V1 nidv1 = new NOTIFYICONDATA_V1();
		/// <summary>
		/// Text and Icon send their changes at once only while this is true, and otherwise just
		/// store them for the next NIM_ADD.
		/// </summary>
		bool visible = false;
		NGNotifyWindow notifyWnd = null;
		/// <summary>
		/// This is non-null only while an automatic hide is pending.
		/// </summary>
		System.Windows.Forms.Timer hideTimer = null;
		bool usev1 = false;
		private System.Drawing.Icon icon = null;
		private System.Windows.Forms.ContextMenu contextMenu = null;

		public NGNotifyIcon() {
		}

		~NGNotifyIcon() {
			Dispose(false);
		}

		#region IDisposable Members

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The finalizer passes false, so on that path no managed objects are touched.
		/// </summary>
		protected virtual void Dispose(bool disposing) {
			if (disposing) {
				// A shown icon is taken out of the tray before its window goes.
				if (visible) {
					Visible = false;
				}
				if (notifyWnd != null) {
					notifyWnd.Dispose();
					notifyWnd = null;
				}
			}
		}

		#endregion

		// ought to be in the constructor, but the visual component designer gets mad
		public void Init() {
			OperatingSystem osInfo = System.Environment.OSVersion;
			// For example, Win32NT with Major 5 or higher uses the full struct, while Major 4 or a
			// non-NT platform sets usev1 and uses the V1 struct.
			bool useDefault = (osInfo.Platform == PlatformID.Win32NT && osInfo.Version.Major >= 5);

			usev1 = (useDefault == false);

			notifyWnd = new NGNotifyWindow(this);
			// create the tray icon
			if (usev1) {
				nidv1.cbSize = Marshal.SizeOf(typeof(NOTIFYICONDATA_V1));
				nidv1.hwnd = notifyWnd.Handle;
				nidv1.uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP;
				nidv1.uCallbackMessage = NGNotifyWindow.WM_NOTIFYICON;
				nidv1.szTip = "";
				nidv1.uID = 0;
			} else {
				nid.cbSize = Marshal.SizeOf(typeof(NOTIFYICONDATA));
				nid.hwnd = notifyWnd.Handle;
				nid.uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP;
				nid.uVersion = NOTIFYICON_VERSION;
				nid.uCallbackMessage = NGNotifyWindow.WM_NOTIFYICON;
				nid.szTip = "";
				nid.uID = 0;
			}
		}

		/// <summary>
		/// A second call replaces the earlier handler, and a null handler means ShowStatusWindow
		/// does nothing.
		/// </summary>
		public void InitStatusCallback(EventHandler h) {
			statusCallback = h;
		}

		public void InitUserClickCallback(EventHandler h) {
			userClickCallback = h;
		}

		public void PostInit() {
			// for some reason, if we dont hide the NGNotifyWindow, the tray icon gets
			// removed *sometimes*. Doesnt make sense, but this fixes it.
			notifyWnd.Hide();
		}

		public bool Visible {
			get {
				return visible;
			}
			// Showing the icon cancels any pending auto-hide first, so an old timer cannot remove
			// the freshly added icon.
			set {
				visible = value;
				int cmd;
				if (visible) {
					if (hideTimer != null) {
						hideTimer.Dispose();
						hideTimer = null;
					}
					cmd = NIM_ADD;
					if (usev1) {
						Shell_NotifyIcon_V1(cmd, ref nidv1);
					} else {
						Shell_NotifyIcon(cmd, ref nid);
					}
				} else {
					cmd = NIM_DELETE;
					if (usev1) {
						Shell_NotifyIcon_V1(cmd, ref nidv1);
					} else {
						Shell_NotifyIcon(cmd, ref nid);
					}
					if (hideTimer != null) {
						hideTimer.Dispose();
						hideTimer = null;
					}
				}
			}
		}

		public string Text {
			get {
				if (usev1) {
					return nidv1.szTip;
				} else {
					return nid.szTip;
				}
			}
			// While the icon is hidden, the text is only stored, and the next NIM_ADD still sends
			// it because Init already set NIF_TIP.
			set {
				if (usev1) {
					nidv1.szTip = value;
					if (visible) {
						nidv1.uFlags |= NIF_TIP;
						Shell_NotifyIcon_V1(NIM_MODIFY, ref nidv1);
					}
				} else {
					nid.szTip = value;
					if (visible) {
						nid.uFlags |= NIF_TIP;
						Shell_NotifyIcon(NIM_MODIFY, ref nid);
					}
				}
			}
		}

		public System.Drawing.Icon Icon {
			get {
				return this.icon;
			}
			// The Handle is read at once, so the value must not be null even while the icon is
			// hidden.
			set {
				if (usev1) {
					icon = value;
					nidv1.uFlags |= NIF_ICON;
					nidv1.hIcon = icon.Handle;
					if (visible) {
						Shell_NotifyIcon_V1(NIM_MODIFY, ref nidv1);	
					}
				} else {
					this.icon = value;
					nid.uFlags |= NIF_ICON;
					nid.hIcon = icon.Handle;
					if (visible) {
						Shell_NotifyIcon(NIM_MODIFY, ref nid);	
					}
				}
			}

		}

		public System.Windows.Forms.ContextMenu ContextMenu {
			get {
				return this.contextMenu;
			}
			set {
				this.contextMenu = value;
			}
		}

		/// <summary>
		/// On the V1 layout this does nothing. The timeout goes into uVersion, and NIF_INFO is
		/// cleared after the call so later Text or Icon modifications do not send the balloon
		/// again.
		/// </summary>
		public void ShowBalloon(BalloonIcon icon, string text, string title, int timeout) {
			if (!usev1) {
				nid.uFlags |= NIF_INFO;
				nid.uVersion = timeout;
				nid.szInfo = text;
				nid.szInfoTitle = title;
				nid.dwInfoFlags = Convert.ToInt32(icon);
				Shell_NotifyIcon(NIM_MODIFY, ref nid);
				nid.uFlags &= ~NIF_INFO;
			}

		}

		/// <summary>
		/// On the V1 layout, no balloon can be shown, so the icon is simply hidden at once.
		/// </summary>
		public void ShowBalloonAndHide(BalloonIcon icon, string text, string title, int timeout) {
			if (usev1) {
				Visible = false;
				return;
			}
			// This Windows Forms timer ticks on the UI thread and hides the icon 5000 ms after the
			// balloon, whatever timeout was passed. A timer from an earlier call is dropped first.
			if (hideTimer != null) {
				hideTimer.Dispose();
			}
			hideTimer = new System.Windows.Forms.Timer();
			hideTimer.Interval = 5000;
			hideTimer.Tick += new EventHandler(OnTimerTick);
			ShowBalloon(icon, text, title, timeout);
			hideTimer.Start();
		}

		/// <summary>
		/// The timer is released before the icon is hidden, so it cannot tick a second time.
		/// </summary>
		private void OnTimerTick(Object sender, EventArgs args) {
			if (hideTimer != null) {
				hideTimer.Dispose();
				hideTimer = null;
			}
			Visible = false;

		}

		public void OnBalloonClick() {
			Visible = false;
		}

		/// <summary>
		/// The form is made visible before the menu is shown at p relative to it, and nothing
		/// happens when no menu is set.
		/// </summary>
		public void ShowContextMenu(System.Windows.Forms.Form f, System.Drawing.Point p) {
			if (contextMenu != null) {
				if (!f.Visible) {
					f.Visible = true;
				}
				contextMenu.Show(f, p);
			}
		}

		/// <summary>
		/// A fresh EventArgs is passed and this object is the sender, and with no handler set the
		/// call does nothing.
		/// </summary>
		public void ShowStatusWindow() {
			if (statusCallback != null) {
				statusCallback(this, new EventArgs());
			}
		}

		public void OnUserClick() {
			if (userClickCallback != null) {
				userClickCallback(this, new EventArgs());
			}
		}
	}
}
