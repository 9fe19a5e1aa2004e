// Stand-in for the PrinterQueueWatch library and the Windows print spooler behind it,
// which no package registry serves. Each sub-folder of the folder Spool beside the running
// program is a printer; a print job is a text file *.job in a printer's folder, made of
// Name=Value lines named after the properties of PrintJob. Only the members that the
// print monitor service and its console call are here.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Printing;
using System.IO;
using System.Threading;

namespace PrinterQueueWatch
{
    public class PrinterInformation
    {
        public string PrinterName { get; set; }
    }

    public class PrinterInformationCollection : List<PrinterInformation>
    {
        public static string SpoolFolder
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Spool"); }
        }

        public PrinterInformationCollection()
        {
            if (Directory.Exists(SpoolFolder))
            {
                foreach (string folder in Directory.GetDirectories(SpoolFolder))
                {
                    Add(new PrinterInformation { PrinterName = Path.GetFileName(folder) });
                }
            }
        }
    }

    public class PrintJob
    {
        public int JobId { get; set; }
        public string PrinterName { get; set; }
        public string Document { get; set; }
        public string UserName { get; set; }
        public DateTime Submitted { get; set; }
        public int PagesPrinted { get; set; }
        public int Copies { get; set; }
        public bool Color { get; set; }
        public bool Duplex { get; set; }
        public PaperKind PaperKind { get; set; }
        public int PaperLength { get; set; }
        public int PaperWidth { get; set; }
    }

    public class PrintJobEventArgs : EventArgs
    {
        public PrintJobEventArgs(PrintJob printJob)
        {
            PrintJob = printJob;
        }

        public PrintJob PrintJob { get; private set; }
    }

    public class PrinterMonitorComponent : IDisposable
    {
        public delegate void PrintJobEventHandler(object sender, PrintJobEventArgs args);

        public event PrintJobEventHandler JobDeleted;

        private readonly List<string> printers = new List<string>();
        private readonly Timer timer;
        private int lastJobId;
        private bool disposed;

        public PrinterMonitorComponent()
        {
            timer = new Timer(Poll, null, 500, Timeout.Infinite);
        }

        public void AddPrinter(string printerName)
        {
            lock (printers)
            {
                printers.Add(printerName);
            }
        }

        // Every job file in a watched printer's folder has been printed: it is reported and deleted.
        private void Poll(object state)
        {
            lock (printers)
            {
                if (disposed)
                    return;

                foreach (string printer in printers)
                {
                    string folder = Path.Combine(PrinterInformationCollection.SpoolFolder, printer);
                    if (!Directory.Exists(folder))
                        continue;

                    foreach (string file in Directory.GetFiles(folder, "*.job"))
                    {
                        PrintJob job;
                        try
                        {
                            job = ReadJob(file);
                        }
                        catch (Exception)
                        {
                            // Still being written, or a value that does not convert: left for the next look.
                            continue;
                        }
                        job.JobId = ++lastJobId;
                        job.PrinterName = printer;
                        File.Delete(file);

                        if (JobDeleted != null)
                            JobDeleted(this, new PrintJobEventArgs(job));
                    }
                }

                timer.Change(500, Timeout.Infinite);
            }
        }

        private static PrintJob ReadJob(string file)
        {
            PrintJob job = new PrintJob { Submitted = File.GetLastWriteTime(file) };

            foreach (string line in File.ReadAllLines(file))
            {
                int equals = line.IndexOf('=');
                var property = equals > 0 ? typeof(PrintJob).GetProperty(line.Substring(0, equals).Trim()) : null;
                if (property != null)
                {
                    var converter = TypeDescriptor.GetConverter(property.PropertyType);
                    property.SetValue(job, converter.ConvertFromInvariantString(line.Substring(equals + 1).Trim()));
                }
            }

            return job;
        }

        public void Dispose()
        {
            lock (printers)
            {
                disposed = true;
                timer.Dispose();
            }
        }
    }
}
