/*
 * Drives the print monitor service end to end through the program's own folder. Each test begins
 * with Spool, Data and config.xml removed, writes a config.xml, makes printer folders under Spool,
 * starts a TestService and drops job files. It then checks what comes out: the daily CSV in Data,
 * the posts caught by an in-process HttpListener Receiver, or the cache file Data/server.dat.
 * Cache resending is driven by calling the watcher's private timer handler through reflection
 * instead of waiting for its timer, and Dispose halts whatever service a test left running.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

// The tests share the program's folder (config.xml, Spool, Data): one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenmeBex.Print.Monitor.Tests
{
    public class PrintMonitorTests : IDisposable
    {
        /// <summary>
        /// This is the same BaseDirectory that the service and PrinterInformationCollection read,
        /// so config.xml, Spool and Data written here are exactly what the service sees.
        /// </summary>
        private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The tests treat this as the service's cache of unsent posts, one JSON object per line.
        /// </summary>
        private static readonly string ServerDat = Path.Combine(Folder, "Data", "server.dat");
        /// <summary>
        /// Set by Start and read by Dispose; a test that halts the service itself sets it to null
        /// so OnStop is not run a second time.
        /// </summary>
        private TestService service;

        /// <summary>
        /// OnStart and OnStop are protected in ServiceBase, so this subclass exposes them; Start
        /// passes null because OnStart ignores its args.
        /// </summary>
        private class TestService : PrintMonitorService
        {
            public void Start()
            {
                OnStart(null);
            }

            public void Halt()
            {
                OnStop();
            }
        }

        // Takes the given number of posts on 127.0.0.1, answering each with its number; later posts are refused.
        private class Receiver
        {
            public readonly string Address = FreeAddress();
            public readonly List<string> Paths = new List<string>();
            public readonly List<JObject> Posts = new List<JObject>();
            private readonly HttpListener listener = new HttpListener();

            /// <summary>
            /// answers is how many posts are accepted, and each accepted post is answered with its
            /// 1-based count. With answers 1, the first post gets "1" and every later one gets
            /// "refused" without its body being read or recorded. Requests are served on a
            /// background thread so the test thread can go on printing and waiting.
            /// </summary>
            public Receiver(int answers)
            {
                listener.Prefixes.Add(Address);
                listener.Start();
                new Thread(() =>
                {
                    // Stop closes the listener, which makes the blocking GetContext throw; the
                    // catch ends the loop and with it the thread.
                    try
                    {
                        while (true)
                        {
                            HttpListenerContext context = listener.GetContext();
                            string answer = "refused";
                            if (Posts.Count < answers)
                            {
                                using (StreamReader reader = new StreamReader(context.Request.InputStream))
                                {
                                    Paths.Add(context.Request.Url.AbsolutePath);
                                    Posts.Add(JObject.Parse(reader.ReadToEnd()));
                                }
                                answer = Posts.Count.ToString();
                            }
                            byte[] body = Encoding.UTF8.GetBytes(answer);
                            context.Response.ContentType = "application/json";
                            context.Response.OutputStream.Write(body, 0, body.Length);
                            context.Response.Close();
                        }
                    }
                    catch (Exception)
                    {
                        // stopped
                    }
                }) { IsBackground = true }.Start();
            }

            public void Stop()
            {
                listener.Close();
            }

            /// <summary>
            /// Binding to port 0 makes the system choose a free loopback port, which is read back
            /// and released so that HttpListener can claim it.
            /// </summary>
            public static string FreeAddress()
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                return "http://127.0.0.1:" + port + "/";
            }
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so this clears the shared folder before every
        /// test. File.Delete does not throw for a missing file, so config.xml needs no existence
        /// check.
        /// </summary>
        public PrintMonitorTests()
        {
            foreach (string folder in new[] { "Spool", "Data" })
            {
                if (Directory.Exists(Path.Combine(Folder, folder)))
                    Directory.Delete(Path.Combine(Folder, folder), true);
            }
            File.Delete(Path.Combine(Folder, "config.xml"));
        }

        public void Dispose()
        {
            if (service != null)
                service.Halt();
        }

        // config.xml as the console's Save writes it
        private static void Configure(string storage, string server, string[] excluded, string[] forced)
        {
            File.WriteAllText(Path.Combine(Folder, "config.xml"),
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<ZenmeBexPrintMonitor>\n" +
                "  <Storage>" + storage + "</Storage>\n  <Language>EN</Language>\n  <ZenmeBexIP>" + server + "</ZenmeBexIP>\n" +
                "  <ExcludedDevices>" + string.Concat(excluded.Select(d => "\n    <Device>" + d + "</Device>")) + "\n  </ExcludedDevices>\n" +
                "  <ForceBWDevices>" + string.Concat(forced.Select(d => "\n    <ForcedDevice>" + d + "</ForcedDevice>")) + "\n  </ForceBWDevices>\n" +
                "</ZenmeBexPrintMonitor>\n");
        }

        private static void AddPrinter(string name)
        {
            // To PrinterInformationCollection every subfolder of Spool is one printer, so tests
            // create these folders before Start.
            Directory.CreateDirectory(Path.Combine(Folder, "Spool", name));
        }

        private static string Print(string printer, params string[] lines)
        {
            // The job is written under a .tmp name and then moved, because the poller matches only
            // *.job and must never read a half-written file. The Guid keeps names distinct, and
            // the returned path lets a test check whether the job was consumed.
            string job = Path.Combine(Folder, "Spool", printer, Guid.NewGuid() + ".job");
            File.WriteAllLines(job + ".tmp", lines);
            File.Move(job + ".tmp", job);
            return job;
        }

        /// <summary>
        /// Polls up to 100 times at 100 ms, about ten seconds, then asserts once more so that a
        /// timeout fails the test.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        private void Start()
        {
            service = new TestService();
            service.Start();
        }

        /// <summary>
        /// Reads the private watcher field by reflection and invokes its timer_Elapsed handler with
        /// a null sender, running one resend pass synchronously on the test thread.
        /// </summary>
        private void ResendCache()
        {
            object watcher = typeof(PrintMonitorService).GetField("watcher", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
            watcher.GetType().GetMethod("timer_Elapsed", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(watcher, new object[] { null, EventArgs.Empty });
        }

        [Fact]
        public void CsvStorageWritesEncryptedLinesForcingBlackAndWhiteAndSkippingExcluded()
        {
            // Excluded is listed in ExcludedDevices and Mono in ForceBWDevices, and all three
            // printers then get the same colour duplex job.
            Configure("CSV", "", new[] { "Excluded" }, new[] { "Mono" });
            AddPrinter("Colour");
            AddPrinter("Mono");
            AddPrinter("Excluded");
            Start();

            string[] job = { "Document=Report.pdf", "UserName=alice", "PagesPrinted=3", "Copies=2", "Color=True", "Duplex=True", "PaperKind=A4", "PaperLength=2970", "PaperWidth=2100" };
            Print("Colour", job);
            Print("Mono", job);
            string excluded = Print("Excluded", job);

            string csv = Path.Combine(Folder, "Data", DateTime.Now.ToString("yyyyMMdd") + ".csv");
            // Three lines are a header plus one line each for Colour and Mono. The extra second of
            // sleep gives a wrong line for Excluded time to appear before the count is checked
            // again.
            WaitFor(() => File.Exists(csv) && File.ReadAllLines(csv).Length == 3);
            Thread.Sleep(1000);

            // The CSV is decrypted line by line, so each line must have been encrypted on its own.
            string[] lines = File.ReadAllLines(csv).Select(l => PrintQueueWatcher.Decrypt(l, "PASSPHRASE_PLACEHOLDER")).ToArray();
            Assert.Equal(3, lines.Length);
            Assert.Equal("time;id;name;printer;user;pages;format;copies;color;duplex", lines[0]);
            // Fields are split on ';', stripped of quotes and keyed by the printer in index 3.
            // Skip(2) below drops time and id, and the format field joins kind and length x width,
            // e.g. A4(2970x2100).
            Dictionary<string, string[]> byPrinter = lines.Skip(1).Select(l => l.Split(';').Select(f => f.Trim('"')).ToArray()).ToDictionary(f => f[3]);
            Assert.Equal(new[] { "Report.pdf", "Colour", "alice", "3", "A4(2970x2100)", "2", "True", "True" }, byPrinter["Colour"].Skip(2));
            // Index 8 is color: Mono's job said Color=True but is recorded as False.
            Assert.Equal("False", byPrinter["Mono"][8]);
            // The job in the excluded printer's folder stays, since the spooler deletes files only
            // from printers added to it.
            Assert.True(File.Exists(excluded));
        }

        [Fact]
        public void ZenmeBexStoragePostsJobsAndCachesThemWhenTheServerIsAway()
        {
            Receiver receiver = new Receiver(1);
            Configure("ZenmeBex", receiver.Address, new string[0], new string[0]);
            AddPrinter("HP");
            Start();

            Print("HP", "Document=Report.pdf", "UserName=alice", "PagesPrinted=3", "Copies=2", "Color=True", "Duplex=True", "PaperKind=A4");
            WaitFor(() => receiver.Posts.Count == 1);

            // ZenmeBexPath is appended to the configured address, which ends in '/'.
            Assert.Equal("/" + PrintQueueWatcher.ZenmeBexPath, receiver.Paths[0]);
            JObject post = receiver.Posts[0];
            Assert.Equal("alice", (string)post["Login"]);
            Assert.Equal(Environment.MachineName + "\\HP", (string)post["Device"]["Name"]);
            Assert.Equal("Report.pdf", (string)post["Job"]["Title"]);
            JToken accounting = post["Job"]["Accountings"][0];
            Assert.Equal("A4", (string)accounting["Format"]);
            // Worked numbers: 3 pages times 2 copies gives 6 impressions, all counted as colour
            // because Color=True. With duplex, sheets are 4 rather than 3: two sheets per copy,
            // ceil(3/2), times 2 copies.
            Assert.Equal(4, (int)accounting["Sheets"]);
            Assert.Equal(6, (int)accounting["StandardColourImpression"]);
            Assert.Equal(0, (int)accounting["BlackwhiteImpression"]);

            // Nothing listening: the next job is kept for the timer.
            receiver.Stop();
            Print("HP", "Document=Memo", "UserName=bob", "PagesPrinted=1", "Copies=1", "PaperKind=A3");
            WaitFor(() => File.Exists(ServerDat));
            JObject cached = JObject.Parse(File.ReadAllLines(ServerDat).Single());
            Assert.Equal("Memo", (string)cached["Job"]["Title"]);
            // No Color line means black and white, so 1 page times 1 copy gives 1 black-and-white
            // impression.
            Assert.Equal(1, (int)cached["Job"]["Accountings"][0]["BlackwhiteImpression"]);
        }

        [Fact]
        public void TimerResendsTheCacheKeepingWhatWasNotSent()
        {
            Receiver partial = new Receiver(1);
            Configure("ZenmeBex", partial.Address, new string[0], new string[0]);
            Start();
            // The cache is written only after Start, because the constructor removed Data and
            // OnStart recreates it.
            string[] cache = { "{\"Login\":\"a\"}", "{\"Login\":\"b\"}", "{\"Login\":\"c\"}" };
            File.WriteAllLines(ServerDat, cache);

            // The server takes the first line and refuses the next: what was sent goes, the rest stays.
            ResendCache();
            Assert.Equal("a", (string)partial.Posts.Single()["Login"]);
            Assert.Equal(cache.Skip(1), File.ReadAllLines(ServerDat));

            // Nothing listening: everything stays.
            partial.Stop();
            ResendCache();
            Assert.Equal(cache.Skip(1), File.ReadAllLines(ServerDat));

            // A new service is started so that the rewritten config.xml with the second Receiver's
            // address is the one in use.
            service.Halt();
            Receiver receiver = new Receiver(2);
            Configure("ZenmeBex", receiver.Address, new string[0], new string[0]);
            Start();
            ResendCache();
            Assert.Equal(new[] { "b", "c" }, receiver.Posts.Select(p => (string)p["Login"]));
            // Once every line has been sent, the cache file is removed rather than left empty.
            Assert.False(File.Exists(ServerDat));
        }

        [Fact]
        public void StopDisposesTheWatcherAndLogsIt()
        {
            Configure("CSV", "", new string[0], new string[0]);
            AddPrinter("HP");
            Start();
            service.Halt();
            service = null;

            string job = Print("HP", "Document=Late", "PagesPrinted=1");
            // 1.5 s spans three of the spooler's 500 ms poll intervals, and the job surviving them
            // shows polling ended with the stop.
            Thread.Sleep(1500);
            Assert.True(File.Exists(job));
            Assert.EndsWith("ZenmeBex Print Monitor stopped...", File.ReadAllLines(Path.Combine(Folder, "ZenmeBexPrintMonitor.log")).Last());
        }

        [Fact]
        public void MissingConfigurationDoesNotStopTheStart()
        {
            // No Configure call here: the constructor removed config.xml, yet the job is consumed
            // and Data is created.
            AddPrinter("HP");
            Start();

            string job = Print("HP", "Document=Report.pdf", "PagesPrinted=1");
            WaitFor(() => !File.Exists(job));
            Assert.True(Directory.Exists(Path.Combine(Folder, "Data")));
        }

        [Fact]
        public void PaperFormatFollowsKindOrCustomSize()
        {
            // Rotated kinds map like upright ones. Custom sizes are matched in either orientation,
            // with 2970 by 2100 being A4's 297 by 210 mm in tenths of a millimetre.
            Assert.Equal(PaperFormat.A4, PaperKind.A4Rotated.ToZenmeBex(0, 0));
            Assert.Equal(PaperFormat.A3, PaperKind.Custom.ToZenmeBex(2970, 4200));
            Assert.Equal(PaperFormat.A3, PaperKind.Custom.ToZenmeBex(4200, 2970));
            Assert.Equal(PaperFormat.A4, PaperKind.Custom.ToZenmeBex(2100, 2970));
            Assert.Equal(PaperFormat.A4, PaperKind.Custom.ToZenmeBex(2970, 2100));
            Assert.Equal(PaperFormat.Unkown, PaperKind.Custom.ToZenmeBex(1000, 1000));
            // Letter is neither A3 nor A4 and gives Unkown even when its own size is supplied.
            Assert.Equal(PaperFormat.Unkown, PaperKind.Letter.ToZenmeBex(2159, 2794));
        }
    }
}
