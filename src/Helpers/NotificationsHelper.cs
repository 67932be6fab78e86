/*
 * Shows notification lines as a balloon tip on Windows 7 and as a toast on Windows 8, 8.1 and 10,
 * attaching the caller's handler to whichever one is shown.
 */
using NLog;
using SetupTool.Notifications;
using System;
using System.Windows.Forms;

namespace SetupTool.Helpers
{
	public static class NotificationsHelper
	{
		public static void Display(string[] lines, EventHandler onActivated)
		{
			WinVersion curentWinVer = WinAPIHelper.GetWinVersion();
			switch (curentWinVer)
			{
				case WinVersion.Win7:
					SetupToolBalloonNotification balloonTip = new SetupToolBalloonNotification(lines);
					balloonTip.OnActivated += onActivated;
					balloonTip.ShowNotification();
					break;
				case WinVersion.Win8:
				case WinVersion.Win8_1:
				case WinVersion.Win10:
					SetupToolToastNotification toast = new SetupToolToastNotification(lines);
					toast.OnActivated += onActivated;
					toast.ShowNotification();
					break;
				// For any other reported version nothing is shown and the handler is never
				// attached.
				default:
					break;
			}
		}
	}
}
