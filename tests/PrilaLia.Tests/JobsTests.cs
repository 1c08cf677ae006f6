/*
 * These tests drive Form1's tray menu, Configurazione's Salva button, the Automation run and the
 * dictionary snapshot, reaching private fields and handlers through reflection. Before each test,
 * the shared Machine fixture resets its folders, input workbooks, settings and mailbox. A test
 * then clicks a menu item and pumps messages until the form's background worker is idle. It checks
 * the copied files, the output workbook's columns, the received mails and the log. Settings reach
 * the config file through the real settings window, and the process's cached configuration is then
 * replaced so the next read sees them.
 */
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using PrilaLia.Utils;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace PrilaLia.Tests
{
    /// <summary>
    /// Each test drives the program's own code on a folder of its own and a real SMTP server.
    /// </summary>
    public class JobsTests : IClassFixture<JobsTests.Machine>
    {
        private readonly Machine machine;

        public JobsTests(Machine machine)
        {
            this.machine = machine;
            // xUnit builds a new class instance for each test but shares one Machine. Resetting
            // here gives every test the same files and settings, whatever the previous test saved.
            machine.Reset();
        }

        [Fact]
        public void StartShowsTheTrayIconWithItsMenu()
        {
            using (var form = new Form1())
            {
                var icon = Field<NotifyIcon>(form, "notifyIcon1");
                Assert.True(icon.Visible);
                Assert.Equal("JALRALOR CHIUSURA LOTTO", icon.Text);
                Assert.Equal(new[] { "Configurazione", "Start", "Exit" }, icon.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(item => item.Text));
                // Items[1] is the Start entry; its drop-down holds the manual run and the
                // scheduled start.
                Assert.Equal(new[] { "Manuale", "Pianificata Start" },
                    ((ToolStripMenuItem)icon.ContextMenuStrip.Items[1]).DropDownItems.Cast<ToolStripItem>().Select(item => item.Text));
            }
        }

        [Fact]
        public void ExitClosesTheProgramAndItsTrayIcon()
        {
            var form = new Form1();
            form.Show();

            // PerformClick runs the handler synchronously, so its effects can be checked on the
            // next lines.
            Field<ToolStripMenuItem>(form, "exitToolStripMenuItem").PerformClick();

            Assert.True(form.IsDisposed);
            Assert.False(Field<NotifyIcon>(form, "notifyIcon1").Visible);
        }

        [Fact]
        public void ManualeCopiesEachFoundFileExportsTheWorkbookAndMailsIt()
        {
            using (var form = new Form1())
            {
                form.Show();
                Field<ToolStripMenuItem>(form, "manualeToolStripMenuItem").PerformClick();
                // The click only starts backgroundWorker1. Waiting keeps the form alive and
                // pumping until the worker has reported, before the using block disposes it.
                WaitForTheRun(form);
            }

            // Row 123, dated 5 March 2021, is expected under year, Italian month and year,
            // dd.MM.yyyy date and code. The file is named after CONTRATTO and keeps the found
            // file's extension.
            Assert.Equal("pdf 123", File.ReadAllText(machine.Out("2021/marzo 2021/05.03.2021/123/C001.pdf")));
            // Code 00456 was written as text, and the expected folder keeps its leading zeros. The
            // file came from the second tree.
            Assert.Equal("jpg 456", File.ReadAllText(machine.Out("2021/marzo 2021/05.03.2021/00456/C002.jpg")));
            Assert.Equal("pdf 789", File.ReadAllText(machine.Out("2021/dicembre 2021/09.12.2021/789/C003.pdf")));
            // Four data rows give four statuses. Code 999 is in no tree, so the last row is not Ok
            // and its destination holds the not-found text.
            Assert.Equal(new[] { "ok", "ok", "ok", "not Ok" }, machine.OutputColumn("Operation Status"));
            Assert.Equal("File non trovato", machine.OutputColumn("Path of Destination").Last());

            // Exactly one message is expected: it goes to StatusEmail and carries the dated
            // workbook as an attachment.
            string mail = machine.Mails().Single();
            Assert.Contains("To: " + Machine.Recipient, mail);
            Assert.Contains(machine.OutputName, mail);
            Assert.Contains("attachment", mail);
            Assert.NotEmpty(Directory.GetFiles(machine.Path("log")));
        }

        [Fact]
        public void AnInputWithoutData1IsNotExportedNorMailed()
        {
            // senza-data.xlsx has DATA instead of DATA1 as its fifth header. With it, the run is
            // expected to write no workbook and send no mail.
            machine.Save(new Dictionary<string, string> { { "InputFileName", "senza-data.xlsx" } });

            using (var form = new Form1())
            {
                form.Show();
                Field<ToolStripMenuItem>(form, "manualeToolStripMenuItem").PerformClick();
                WaitForTheRun(form);
            }

            Assert.False(File.Exists(machine.Out(machine.OutputName)));
            Assert.Empty(machine.Mails());
        }

        [Fact]
        public void AFailedRunIsLoggedAndLeavesTheScheduleFree()
        {
            // Reset never writes manca.xlsx, so the run fails reading its input.
            machine.Save(new Dictionary<string, string> { { "InputFileName", "manca.xlsx" } });

            using (var form = new Form1())
            {
                form.Show();
                Field<ToolStripMenuItem>(form, "manualeToolStripMenuItem").PerformClick();
                WaitForTheRun(form);

                // An empty prefix writes the time without padding, for example 9 and 5 at 09:05.
                machine.SaveTheTimeNow("");
                Field<ToolStripMenuItem>(form, "pianificataToolStripMenuItem").PerformClick();
                // Calling the tick directly stands in for the timer. A busy worker right after
                // shows that the failed manual run left the schedule able to start.
                Tick(form);
                Assert.True(Field<System.ComponentModel.BackgroundWorker>(form, "backgroundWorker1").IsBusy);
                WaitForTheRun(form);
            }

            // Logger writes one file per day, so both failures land in the single file checked
            // here.
            Assert.Contains("NullReferenceException", File.ReadAllText(Directory.GetFiles(machine.Path("log")).Single()));
            Assert.Empty(machine.Mails());
        }

        [Fact]
        public void PianificataStartsTheRunAtTheConfiguredTimeWrittenWithALeadingZero()
        {
            // A "0" prefix gives "09" and "05" at 09:05 and "035" at minute 35. The test expects
            // the schedule to match either way.
            machine.SaveTheTimeNow("0");

            using (var form = new Form1())
            {
                form.Show();
                var pianificata = Field<ToolStripMenuItem>(form, "pianificataToolStripMenuItem");
                pianificata.PerformClick();
                Assert.Equal("Pianificata Stop", pianificata.Text);
                Tick(form);
                WaitForTheRun(form);
            }

            Assert.True(File.Exists(machine.Out(machine.OutputName)));
            Assert.Single(machine.Mails());
        }

        [Fact]
        public void TheTestsButtonRunsTheProgramsTestRunAndMailsTheDatedWorkbook()
        {
            using (var form = new Form1())
            {
                form.Show();
                ((Button)form.Controls["testsButton"]).PerformClick();
            }

            // There is no wait here: the test expects the button's run to have finished once the
            // click returns.
            Assert.Equal("ok", machine.OutputColumn("Operation Status").First());
            Assert.Contains(machine.OutputName, machine.Mails().Single());
        }

        [Fact]
        public void AMissingSecondTreeLeavesTheFirstTreeToTheRun()
        {
            // Code 456 lives only in the second tree. Pointing that tree at a missing folder
            // should turn rows two and four to not Ok, while 123 and 789 still copy.
            machine.Save(new Dictionary<string, string> { { "SecondSearchPath", machine.Path("nessuna") } });

            // This calls Automation.Run on the table that ExcelUtils.GetExcelDT reads, skipping
            // the form and its worker.
            Assert.Equal("OK", new Automation().Run(ExcelUtils.GetExcelDT(machine.Path("in"), "input.xlsx")));

            Assert.Equal(new[] { "ok", "not Ok", "ok", "not Ok" }, machine.OutputColumn("Operation Status"));
        }

        [Fact]
        public void SalvaWritesTheSettingsIntoTheConfigFile()
        {
            machine.Save(new Dictionary<string, string> { { "Hour", "07" }, { "Sender", "altro@example.com" } });

            // Opening the file again, rather than reading ConfigurationManager.AppSettings, checks
            // what Salva wrote to disk. Keys not passed to Save keep the values Reset wrote.
            var written = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings;
            Assert.Equal("07", written["Hour"].Value);
            Assert.Equal("altro@example.com", written["Sender"].Value);
            Assert.Equal(machine.Path("in"), written["InputFilePath"].Value);
        }

        [Fact]
        public void TheDictionarySnapshotRoundTripsThroughItsSetting()
        {
            // Reset deleted the dict folder, so no snapshot exists yet and an empty dictionary is
            // expected.
            Assert.Empty(DictionaryDeserialize<int, object>.Deserialize());
            var dict = new Dictionary<int, object> { { 123, "C001" }, { 456, "C002" } };

            new DictionarySerializer<int, object>(dict).Serialize();

            Assert.True(File.Exists(ConfigurationManager.AppSettings["SerializedDictPath"]));
            Assert.Equal(dict, DictionaryDeserialize<int, object>.Deserialize());

            // A value that can't be written fails the call and leaves the snapshot as it was.
            var unwritable = new Dictionary<int, object> { { 789, new System.Net.Mail.MailAddress(Machine.Recipient) } };
            Assert.ThrowsAny<Exception>(() => new DictionarySerializer<int, object>(unwritable).Serialize());
            Assert.Equal(dict, DictionaryDeserialize<int, object>.Deserialize());
        }

        private static T Field<T>(object owner, string name)
        {
            // With a wrong name, GetField returns null and this line throws
            // NullReferenceException.
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>
        /// What the schedule's timer does each minute.
        /// </summary>
        private static void Tick(Form1 form)
        {
            // This calls the private handler with a null sender, so the schedule check runs now
            // instead of waiting for the timer.
            typeof(Form1).GetMethod("timer1_Tick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });
        }

        /// <summary>
        /// Pumps the form's messages until its worker has finished and reported back.
        /// </summary>
        private static void WaitForTheRun(Form1 form)
        {
            var worker = Field<System.ComponentModel.BackgroundWorker>(form, "backgroundWorker1");
            // After 60 seconds the loop gives up, and the assertion below fails the test instead
            // of letting it hang.
            DateTime end = DateTime.Now.AddSeconds(60);
            do
            {
                // The worker's completion is posted to this UI thread. Without DoEvents it never
                // runs, and IsBusy stays true.
                Application.DoEvents();
                System.Threading.Thread.Sleep(50);
            } while (worker.IsBusy && DateTime.Now < end);
            Assert.False(worker.IsBusy);
        }

        /// <summary>
        /// The folders, the input workbooks, the settings and the SMTP server that the tests share.
        /// </summary>
        public class Machine : IDisposable
        {
            public const string Recipient = "ufficio@example.com";
            /// <summary>
            /// All test folders live under one fixed temp folder, which is reused from run to run.
            /// </summary>
            private readonly string root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "prilalia-tests");
            private readonly System.Diagnostics.Process smtp;
            private readonly int port;

            public Machine()
            {
                // Binding port 0 lets the system pick a free port, which is read and then released
                // for the SMTP server.
                var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                listener.Start();
                port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                Directory.CreateDirectory(root);
                // aiosmtpd's Mailbox handler stores each received message as a file in a maildir
                // under mail.
                smtp = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/usr/bin/python3",
                    "-m aiosmtpd -n -l 127.0.0.1:" + port + " -c aiosmtpd.handlers.Mailbox " + Path("mail")) { UseShellExecute = false });
                // This polls every 100 ms until a connection succeeds. After 20 seconds the filter
                // stops catching the SocketException, so the fixture fails.
                for (DateTime end = DateTime.Now.AddSeconds(20); ; System.Threading.Thread.Sleep(100))
                {
                    try { new System.Net.Sockets.TcpClient("127.0.0.1", port).Close(); break; }
                    catch (System.Net.Sockets.SocketException) when (DateTime.Now < end) { }
                }
            }

            /// <summary>
            /// This is the dated file name the program is expected to give its output, built by the
            /// program's own FileUtils.
            /// </summary>
            public string OutputName { get { return FileUtils.AppendDateToFileName("Esito.xls"); } }

            public string Path(string relative) { return System.IO.Path.Combine(root, relative); }

            public string Out(string relative) { return Path("out/" + relative); }

            /// <summary>
            /// Fresh folders and input workbooks, the settings pointed at them, and an empty mailbox.
            /// </summary>
            public void Reset()
            {
                // The mail folder is kept because the server holds that maildir; only its messages
                // are deleted.
                foreach (string folder in new[] { "in", "first", "second", "out", "log", "dict" })
                {
                    if (Directory.Exists(Path(folder)))
                        Directory.Delete(Path(folder), true);
                }
                foreach (string message in MailFiles())
                    File.Delete(message);

                WriteInput("input.xlsx", "DATA1");
                WriteInput("senza-data.xlsx", "DATA");
                // Each folder name holds the date amid extra text or spaces, and 456 sits under a
                // folder holding its code. The expected copies show these files found by date and
                // code.
                WriteFile("first/2021/marzo 2021/05.03.2021 /123.pdf", "pdf 123");
                WriteFile("second/archivio/05.03.2021/Cliente 456/ricevuta.jpg", "jpg 456");
                WriteFile("first/2021/dicembre 2021/JALRALOR 09.12.2021 /789.pdf", "pdf 789");
                // Hour and Minute start empty; tests that need a schedule set them. Port points at
                // this fixture's server.
                Save(new Dictionary<string, string>
                {
                    { "InputFilePath", Path("in") }, { "InputFileName", "input.xlsx" },
                    { "FirstSearchPath", Path("first") }, { "SecondSearchPath", Path("second") },
                    { "OutputFilePath", Path("out") }, { "OutputFileName", "Esito.xls" }, { "LogFolder", Path("log") },
                    { "SMTP_Server", "127.0.0.1" }, { "Port", port.ToString() }, { "SSL", "N" },
                    { "Sender", "mittente@example.com" }, { "Password", "segreta" }, { "StatusEmail", Recipient },
                    { "Hour", "" }, { "Minute", "" }, { "SerializedDictPath", Path("dict/snapshot.xml") }
                });
            }

            /// <summary>
            /// Fills Configurazione's boxes and clicks Salva. Mono's RefreshSection does nothing, so
            /// the settings that the process holds are then read again from the file.
            /// </summary>
            public void Save(Dictionary<string, string> settings)
            {
                // Configurazione only makes boxes for keys already in the config file, so every
                // key saved here must exist there, or setting Text on the missing box throws.
                using (var window = new Configurazione())
                {
                    window.Show();
                    foreach (var setting in settings)
                        window.Controls[setting.Key].Text = setting.Value;
                    ((Button)window.Controls["button1"]).PerformClick();
                }
                FieldInfo system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
                // This swaps ConfigurationManager's private configSystem for a fresh instance of
                // the same type, dropping cached sections.
                system.SetValue(null, Activator.CreateInstance(system.GetValue(null).GetType(), true));
            }

            /// <summary>
            /// Saves the clock's hour and minute, each written after prefix, within one minute.
            /// </summary>
            public void SaveTheTimeNow(string prefix)
            {
                DateTime now;
                do
                {
                    now = DateTime.Now;
                    Save(new Dictionary<string, string> { { "Hour", prefix + now.Hour }, { "Minute", prefix + now.Minute } });
                } while (DateTime.Now.Minute != now.Minute);
            }

            public List<string> Mails() { return MailFiles().Select(File.ReadAllText).ToList(); }

            private string[] MailFiles()
            {
                string received = Path("mail/new");
                // The server may not have created mail/new before any message arrives, so an empty
                // list stands for no mail.
                return Directory.Exists(received) ? Directory.GetFiles(received) : new string[0];
            }

            /// <summary>
            /// The output workbook's column under the given header, header row left out.
            /// </summary>
            public string[] OutputColumn(string header)
            {
                using (var stream = File.OpenRead(Out(OutputName)))
                {
                    ISheet sheet = new HSSFWorkbook(stream).GetSheetAt(0);
                    // Row 0 holds the headers, and the column is found by exact header text.
                    int column = sheet.GetRow(0).Cells.First(cell => cell.StringCellValue == header).ColumnIndex;
                    // LastRowNum counts from 0. With four data rows it is 4, so Range(1, 4) reads
                    // rows 1 to 4, each cell as a string.
                    return Enumerable.Range(1, sheet.LastRowNum).Select(r => sheet.GetRow(r).GetCell(column).StringCellValue).ToArray();
                }
            }

            /// <summary>
            /// Four rows, DATA1 (or the given header) fifth, with real dates: 123 in the first tree,
            /// 456 in the second (its code written as text with leading zeros), 789 in the first under
            /// another layout, 999 nowhere.
            /// </summary>
            private void WriteInput(string name, string dateHeader)
            {
                // The input is written as .xlsx, while Reset names the output Esito.xls.
                var book = new XSSFWorkbook();
                ISheet sheet = book.CreateSheet("Foglio1");
                ICellStyle date = book.CreateCellStyle();
                date.DataFormat = book.CreateDataFormat().GetFormat("dd/mm/yyyy");
                object[][] rows =
                {
                    new object[] { "COD_VEL", "CONTRATTO", "NOME", "IMPORTO", dateHeader },
                    new object[] { 123, "C001", "Rossi", 10.5, new DateTime(2021, 3, 5) },
                    new object[] { "00456", "C002", "Bianchi", 20, new DateTime(2021, 3, 5) },
                    new object[] { 789, "C003", "Verdi", 30, new DateTime(2021, 12, 9) },
                    new object[] { 999, "C004", "Neri", 40, new DateTime(2021, 12, 9) },
                };
                for (int r = 0; r < rows.Length; r++)
                {
                    IRow row = sheet.CreateRow(r);
                    for (int c = 0; c < rows[r].Length; c++)
                    {
                        ICell cell = row.CreateCell(c);
                        object value = rows[r][c];
                        // Strings stay text, so "00456" keeps its zeros; ints and doubles become
                        // numeric cells.
                        if (value is string)
                            cell.SetCellValue((string)value);
                        else if (value is DateTime)
                        {
                            // A date is stored as a number; the dd/mm/yyyy style marks it as a
                            // date.
                            cell.SetCellValue((DateTime)value);
                            cell.CellStyle = date;
                        }
                        else
                            cell.SetCellValue(Convert.ToDouble(value));
                    }
                }
                Directory.CreateDirectory(Path("in"));
                using (var stream = File.Create(Path("in/" + name)))
                    book.Write(stream);
            }

            private void WriteFile(string relative, string text)
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path(relative)));
                File.WriteAllText(Path(relative), text);
            }

            public void Dispose()
            {
                // This ends the SMTP server when the fixture is disposed; the folders under the
                // temp root stay in place.
                smtp.Kill();
            }
        }
    }
}
