// Stand-in for BoneLib: notifications; Notifier.Send prints the notification on the console and keeps it.
using System.Globalization;
using BoneLib.StandIn;

namespace BoneLib.Notifications
{
    public class Notification
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public float PopupLength { get; set; } = 2f;
        public bool ShowTitleOnPopup { get; set; }
    }

    public static class Notifier
    {
        public static void Send(Notification notification)
        {
            if (notification == null) return;
            Notices.Add(notification);
            var message = (notification.Message ?? "").Replace("\n", " | ");
            BoneLibMod.Log.Msg("[Notification " + notification.PopupLength.ToString("0.##", CultureInfo.InvariantCulture) + "s] "
                + (string.IsNullOrEmpty(notification.Title) ? "" : notification.Title + ": ") + message);
        }
    }
}
