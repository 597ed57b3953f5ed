// Stand-in for System.Management: Mono's ManagementEventWatcher.Start throws NotImplementedException and its finalizer
// throws too. Only what TimerService uses. It reads "WITHIN n" and "TargetInstance.Name = '...'" from the WQL query,
// looks at the processes of that name every n seconds and raises __InstanceCreationEvent or __InstanceDeletionEvent.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class EventArrivedEventArgs : EventArgs
    {
        public ManagementBaseObject NewEvent { get; internal set; }
    }

    public class ManagementPath
    {
        public string ClassName { get; internal set; }
    }

    public class ManagementBaseObject
    {
        public ManagementPath ClassPath { get; internal set; }
    }

    public class ManagementEventWatcher : IDisposable
    {
        private readonly string processName;
        private readonly int seconds;
        private Timer timer;
        private HashSet<int> processIds;

        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher()
        {
        }

        public ManagementEventWatcher(string scope, string query)
        {
            seconds = int.Parse(Regex.Match(query, @"WITHIN\s+(\d+)").Groups[1].Value);
            processName = Regex.Match(query, @"TargetInstance\.Name\s*=\s*'(.*)'").Groups[1].Value.Replace("\\'", "'").Replace("\\\\", "\\");
        }

        public void Start()
        {
            processIds = FindProcessIds();
            timer = new Timer(Poll, null, seconds * 1000, seconds * 1000);
        }

        public void Dispose()
        {
            timer?.Dispose();
        }

        private HashSet<int> FindProcessIds()
        {
            return new HashSet<int>(Process.GetProcessesByName(Path.GetFileNameWithoutExtension(processName)).Select(p => p.Id));
        }

        private void Poll(object state)
        {
            var now = FindProcessIds();
            var events = now.Except(processIds).Select(id => Event("__InstanceCreationEvent"))
                .Concat(processIds.Except(now).Select(id => Event("__InstanceDeletionEvent"))).ToList();
            processIds = now;
            foreach (var newEvent in events)
            {
                EventArrived?.Invoke(this, new EventArrivedEventArgs { NewEvent = newEvent });
            }
        }

        private ManagementBaseObject Event(string className)
        {
            return new ManagementBaseObject { ClassPath = new ManagementPath { ClassName = className } };
        }
    }
}
