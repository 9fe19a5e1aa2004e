/*
 * Watches local print queues and records each finished job, either as encrypted lines in a daily
 * CSV file or as a JSON post to a server. The constructor reads config.xml before registering
 * printers, because the excluded-device list decides which queues are watched. It then hooks the
 * job-deleted event and starts a five-minute timer. In server mode a post that does not complete
 * is appended as one JSON line to Data\server.dat, and the timer later replays that cache in
 * order, keeping whatever stays unsent. Both touch server.dat only under cacheLock, since the
 * timer callback runs on a thread-pool thread.
 */
using System;
using System.ServiceProcess;
using System.Timers;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using PrinterQueueWatch;
using NLog;
using RestSharp;
using Newtonsoft.Json;
using System.Net.Security;
using System.Threading;

namespace ZenmeBex.Print.Monitor
{
    /// <summary>
    /// The member name is what gets posted, via ToString, so renaming a member, including Unkown,
    /// changes the value the server receives.
    /// </summary>
    public enum PaperFormat
    {
        A0,
        A1,
        A2,
        A3,
        A4,
        A5,
        A6,
        A7,
        A8,
        A9,
        A10,
        Letter,
        Legal,
        Unkown,
    }

    class PrintQueueWatcher
    {
        #region fields and constants

        /// <summary>
        /// Key length in bits; Encrypt and Decrypt both derive keysize / 8 = 32 key bytes, so they
        /// must agree on it.
        /// </summary>
        private const int keysize = 256;
        /// <summary>
        /// Relative resource posted to, on the server base address read from the ZenmeBexIP
        /// element; used by both the live send and the cache replay.
        /// </summary>
        public const string ZenmeBexPath = "LocalMonitor/Account";

        /// <summary>
        /// Value of the Storage element; exactly "CSV" selects file output, and anything else,
        /// including null, selects the server.
        /// </summary>
        private string storage = null;
        private string zenmebexServer = null;
        private readonly Logger _log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Printer names from Device elements; they are matched exactly against queue names at
        /// startup and are not registered.
        /// </summary>
        private List<string> excludedDevice = new List<string>();
        /// <summary>
        /// Printer names from ForcedDevice elements; their jobs are recorded with color false.
        /// </summary>
        private List<string> forcedDevice = new List<string>();
        private PrinterMonitorComponent printMonitor = new PrinterMonitorComponent();
        private readonly System.Timers.Timer _timer;
        /// <summary>
        /// Guards Data\server.dat between the timer's replay and rewrite and the job handler's
        /// append of failed posts.
        /// </summary>
        private readonly object cacheLock = new object();

        #endregion

        public PrintQueueWatcher()
        {
            // Must run before the printer loop, which reads the exclusion list this fills.
            readXML();

            _log.Info("ZenmeBex Print Monitor started...");

            try
            {
                #region add all devices to watcher

                PrinterInformationCollection list = new PrinterInformationCollection();
                foreach (PrinterInformation printer in list)
                {
                    if (!excludedDevice.Contains(printer.PrinterName))
                    {
                        printMonitor.AddPrinter(printer.PrinterName);
                        _log.Info(printer.PrinterName);
                    }
                }

                // The job-deleted event is treated as the signal that a job has finished printing.
                printMonitor.JobDeleted += new PrinterMonitorComponent.PrintJobEventHandler(printMonitor_JobDeleted);

                #endregion
            }
            catch (Exception e)
            {
                // A failure here is only logged; the timer below still starts, so cached records
                // keep being replayed.
                _log.Error(e.Message);
            }

            #region timer

            _timer = new System.Timers.Timer();
            // 300000 ms is five minutes between cache replays.
            _timer.Interval = 300000;
            _timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Elapsed);
            _timer.Start();
            _timer.Enabled = true;

            #endregion
        }

        /// <summary>
        /// Replays cached JSON lines in file order, one POST each, until one does not complete.
        /// sent gates the loop, so after a failure the remaining lines are read but skipped, and
        /// countEntries ends as the 1-based number of the failing line.
        /// </summary>
        void timer_Elapsed(object sender, EventArgs e)
        {
            string path = AppDomain.CurrentDomain.BaseDirectory + "\\Data\\server.dat";
            
            _log.Info("Timer check cache.");

            var client = new RestClient(this.zenmebexServer);
            bool sent = true;
            int countEntries = 0;

            if (File.Exists(path))
            {
                lock (cacheLock)
                {
                    // Blocks until the file can be opened for reading.
                    WaitForFile(path);

                    foreach (var jsonstring in File.ReadAllLines(path))
                    {
                        if(sent)
                        {
                            var request = new RestRequest(PrintQueueWatcher.ZenmeBexPath, Method.POST);
                            request.AddParameter("application/json; charset=utf-8", jsonstring, ParameterType.RequestBody);
                            request.RequestFormat = DataFormat.Json;

                            var response = client.Execute<Int32>(request);
                            // Only the transport outcome is checked: a Completed status counts as
                            // sent whatever HTTP status code came back.
                            sent = (response.ResponseStatus == ResponseStatus.Completed);

                            if (!sent)
                                _log.Warn("Error during requesting ZenmeBex (status: {0}, error: {1})", response.ResponseStatus, response.ErrorMessage);

                            countEntries++;
                        }
                    }

                    if (!sent && countEntries > 1)
                    {
                        int count = 0;
                        // Clears any leftover temp file so the appends below start from empty.
                        File.Delete(path + ".tmp");

                        foreach(var jsonstring in File.ReadAllLines(path))
                        {
                            count++;
                        
                            if (count > countEntries - 1)
                            { 
                                using (StreamWriter w = File.AppendText(path + ".tmp"))
                                {
                                    w.WriteLine(jsonstring);
                                }
                            }
                        }

                        _log.Info("Timer did not trasfered all data because of server connection error.");

                        // The original is deleted first because File.Move does not overwrite an
                        // existing target.
                        File.Delete(path);
                        File.Move(path + ".tmp", path);
                    }

                    if(sent)
                    {
                        _log.Info("Timer successfully transfers data to server.");

                        // Every line was sent, so the whole cache is dropped.
                        File.Delete(path);
                    }
                }
            }
            else
                _log.Info("Timer not found data in cache.");
        }

        public bool printerColor(string deviceName)
        {
            return false;
        }
 
        #region events

        void printMonitor_JobDeleted(object sender, PrintJobEventArgs args)
        {
            _log.Info("Job printed: " + args.PrintJob.Document + " Device:" + args.PrintJob.PrinterName + " Pages:" + args.PrintJob.PagesPrinted);

            bool color = false;

            // Printers listed as forced keep color false whatever the job reports.
            if (!forcedDevice.Contains(args.PrintJob.PrinterName))
            {
                color = args.PrintJob.Color;
            }
           

            if (storage == "CSV")
            {

                try
                {
                    // One file per local calendar day under Data, named from the current date as
                    // yyyyMMdd.
                    string path = AppDomain.CurrentDomain.BaseDirectory + "\\Data\\" + DateTime.Now.ToString("yyyyMMdd") + ".csv";
                    StreamWriter w;
                    string line;

                    if (File.Exists(path))
                    {
                        WaitForFile(path);
                        w = File.AppendText(path);
                    }
                    else
                    {
                        // The header is written only when the file is created, so each day's file
                        // starts with one encrypted header line.
                        string header = "time;id;name;printer;user;pages;format;copies;color;duplex";
                        w = new StreamWriter(path);
                        w.WriteLine(Encrypt(header, "PASSPHRASE_PLACEHOLDER"));
                    }

                    using (w)
                    {
                        // Each field is quoted and separated by semicolons, and the format field
                        // combines paper kind with length x width. Every line is encrypted on its
                        // own, so the file holds one Base64 string per line.
                        line = "\"" +
                        args.PrintJob.Submitted + "\";\"" +
                        args.PrintJob.JobId + "\";\"" +
                        args.PrintJob.Document + "\";\"" +
                        args.PrintJob.PrinterName + "\";\"" +
                        args.PrintJob.UserName + "\";\"" +
                        args.PrintJob.PagesPrinted + "\";\"" +
                        args.PrintJob.PaperKind + "(" + args.PrintJob.PaperLength + "x" + args.PrintJob.PaperWidth + ")" + "\";\"" +
                        args.PrintJob.Copies + "\";\"" +
                        color + "\";\"" +
                        args.PrintJob.Duplex +
                        "\"";

                        w.WriteLine(Encrypt(line, "PASSPHRASE_PLACEHOLDER"));
                        w.Close();
                    }
                }
                catch (Exception ex)
                {
                    _log.Error(ex.Message);
                }
            }
            else
            {
                #region get ZenmeBex information

                try
                {
                    // Sheets count physical paper, and duplex rounds pages up to pairs. E.g. 5
                    // pages and 2 copies: duplex gives ((5+1)/2)*2 = 6, simplex gives 10.
                    int sheets = 0;
                    if (args.PrintJob.Duplex)
                        sheets = ((args.PrintJob.PagesPrinted + 1) / 2) * args.PrintJob.Copies;
                    else
                        sheets = args.PrintJob.PagesPrinted * args.PrintJob.Copies;

                    int colorImpression = 0;
                    int blackwhiteImpression = 0;

                    // Impressions are copies times pages and go wholly to one bucket, colour or
                    // black and white; ReducedColourImpression stays 0.
                    if (color)
                        colorImpression = args.PrintJob.Copies * args.PrintJob.PagesPrinted;
                    else
                        blackwhiteImpression = args.PrintJob.Copies * args.PrintJob.PagesPrinted;

                    // Device Id and Name are both machine name, backslash, printer name, and
                    // Finished takes the job's submission time.
                    var postData = new LocalMonitorData()
                    {
                        Login = args.PrintJob.UserName,
                        Device = new LocalDevice()
                        {
                            Id = Environment.MachineName + "\\" + args.PrintJob.PrinterName,
                            Name = Environment.MachineName + "\\" + args.PrintJob.PrinterName,
                        },
                        Job = new LocalJob()
                        {
                            Id = args.PrintJob.JobId.ToString(),
                            Title = args.PrintJob.Document,
                            Finished = args.PrintJob.Submitted,
                            Accountings = new List<LocalAccounting>()
                            {
                                new LocalAccounting()
                                {
                                    // The paper length goes in as Xsize and the width as Ysize;
                                    // the resulting enum name, such as A4 or Unkown, is what gets
                                    // posted.
                                    Format = PaperFormatHelper.ToZenmeBex(args.PrintJob.PaperKind, args.PrintJob.PaperLength, args.PrintJob.PaperWidth).ToString(),
                                    BlackwhiteImpression = blackwhiteImpression,
                                    StandardColourImpression = colorImpression,
                                    Sheets = sheets
                                }
                            }
                        }
                    };

                    var client = new RestClient(this.zenmebexServer);
                    var request = new RestRequest(PrintQueueWatcher.ZenmeBexPath, Method.POST);

                    // SerializeObject without formatting produces a single line, which the cache
                    // relies on, because the timer reads one record per line.
                    var jsonstring = JsonConvert.SerializeObject(postData);
                    request.AddParameter("application/json; charset=utf-8", jsonstring, ParameterType.RequestBody);
                    
                    request.RequestFormat = DataFormat.Json;
                    var response = client.Execute<Int32>(request);

                    // A post that does not complete is kept for the timer; appending under
                    // cacheLock keeps it from interleaving with the replay's rewrite of the same
                    // file.
                    if (response.ResponseStatus != ResponseStatus.Completed)
                    {
                        _log.Warn("Error during requesting ZenmeBex (status: {0}, error: {1})", response.ResponseStatus, response.ErrorMessage);

                        string path = AppDomain.CurrentDomain.BaseDirectory + "\\Data\\server.dat";

                        lock (cacheLock)
                        {
                            using (StreamWriter w = File.AppendText(path))
                            {
                                w.WriteLine(jsonstring);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.Error(ex.Message);
                }
                #endregion
            }
        }

        /// <summary>
        /// Polls every 500 ms until a StreamReader can open the file, then returns; it keeps
        /// waiting for as long as opening fails.
        /// </summary>
        private void WaitForFile(string fullPath)
        {
            bool FileReady = false;

            while (!FileReady)
            {
                try
                {
                    using (StreamReader reader = new StreamReader(fullPath))
                    {
                        //File is ready, we know because the SteamReader didnt throw an exception
                        FileReady = true;
                    }
                }
                catch
                {
                    // File not ready yet, give it a second.
                    System.Threading.Thread.Sleep(500);
                }
            }
        }

        #endregion

        public void Stop()
        {
            printMonitor.Dispose();
            _log.Info("ZenmeBex Print Monitor stopped...");
        }

        /// <summary>
        /// Scans config.xml element by element, and for each recognised element advances once to
        /// its content and takes that node's value. Storage and ZenmeBexIP keep the last value
        /// seen, while Device and ForcedDevice accumulate. Any error is logged, and the fields keep
        /// what was read up to that point.
        /// </summary>
        public void readXML()
        {
            try
            {
                _log.Info("Reading configuration...");

                using (XmlReader reader = XmlReader.Create(AppDomain.CurrentDomain.BaseDirectory + "\\config.xml"))
                {
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            if (reader.Name == "Storage")
                            {
                                reader.Read();
                                this.storage = reader.Value.ToString();
                                _log.Info("Selected storage:" + this.storage);
                            }

                            else if (reader.Name == "ZenmeBexIP")
                            {
                                reader.Read();
                                this.zenmebexServer = reader.Value.ToString();
                            }

                            else if (reader.Name == "Device")
                            {
                                reader.Read();
                                _log.Info("Excluded device:" + reader.Value.ToString());
                                excludedDevice.Add(reader.Value.ToString());
                            }

                            else if (reader.Name == "ForcedDevice")
                            {
                                reader.Read();
                                forcedDevice.Add(reader.Value.ToString());
                            }
                        }
                    }

                    reader.Close();
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Shared by Encrypt and Decrypt; CBC needs the same IV on both sides, and its byte length
        /// must equal the 16-byte Rijndael default block size.
        /// </summary>
        static private readonly byte[] initVectorBytes = Encoding.ASCII.GetBytes("IV_PLACEHOLDER16");
        /// <summary>
        /// Derives a 32-byte key from the passphrase with PasswordDeriveBytes and no salt, encrypts
        /// the UTF-8 text with Rijndael in CBC mode under the shared IV, and returns the ciphertext
        /// as Base64, which Decrypt reverses with the same derivation.
        /// </summary>
        public static string Encrypt(string plainText, string passPhrase)
        {
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);

            using (PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase, null))
            {
                byte[] keyBytes = password.GetBytes(keysize / 8);
                using (RijndaelManaged symmetricKey = new RijndaelManaged())
                {
                    symmetricKey.Mode = CipherMode.CBC;
                    using (ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBytes, initVectorBytes))
                    {
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                            {
                                cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                                // FlushFinalBlock writes the padded last block, so the memory
                                // stream is read only after it.
                                cryptoStream.FlushFinalBlock();
                                byte[] cipherTextBytes = memoryStream.ToArray();
                                return Convert.ToBase64String(cipherTextBytes);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reverses Encrypt: it Base64-decodes the text, derives the same key, and decrypts with
        /// the shared IV. The buffer is sized to the ciphertext, which with padding is at least as
        /// long as the plaintext, and the result is built from the byte count actually read.
        /// </summary>
        public static string Decrypt(string cipherText, string passPhrase)
        {
            byte[] cipherTextBytes = Convert.FromBase64String(cipherText);

            using (PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase, null))
            {
                byte[] keyBytes = password.GetBytes(keysize / 8);

                using (var symmetricKey = new RijndaelManaged())
                {
                    symmetricKey.Mode = CipherMode.CBC;

                    using (ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, initVectorBytes))
                    {
                        using (MemoryStream memoryStream = new MemoryStream(cipherTextBytes))
                        {
                            using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                            {
                                byte[] plainTextBytes = new byte[cipherTextBytes.Length];
                                int decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
                                return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
                            }
                        }
                    }
                }
            }
        }
    }
}
