/*
 * Runs an administration window for a print-accounting Windows service. On load it reads
 * config.xml into the radio buttons, the server address box and two device lists, then builds the
 * printer grid, whose flags come from those lists. A two-second timer polls the service and shows
 * its state in the selected language, and buttons start or stop it. Saving writes the current
 * choices back to config.xml in the same element names readData expects. Reports read one
 * encrypted CSV file per day, decrypt each line with Decrypt and fill the print grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using PrinterQueueWatch;
using System.IO;
using System.Diagnostics;
using System.Xml;
using System.Windows.Threading;
using System.ServiceProcess;
using System.Security.Cryptography;

namespace MireNor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Printer names read from Device elements in config.xml; a name listed here starts with
        /// its monitor flag cleared.
        /// </summary>
        private List<string> excludedDevice = new List<string>();
        /// <summary>
        /// Printer names read from ForcedDevice elements; a name listed here starts with its force
        /// black-and-white flag set.
        /// </summary>
        private List<string> forcedDevice = new List<string>();
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Setup order matters: readData fills excludedDevice and forcedDevice before the printer
        /// rows are built from them, and setting its radio buttons fires their Checked handlers,
        /// which relabel the window and toggle the address field.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Maximized;
            readData();

            // Nacteni seznamu zarizeni
            PrinterMonitorComponent pmc = new PrinterMonitorComponent();
            // Each PrinterInformation in this collection becomes one row of the device grid.
            PrinterInformationCollection devices = new PrinterInformationCollection();
            
            // Zkontrolovat, zda je v seznamu

            foreach (PrinterInformation device in devices)
            {
                // Monitoring is on unless the name is in the exclusion list, so a printer missing
                // from config.xml is monitored and not forced to black and white by default.
                dg_Devices.Items.Add(new Device { strName = device.PrinterName, boolMonitor = excludedDevice.Contains(device.PrinterName) == false, boolForceBW = forcedDevice.Contains(device.PrinterName)});
            }

            // Both pickers start on today, so a first filter covers only today's file.
            dp_From.SelectedDate = DateTime.Today;
            dp_To.SelectedDate = DateTime.Today;

            //Kontrola stavu tiskove sluzby
            DispatcherTimer stimer = new DispatcherTimer();
            // serviceStatus runs on the UI thread every two seconds for the window's lifetime, so
            // the label tracks start and stop requests made from elsewhere.
            stimer.Tick += new EventHandler(serviceStatus);
            stimer.Interval = new TimeSpan(0, 0, 2);
            stimer.Start();
        }

        /// <summary>
        /// Reads the service state through a short-lived controller and writes a localized label;
        /// the language comes from rb_Czech on every tick, so switching language updates the label
        /// within one interval.
        /// </summary>
        private void serviceStatus(object sender, EventArgs e)
        {
            ServiceControllerStatus status;
            using (ServiceController service = new ServiceController("ZenmeBexPrintMonitor"))
            {
                // Reading Status throws InvalidOperationException when no service of this name
                // exists; the handler then returns and leaves the label as it was.
                try
                {
                    status = service.Status;
                }
                catch (InvalidOperationException)
                {
                    // Sluzba neni nainstalovana
                    return;
                }
            }
            // IsChecked is a nullable bool and .Value throws if it is null.
            if (rb_Czech.IsChecked.Value == true)
            {
                switch (status)
                {
                    case ServiceControllerStatus.Running:
                        l_StatusService.Content = "Status: Spuštěna";
                        break;
                    case ServiceControllerStatus.Stopped:
                        l_StatusService.Content = "Status: Zastavena";
                        break;
                    case ServiceControllerStatus.Paused:
                        l_StatusService.Content = "Status: Pozastavena";
                        break;
                    case ServiceControllerStatus.StopPending:
                        l_StatusService.Content = "Status: Zastavuje se...";
                        break;
                    case ServiceControllerStatus.StartPending:
                        l_StatusService.Content = "Status: Spouští se...";
                        break;
                    // Any remaining state, such as a pending pause or continue, falls here.
                    default:
                        l_StatusService.Content = "Status: Změna";
                        break;
                }
            }
            else
            {
                switch (status)
            {
                case ServiceControllerStatus.Running:
                    l_StatusService.Content = "Status: Running";
                    break;
                case ServiceControllerStatus.Stopped:
                    l_StatusService.Content = "Status: Stopped";
                    break;
                case ServiceControllerStatus.Paused:
                    l_StatusService.Content = "Status: Paused";
                    break;
                case ServiceControllerStatus.StopPending:
                    l_StatusService.Content = "Status: Stopping";
                    break;
                case ServiceControllerStatus.StartPending:
                    l_StatusService.Content = "Status: Starting";
                    break;
                // Any remaining state, such as a pending pause or continue, falls here.
                default:
                    l_StatusService.Content = "Status: Changing";
                    break;
            }
            }
        }

        /// <summary>
        /// Local CSV storage needs no server address, so the address label and box are hidden;
        /// Hidden keeps their layout space.
        /// </summary>
        private void rb_PrintMonitor_Checked(object sender, RoutedEventArgs e)
        {
            tb_IPaddress.Visibility = System.Windows.Visibility.Hidden;
            l_IPaddress.Visibility = System.Windows.Visibility.Hidden;
            
        }

        /// <summary>
        /// Central storage needs a server address, so the address label and box are shown.
        /// </summary>
        private void rb_CentralServer_Checked(object sender, RoutedEventArgs e)
        {
            tb_IPaddress.Visibility = System.Windows.Visibility.Visible;
            l_IPaddress.Visibility = System.Windows.Visibility.Visible;
        }

        private void dg_Devices_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }
        /// <summary>
        /// Scans config.xml element by element; for each known element it calls Read once more and
        /// uses the value of the node that follows, which is the element's text for the files
        /// b_Save_Click writes. If the file is absent, the controls and lists keep their defaults.
        /// </summary>
        private void readData()
        {
            if (File.Exists("config.xml"))
            {
                XmlReader xReader = XmlReader.Create("config.xml");
                while (xReader.Read())
                {
                    if (xReader.NodeType == XmlNodeType.Element)
                    {
                        if (xReader.Name == "Storage")

                        {
                            xReader.Read();
                            // Any Storage value other than CSV selects the central server option.
                            if (xReader.Value.ToString() == "CSV")
                            {
                                rb_PrintMonitor.IsChecked = true;
                            }
                            else
                            {
                                rb_CentralServer.IsChecked = true;
                            }
                        }
                        if(xReader.Name == "Language")
                        {
                            xReader.Read();
                            // Any Language value other than CS selects English.
                            if(xReader.Value.ToString() == "CS")
                            {
                                rb_Czech.IsChecked = true;
                            }
                            else
                            {
                                rb_English.IsChecked = true;
                            }
                        }
                        else if (xReader.Name == "ZenmeBexIP")
                        {
                            xReader.Read();
                            tb_IPaddress.Text = xReader.Value.ToString();
                        }
                        else if(xReader.Name == "Device")
                        {
                            xReader.Read();
                            // Collects one excluded printer name per Device element; repeated
                            // names are added again.
                            excludedDevice.Add(xReader.Value.ToString());
                        }
                        else if (xReader.Name == "ForcedDevice")
                        {
                            xReader.Read();
                            forcedDevice.Add(xReader.Value.ToString());
                        }
                    }
                }
                xReader.Close();
            }
        }

        /// <summary>
        /// Blocks the UI thread for up to five seconds while waiting for the stopped state; a
        /// failed stop or a wait that runs out is shown in a message box, not thrown.
        /// </summary>
        private void b_StopService_Click(object sender, RoutedEventArgs e)
        {
            ServiceController service = new ServiceController("ZenmeBexPrintMonitor");
            try
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds(5000);

                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Blocks the UI thread for up to five seconds while waiting for the running state; a
        /// failed start or a wait that runs out is shown in a message box.
        /// </summary>
        private void b_StartService_Click(object sender, RoutedEventArgs e)
        {
            ServiceController service = new ServiceController("ZenmeBexPrintMonitor");
            try
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds(5000);

                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Overwrites config.xml with the current settings. Element names and values match what
        /// readData accepts, so saving and reloading returns the same radio choices, address and
        /// device flags.
        /// </summary>
        private void b_Save_Click(object sender, RoutedEventArgs e)
        {
            string storage = "CSV";
            string default_language = "CS";

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            XmlWriter xWriter = XmlWriter.Create("config.xml", settings);
            //Main
            xWriter.WriteStartDocument();
            xWriter.WriteComment("This file is generated by the program ZenmeBex Print Monitor.");
            xWriter.WriteStartElement("ZenmeBexPrintMonitor");
            //Storage
            if (rb_PrintMonitor.IsChecked == false)
            {
                // The comparison with false is false for a null IsChecked, so storage stays CSV
                // unless the local option is explicitly unchecked.
                storage = "ZenmeBex";
            }
            xWriter.WriteElementString("Storage", storage);
            //Language
            if (rb_English.IsChecked == true)
            {
                // Only an explicitly checked English button writes EN; otherwise CS is kept.
                default_language = "EN";
            }
            xWriter.WriteElementString("Language", default_language);
            //Server
            xWriter.WriteElementString("ZenmeBexIP", tb_IPaddress.Text);
            //Excluded devices
            xWriter.WriteStartElement("ExcludedDevices");
            // Writes a Device entry only for rows whose monitor flag is cleared, so monitored
            // printers are left out of the file.
            foreach (Device device in dg_Devices.Items)
            {
                if (device.boolMonitor == false)
                {
                    xWriter.WriteElementString("Device", device.strName);
                }
            }
            xWriter.WriteEndElement();
            //Forced devices
            xWriter.WriteStartElement("ForceBWDevices");
            // Writes a ForcedDevice entry for each row marked black-and-white only.
            foreach (Device device in dg_Devices.Items)
            {
                if (device.boolForceBW == true)
                {
                    xWriter.WriteElementString("ForcedDevice", device.strName);
                }
            }
            xWriter.WriteEndElement();

            // Closes the root element; the two earlier WriteEndElement calls closed the two list
            // elements.
            xWriter.WriteEndElement();
            xWriter.WriteEndDocument();
            xWriter.Flush();
            xWriter.Close();
        }

        private void b_Filter_Click(object sender, RoutedEventArgs e)
        {
            // A cleared picker leaves the grid untouched.
            if (dp_From.SelectedDate.HasValue && dp_To.SelectedDate.HasValue)
            {
                ReadReport(dp_From.SelectedDate.Value, dp_To.SelectedDate.Value);
            }
        }

        /// <summary>
        /// Clears the grid, then walks the range one day at a time, inclusive at both ends; a
        /// three-day range checks three files. Each file sits under Data in the current directory
        /// and is named by the day as eight digits, year then month then day. Days with no file are
        /// skipped, and an end date before the start date leaves the grid empty.
        /// </summary>
        private void ReadReport(DateTime from, DateTime to)
        {
            DateTime date = from;
            dg_Prints.Items.Clear();
            while (date <= to)
            {
                if (File.Exists(System.Environment.CurrentDirectory + "\\Data\\" + date.ToString("yyyyMMdd") + ".csv"))
                {
                    using (StreamReader sr = new StreamReader(System.Environment.CurrentDirectory + "\\Data\\" + date.ToString("yyyyMMdd") + ".csv"))
                    {
                        // The first line is read and discarded before the loop, so a file's first
                        // row never reaches the grid.
                        string line = sr.ReadLine();
                        while ((line = sr.ReadLine()) != null)
                        {
                            string[] data;
                            // Each stored line is a whole Base64 ciphertext; decryption must use
                            // the same passphrase as the writer, and the plaintext is split on
                            // semicolons.
                            data = Decrypt(line, "PASSPHRASE_PLACEHOLDER").Split(';');
                            // Fields are read by position: 0 time, 2 document, 3 printer, 4 user,
                            // 5 pages, 6 paper, 7 copies, 8 color, 9 duplex, with field 1 unused.
                            // A line needs at least ten fields, and double quotes are removed from
                            // each value.
                            dg_Prints.Items.Add(new PrintJob { time = data[0].Replace("\"", ""), document = data[2].Replace("\"", ""), printer = data[3].Replace("\"", ""), user = data[4].Replace("\"", ""), pages = data[5].Replace("\"", ""), paper = data[6].Replace("\"", ""), color = data[8].Replace("\"", ""), copies = data[7].Replace("\"", ""), duplex = data[9].Replace("\"", "") });
                        }
                        sr.Close();
                    }

                }
                // AddDays keeps the time of day, so a picker value with a time part still lands on
                // each following date.
                date = date.AddDays(1);
            }

        }

        private void l_web_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Process.Start("http://www.printmonitor.example");
        }

        private void imgBanner_MouseLeftButtonDown_1(object sender, MouseButtonEventArgs e)
        {
            Process.Start("http://www.printmonitor.example");
        }

        #region CzechLocalize

        /// <summary>
        /// Sets every visible caption to Czech and shows the Czech banner; each caption
        /// EnglishLocalize sets is also set here, so switching back and forth leaves no stale text.
        /// </summary>
        private void CzechLocalize()
        {
            Title = "ZenmeBex Print Monitor - Administrátorská konzole";
            tiReports.Header = "Report";
            tiSettings.Header = "Nastavení";
            //Reporty
            l_ReportFrom.Content = "Statistiky od";
            l_ReportTo.Content = "do";
            b_Filter.Content = "Filtrovat!";
            b_Save.Content = "Uložit";
            gb_Accounting.Header = "Úložiště účtovacích informací";
            gb_Localization.Header = "Lokalizace";
            gb_Service.Header = "Správa služby";
            dgc_Color.Header = "Barevnost";
            dgc_Copies.Header = "Kopie";
            dgc_Date.Header = "Datum";
            dgc_DeviceMonitor.Header = "Zařízení";
            dgc_Document.Header = "Dokument";
            dgc_Pages.Header = "Strany";
            dgc_Paper.Header = "Papír";
            dgc_Printer.Header = "Zařízení";
            dgc_User.Header = "Uživatel";
            l_IPaddress.Content = "Adresa serveru:";
            dgc_MonoPrinter.Header = "ČB tiskárna";
            imgBanner_CZ.Visibility = System.Windows.Visibility.Visible;
            imgBanner.Visibility = System.Windows.Visibility.Hidden;

        }
        #endregion
        #region EnglishLocalize
        /// <summary>
        /// Mirrors CzechLocalize with English captions and the English banner, hiding the Czech
        /// one.
        /// </summary>
        private void EnglishLocalize()
        {
            Title = "ZenmeBex Print Monitor - Management Console";
            tiReports.Header = "Report";
            tiSettings.Header = "Settings";
            //Reporty
            l_ReportFrom.Content = "Data from";
            l_ReportTo.Content = "to";
            b_Filter.Content = "Filter";
            b_Save.Content = "Save";
            gb_Accounting.Header = "Accouting data storage";
            gb_Localization.Header = "Localization";
            gb_Service.Header = "Service management";
            dgc_Color.Header = "Color";
            dgc_Copies.Header = "Copies";
            dgc_Date.Header = "Date";
            dgc_DeviceMonitor.Header = "Device";
            dgc_Document.Header = "Document";
            dgc_Pages.Header = "Pages";
            dgc_Paper.Header = "Paper";
            dgc_Printer.Header = "Device";
            dgc_User.Header = "User";
            l_IPaddress.Content = "Server Address:";
            dgc_MonoPrinter.Header = "BW printer";

            imgBanner.Visibility = System.Windows.Visibility.Visible;
            imgBanner_CZ.Visibility = System.Windows.Visibility.Hidden;
        }
        #endregion

        private void rb_Czech_Checked(object sender, RoutedEventArgs e)
        {
            CzechLocalize();
        }

        private void rb_English_Checked(object sender, RoutedEventArgs e)
        {
            EnglishLocalize();
        }

        #region Decryptor
        /// <summary>
        /// Key size in bits; the key derivation below asks for keysize / 8 = 32 bytes.
        /// </summary>
        private const int keysize = 256;
        

        /// <summary>
        /// Encrypts UTF-8 text with Rijndael in CBC mode and returns Base64. The 32-byte key is
        /// derived from the passphrase without salt and the IV is a fixed 16-byte ASCII string, so
        /// the same text and passphrase always produce the same output. Decrypt reverses it only
        /// with the same passphrase.
        /// </summary>
        public static string Encrypt(string plainText, string passPhrase)
        {
            byte[] initVectorBytes = Encoding.ASCII.GetBytes("IV_PLACEHOLDER16");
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
                                // FlushFinalBlock pads and writes the last block; reading the
                                // memory stream before it would miss that block.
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
        /// Reverses Encrypt: decodes Base64, derives the same 32-byte key and IV, and decrypts in
        /// CBC mode. Input that is not valid Base64 makes FromBase64String throw.
        /// </summary>
        public static string Decrypt(string cipherText, string passPhrase)
        {
            byte[] initVectorBytes = Encoding.ASCII.GetBytes("IV_PLACEHOLDER16");
            byte[] cipherTextBytes = Convert.FromBase64String(cipherText);
            using (PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase, null))
            {
                byte[] keyBytes = password.GetBytes(keysize / 8);
                using (RijndaelManaged symmetricKey = new RijndaelManaged())
                {
                    symmetricKey.Mode = CipherMode.CBC;
                    using (ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, initVectorBytes))
                    {
                        using (MemoryStream memoryStream = new MemoryStream(cipherTextBytes))
                        {
                            using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                            {
                                // The ciphertext length is at least the plaintext length, so this
                                // buffer holds the decrypted bytes.
                                byte[] plainTextBytes = new byte[cipherTextBytes.Length];
                                int decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
                                // Only the byte count returned by Read is decoded, so padding and
                                // unused buffer bytes are not included.
                                return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
                            }
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// One report row for dg_Prints; all fields are kept as the text read from the file, quotes
        /// removed.
        /// </summary>
        public class PrintJob
        {
            public string time { get; set; }
            public string document { get; set; }
            public string user { get; set; }
            public string printer { get; set; }
            public string pages { get; set; }
            public string paper { get; set; }
            public string copies { get; set; }
            public string color { get; set; }
            public string duplex { get; set; }
        }
        /// <summary>
        /// One printer row for dg_Devices; b_Save_Click turns a cleared boolMonitor into an
        /// exclusion entry and a set boolForceBW into a forced black-and-white entry.
        /// </summary>
        public class Device
        {
            public bool boolMonitor { get; set; }
            public string strName { get; set; }
            public bool boolForceBW { get; set; }
        }
    }
}
