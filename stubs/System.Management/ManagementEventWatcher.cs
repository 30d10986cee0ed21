// Stand-in for WMI's System.Management (a Windows host service). Mono's own assembly throws
// NotImplementedException from Start and from its finalizer, which ends the process. This one
// takes the query and starts and stops; no device events are raised here.
namespace System.Management
{
    public class EventArrivedEventArgs : EventArgs
    {
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class WqlEventQuery
    {
        public WqlEventQuery(string queryOrEventClassName)
        {
            QueryString = queryOrEventClassName;
        }

        public string QueryString { get; private set; }
    }

    public class ManagementEventWatcher
    {
        public event EventArrivedEventHandler EventArrived;

        public WqlEventQuery Query { get; set; }

        public void Start()
        {
            if (Query == null)
                throw new InvalidOperationException("No event query is set.");
        }

        public void Stop()
        {
        }
    }
}
