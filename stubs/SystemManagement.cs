// Stand-in for System.Management (WMI, a Windows host service). This machine has no WMI, so
// starting an event watcher throws ManagementException, as WMI does where events can't be had.
namespace System.Management;

public class ManagementException : Exception
{
    public ManagementException(string message) : base(message) { }
}

public class WqlEventQuery
{
    public WqlEventQuery(string queryOrEventClassName) => QueryString = queryOrEventClassName;

    public string QueryString { get; }
}

public class ManagementEventWatcher
{
    private readonly WqlEventQuery _query;

    public ManagementEventWatcher(WqlEventQuery query) => _query = query;

    public event EventHandler? EventArrived;

    public void Start() => throw new ManagementException("WMI events are not available for: " + _query.QueryString);
}
