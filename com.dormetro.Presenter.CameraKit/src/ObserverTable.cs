/*
 * Holds a list of observers per key behind a lock on the dictionary: add appends, remove drops one
 * matching entry, and observersOf hands back an array copy, which NotificationCenter and
 * StreamProxy call through after the lock is released.
 */
using System.Collections.Generic;

namespace com.dormetro.Presenter.ToolKit
{
    /// <summary>
    /// Observers by key, safe across threads. Callers get a copy, so observers may be added or
    /// removed while it is being called.
    /// </summary>
    internal class ObserverTable<TKey, TObserver>
    {
        private readonly Dictionary<TKey, List<TObserver>> m_Observers = new Dictionary<TKey, List<TObserver>>();

        public void add(TKey key, TObserver observer)
        {
            lock (m_Observers)
            {
                List<TObserver> observers;
                if (!m_Observers.TryGetValue(key, out observers))
                {
                    observers = new List<TObserver>();
                    m_Observers.Add(key, observers);
                }
                // Duplicates are kept, so an observer added twice is called twice until it is
                // removed twice.
                observers.Add(observer);
            }
        }

        public void remove(TKey key, TObserver observer)
        {
            lock (m_Observers)
            {
                List<TObserver> observers;
                if (m_Observers.TryGetValue(key, out observers))
                {
                    // Remove drops only the first equal entry, and a list left empty stays in the
                    // dictionary.
                    observers.Remove(observer);
                }
            }
        }

        public TObserver[] observersOf(TKey key)
        {
            lock (m_Observers)
            {
                List<TObserver> observers;
                return m_Observers.TryGetValue(key, out observers) ? observers.ToArray() : new TObserver[0];
            }
        }
    }
}
