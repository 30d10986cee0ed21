using System;

namespace com.dormetro.Presenter.ToolKit
{
    /// <summary>
    /// Process-wide notifications by name. A post calls each observer of that name on the posting
    /// thread, in the order they were added; posts may come from timer and HID threads.
    /// </summary>
    public class NotificationCenter
    {
        public delegate void NotificationHandler(String name, object sender, object userInfo);

        private static readonly NotificationCenter m_DefaultCenter = new NotificationCenter();
        private readonly ObserverTable<string, NotificationHandler> m_Observers = new ObserverTable<string, NotificationHandler>();

        public static NotificationCenter defaultCenter
        {
            get { return m_DefaultCenter; }
        }

        public void addNotificationObserver(String name, NotificationHandler handler)
        {
            m_Observers.add(name, handler);
        }

        public void removeNotificationObserver(String name, NotificationHandler handler)
        {
            m_Observers.remove(name, handler);
        }

        public void postNotification(String name, object sender, object userInfo)
        {
            foreach (NotificationHandler handler in m_Observers.observersOf(name))
            {
                handler(name, sender, userInfo);
            }
        }
    }
}
