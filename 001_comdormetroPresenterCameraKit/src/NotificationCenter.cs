using System;
using System.Collections.Generic;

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
        private readonly Dictionary<string, List<NotificationHandler>> m_Observers = new Dictionary<string, List<NotificationHandler>>();

        public static NotificationCenter defaultCenter
        {
            get { return m_DefaultCenter; }
        }

        public void addNotificationObserver(String name, NotificationHandler handler)
        {
            lock (m_Observers)
            {
                List<NotificationHandler> handlers;
                if (!m_Observers.TryGetValue(name, out handlers))
                {
                    handlers = new List<NotificationHandler>();
                    m_Observers.Add(name, handlers);
                }
                handlers.Add(handler);
            }
        }

        public void removeNotificationObserver(String name, NotificationHandler handler)
        {
            lock (m_Observers)
            {
                List<NotificationHandler> handlers;
                if (m_Observers.TryGetValue(name, out handlers))
                {
                    handlers.Remove(handler);
                }
            }
        }

        public void postNotification(String name, object sender, object userInfo)
        {
            NotificationHandler[] handlers;
            lock (m_Observers)
            {
                List<NotificationHandler> list;
                if (!m_Observers.TryGetValue(name, out list))
                {
                    return;
                }
                handlers = list.ToArray();
            }
            foreach (NotificationHandler handler in handlers)
            {
                handler(name, sender, userInfo);
            }
        }
    }
}
