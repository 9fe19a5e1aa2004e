/*
 * Plain data objects describing one finished print job for the server: the device, the job with
 * its accounting entries, and the user's login, filled in by the watcher and serialized to JSON as
 * a single object.
 */
using System;
using System.Collections.Generic;

namespace ZenmeBex.Print.Monitor
{
    public class LocalDevice
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class LocalAccounting
    {
        public string Format { get; set; }
        public int Sheets { get; set; }
        public int BlackwhiteImpression { get; set; }
        public int ReducedColourImpression { get; set; }
        public int StandardColourImpression { get; set; }
    }

    public class LocalJob
    {
        public string Id { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// The watcher fills this with a single entry per job.
        /// </summary>
        public IList<LocalAccounting> Accountings { get; set; }
        public DateTime Finished { get; set; }
    }

    public class LocalMonitorData
    {
        public LocalDevice Device { get; set; }
        public LocalJob Job { get; set; }
        public string Login { get; set; }
    }
}
