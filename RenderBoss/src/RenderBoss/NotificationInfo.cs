/*
 * Plain fields describing one notification: target, message, title, link and icon.
 */
namespace RenderBoss
{
    public class NotificationInfo
    {
        public string target;
        public string message, title, link;
        public int icon;
    }
}
