// Stand-in for the framework's System.Management (WMI), whose searcher and event watcher Mono does
// not implement. Only the members the program calls are here. Queries are answered from the class
// sources in ManagementProviders.cs; the WQL understood is "SELECT ... FROM class [WHERE a = v
// [AND|OR b = w ...]]", which covers every query the program makes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly IDictionary<string, object> properties;

        internal ManagementBaseObject(IDictionary<string, object> properties)
        {
            // WMI property names are case-insensitive.
            this.properties = new Dictionary<string, object>(properties, StringComparer.OrdinalIgnoreCase);
        }

        public object this[string propertyName]
        {
            // A missing property throws KeyNotFoundException in this stub, whereas
            // System.Management throws ManagementException.
            get { return properties[propertyName]; }
        }

        internal bool TryGet(string propertyName, out object value)
        {
            return properties.TryGetValue(propertyName, out value);
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(IDictionary<string, object> properties)
            : base(properties)
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            this.items = items;
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            WqlQuery query = WqlQuery.Parse(queryString);
            // The SELECT list is ignored, so every property of each instance is returned, whereas
            // WMI returns only the selected ones; a query the parser cannot read throws
            // ArgumentException instead of ManagementException.
            return new ManagementObjectCollection(ManagementProviders.Instances(query.ClassName)
                .Select(p => new ManagementObject(p))
                .Where(query.Matches)
                .ToList());
        }
    }

    public class WqlEventQuery
    {
        public WqlEventQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; private set; }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        /// <summary>
        /// No NewEvent object is carried, unlike System.Management, so handlers cannot read the
        /// event's properties such as EventType.
        /// </summary>
        internal EventArrivedEventArgs()
        {
        }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    /// <summary>
    /// Watches Win32_DeviceChangeEvent: while started, it polls the Win32_PnPEntity device IDs and
    /// raises EventType 2 for each arrival, 3 for each removal and then 1 (configuration changed)
    /// once per poll that saw a change, each only when the query's WHERE clause accepts it.
    /// EventArrived runs on a pool thread, as WMI events do.
    /// </summary>
    public class ManagementEventWatcher
    {
        private const int PollMilliseconds = 500;
        private readonly object sync = new object();
        private Timer timer;
        private WqlQuery running;
        private HashSet<string> devices;

        public WqlEventQuery Query { get; set; }

        public event EventArrivedEventHandler EventArrived;

        /// <summary>
        /// Only Win32_DeviceChangeEvent can be watched, and a WITHIN clause makes the query fail to
        /// parse with ArgumentException, whereas System.Management subscribes to any event class
        /// WMI provides.
        /// </summary>
        public void Start()
        {
            WqlQuery query = WqlQuery.Parse(Query.QueryString);
            if (!string.Equals(query.ClassName, "Win32_DeviceChangeEvent", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("No event source for " + query.ClassName);
            }
            lock (sync)
            {
                StopTimer();
                running = query;
                devices = DeviceIds();
                timer = new Timer(Poll, null, PollMilliseconds, Timeout.Infinite);
            }
        }

        public void Stop()
        {
            lock (sync)
            {
                StopTimer();
            }
        }

        private void StopTimer()
        {
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
        }

        private static HashSet<string> DeviceIds()
        {
            return new HashSet<string>(ManagementProviders.Instances("Win32_PnPEntity")
                .Select(p => new ManagementObject(p))
                .Select(o => o.TryGet("DeviceID", out object id) ? Convert.ToString(id, CultureInfo.InvariantCulture) : null)
                .Where(id => id != null), StringComparer.OrdinalIgnoreCase);
        }

        private void Poll(object state)
        {
            HashSet<string> now = DeviceIds();
            WqlQuery query;
            List<int> eventTypes = new List<int>();
            lock (sync)
            {
                if (timer == null)
                {
                    return;
                }
                query = running;
                eventTypes.AddRange(now.Where(id => !devices.Contains(id)).Select(id => 2));
                eventTypes.AddRange(devices.Where(id => !now.Contains(id)).Select(id => 3));
                devices = now;
            }
            if (eventTypes.Count > 0)
            {
                eventTypes.Add(1);
            }
            foreach (int eventType in eventTypes)
            {
                ManagementBaseObject e = new ManagementBaseObject(new Dictionary<string, object> { { "EventType", (ushort)eventType } });
                EventArrivedEventHandler handler = EventArrived;
                if (handler != null && query.Matches(e))
                {
                    handler(this, new EventArrivedEventArgs());
                }
            }
            lock (sync)
            {
                if (timer != null)
                {
                    timer.Change(PollMilliseconds, Timeout.Infinite);
                }
            }
        }
    }

    /// <summary>
    /// A parsed WQL query: the class name and a WHERE clause of "property = value" terms joined by
    /// AND/OR (AND binds first). String comparison is case-insensitive, as in WMI.
    /// </summary>
    internal class WqlQuery
    {
        private static readonly Regex Statement = new Regex(
            @"^\s*select\s+.+?\s+from\s+(\w+)(?:\s+where\s+(.+?))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Term = new Regex(
            @"^\s*(\w+)\s*=\s*(?:""([^""]*)""|'([^']*)'|(\S+))\s*$");

        // Terms of each OR alternative: property name and the literal it must equal.
        private readonly List<List<KeyValuePair<string, string>>> alternatives = new List<List<KeyValuePair<string, string>>>();

        public string ClassName { get; private set; }

        public static WqlQuery Parse(string text)
        {
            Match statement = Statement.Match(text ?? "");
            if (!statement.Success)
            {
                throw new ArgumentException("Unsupported WQL query: " + text);
            }
            WqlQuery query = new WqlQuery { ClassName = statement.Groups[1].Value };
            if (statement.Groups[2].Success)
            {
                foreach (string alternative in Regex.Split(statement.Groups[2].Value, @"\s+or\s+", RegexOptions.IgnoreCase))
                {
                    List<KeyValuePair<string, string>> terms = new List<KeyValuePair<string, string>>();
                    foreach (string condition in Regex.Split(alternative, @"\s+and\s+", RegexOptions.IgnoreCase))
                    {
                        Match term = Term.Match(condition);
                        if (!term.Success)
                        {
                            throw new ArgumentException("Unsupported WQL condition: " + condition);
                        }
                        string literal = term.Groups[2].Success ? term.Groups[2].Value
                            : term.Groups[3].Success ? term.Groups[3].Value : term.Groups[4].Value;
                        terms.Add(new KeyValuePair<string, string>(term.Groups[1].Value, literal));
                    }
                    query.alternatives.Add(terms);
                }
            }
            return query;
        }

        public bool Matches(ManagementBaseObject o)
        {
            return alternatives.Count == 0 || alternatives.Any(terms => terms.All(t =>
                o.TryGet(t.Key, out object value)
                && string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture), t.Value, StringComparison.OrdinalIgnoreCase)));
        }
    }
}
