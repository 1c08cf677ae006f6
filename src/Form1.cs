/*
 * Hidden tray form that starts the automation either from the tray menu or at a configured hour
 * and minute checked by a one-minute timer. Both starts run WrappedAutomation on a
 * BackgroundWorker, which loads the input sheet, calls Automation.Run and mails the exported file
 * when the result is "OK". RunWorkerCompleted re-enables the menu items and shows a done or failed
 * balloon. Menu items are disabled while a run is active, since RunWorkerAsync on a busy worker
 * throws, and the started flag keeps a timer tick from launching during a run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Configuration;
using System.IO;

using Logging;
using PrilaLia.Utils;

namespace PrilaLia
{
    public class Form1 : Form
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.NotifyIcon notifyIcon1;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem configurazioneToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem startToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem manualeToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem pianificataToolStripMenuItem;
        private System.Windows.Forms.Timer timer1;
        private System.ComponentModel.BackgroundWorker backgroundWorker1;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button testsButton;
        private System.Windows.Forms.Button button3;
        /// <summary>
        /// Set by the worker when a run begins and cleared in its finally block; timer1_Tick reads
        /// it before starting.
        /// </summary>
        private bool started;



        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.configurazioneToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.startToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.manualeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.pianificataToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.button1 = new System.Windows.Forms.Button();
            this.testsButton = new System.Windows.Forms.Button();
            this.button3 = new System.Windows.Forms.Button();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.ContextMenuStrip = this.contextMenuStrip1;
            this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
            this.notifyIcon1.Text = "JALRALOR CHIUSURA LOTTO";
            this.notifyIcon1.Visible = true;
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.configurazioneToolStripMenuItem,
            this.startToolStripMenuItem,
            this.exitToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(158, 70);
            // 
            // configurazioneToolStripMenuItem
            // 
            this.configurazioneToolStripMenuItem.Name = "configurazioneToolStripMenuItem";
            this.configurazioneToolStripMenuItem.Size = new System.Drawing.Size(157, 22);
            this.configurazioneToolStripMenuItem.Text = "Configurazione";
            this.configurazioneToolStripMenuItem.Click += new System.EventHandler(this.configurazioneToolStripMenuItem_Click);
            // 
            // startToolStripMenuItem
            // 
            this.startToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.manualeToolStripMenuItem,
            this.pianificataToolStripMenuItem});
            this.startToolStripMenuItem.Name = "startToolStripMenuItem";
            this.startToolStripMenuItem.Size = new System.Drawing.Size(157, 22);
            this.startToolStripMenuItem.Text = "Start";
            // 
            // manualeToolStripMenuItem
            // 
            this.manualeToolStripMenuItem.Name = "manualeToolStripMenuItem";
            this.manualeToolStripMenuItem.Size = new System.Drawing.Size(161, 22);
            this.manualeToolStripMenuItem.Text = "Manuale";
            this.manualeToolStripMenuItem.Click += new System.EventHandler(this.manualeToolStripMenuItem_Click);
            // 
            // pianificataToolStripMenuItem
            // 
            this.pianificataToolStripMenuItem.Name = "pianificataToolStripMenuItem";
            this.pianificataToolStripMenuItem.Size = new System.Drawing.Size(161, 22);
            this.pianificataToolStripMenuItem.Text = "Pianificata Start";
            this.pianificataToolStripMenuItem.Click += new System.EventHandler(this.pianificataToolStripMenuItem_Click);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(157, 22);
            this.exitToolStripMenuItem.Text = "Exit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // timer1
            // 
            this.timer1.Interval = 60000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
            this.backgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(34, 84);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 1;
            this.button1.Text = "button1";
            this.button1.UseVisualStyleBackColor = true;
            // 
            // testsButton
            // 
            this.testsButton.Location = new System.Drawing.Point(115, 149);
            this.testsButton.Name = "testsButton";
            this.testsButton.Size = new System.Drawing.Size(75, 23);
            this.testsButton.TabIndex = 2;
            this.testsButton.Text = "Tests";
            this.testsButton.UseVisualStyleBackColor = true;
            this.testsButton.Click += new System.EventHandler(this.testsButton_Click);
            // 
            // button3
            // 
            this.button3.Location = new System.Drawing.Point(168, 83);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(75, 23);
            this.button3.TabIndex = 3;
            this.button3.Text = "button3";
            this.button3.UseVisualStyleBackColor = true;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(292, 273);
            this.Controls.Add(this.button3);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.testsButton);
            this.Name = "Form1";
            this.ShowInTaskbar = false;
            this.Text = "Form1";
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Minimised and kept out of the taskbar, so only the tray icon is visible.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            this.ShowInTaskbar = false;
            this.WindowState = FormWindowState.Minimized;

        }

        /// <summary>
        /// Show is non-modal, so each click opens another configuration window.
        /// </summary>
        private void configurazioneToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Configurazione config = new Configurazione();
            config.Show();
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Taken out of the tray while the display is still open, so that nothing is left to
            // remove from it at shutdown.
            notifyIcon1.Visible = false;
            this.Close();
        }

        private void manualeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Refuses to start unless every required setting is filled in.
            if (VerifyConfig())
            {
                // Both items stay disabled for the run; RunWorkerCompleted restores them because
                // it sees pianificata disabled.
                pianificataToolStripMenuItem.Enabled = false;
                manualeToolStripMenuItem.Enabled = false;
                backgroundWorker1.RunWorkerAsync();
            }
            else
                MessageBox.Show("Si prega di compilare tutti i campi di configurazione!");

        }

        private void pianificataToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (VerifyConfig())
            {
                // The menu text is the toggle state: text containing "start" means the schedule is
                // off and this click turns it on.
                if (pianificataToolStripMenuItem.Text.ToLower().Contains("start"))
                {
                    manualeToolStripMenuItem.Enabled = false;
                    pianificataToolStripMenuItem.Text = "Pianificata Stop";
                    // Manual start stays disabled while the schedule is on.
                    timer1.Enabled = true;
                }
                else
                {
                    manualeToolStripMenuItem.Enabled = true;
                    pianificataToolStripMenuItem.Text = "Pianificata Start";
                    timer1.Stop();
                }
            }
            else
                MessageBox.Show("Si prega di compilare tutti i campi di configurazione!");
        }

        /// <summary>
        /// Ticks every 60000 ms. The hour and minute are compared as numbers, so "9" and "09" both
        /// match; a setting that is not a number never does.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            // The whole hour passes the first check, and the minute check below narrows it to one
            // minute.
            if (int.TryParse(ConfigUtil.GetHour(), out int hour) && hour == DateTime.Now.Hour)
            {
                // started keeps a tick in the configured minute from calling RunWorkerAsync while
                // a run is still going.
                if (((int.TryParse(ConfigUtil.GetMinute(), out int minute) && minute == DateTime.Now.Minute) && (!started)))
                {
                    // Disabling this item is the signal RunWorkerCompleted uses to restore the
                    // menu afterwards.
                    pianificataToolStripMenuItem.Enabled = false;
                    notifyIcon1.Visible = true;
                    notifyIcon1.ShowBalloonTip(3000, "JALRALOR CHIUSURA automation", "Exporting began", ToolTipIcon.None);
                    backgroundWorker1.RunWorkerAsync();
                }
            }
        }

        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on the worker thread; an exception thrown here arrives as e.Error in
            // RunWorkerCompleted.
            WrappedAutomation();

        }

        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Only when a start disabled it.
            if (pianificataToolStripMenuItem.Enabled == false)
            {
                pianificataToolStripMenuItem.Enabled = true;
                // Stays disabled while the schedule is on, as Pianificata Start left it.
                manualeToolStripMenuItem.Enabled = !timer1.Enabled;
            }

            // A run that threw is logged and reported as failed, not as done.
            if (e.Error != null)
            {
                Logger.LogInfo(e.Error);
                notifyIcon1.ShowBalloonTip(3000, "JALRALOR CHIUSURA automation", "Exporting failed", ToolTipIcon.Error);
            }
            else
                notifyIcon1.ShowBalloonTip(3000, "JALRALOR CHIUSURA automation", "Exporting done", ToolTipIcon.None);
        }

        private void testsButton_Click(object sender, EventArgs e)
        {
            // Runs on the UI thread, unlike the menu and timer starts.
            Tests.JalralorTesting.AutomationTest();

        }

        private void WrappedAutomation()
        {
        
                // Settings are read on every run, so configuration changes apply from the next
                // run.
                string inputPath = ConfigurationManager.AppSettings["InputFilePath"];
                string inputName = ConfigurationManager.AppSettings["InputFileName"];

                // The tray icon belongs to the UI thread, which must show the balloon.
                this.Invoke(new Action(() =>
                {
                notifyIcon1.Visible = true;
                notifyIcon1.ShowBalloonTip(3000, "Jalralor Chiusura automation", "Exporting began", ToolTipIcon.None);
                }));

                // Set after the start balloon is requested and before any work, so a tick during
                // the run sees it.
                this.started = true;
            // Cleared in finally, so a run that throws does not block every later scheduled start.
            try
            {
                Automation automation = new Automation();
                // Exceptions from loading the sheet or from Run pass through finally and surface
                // as e.Error.
                string operationResult = automation.Run( ExcelUtils.GetExcelDT ( inputPath,inputName));


                // Exact, case-sensitive comparison; "notok" or any other export result only logs.
                if (operationResult == "OK")
                {
                    // The attachment path is rebuilt from the settings with AppendDateToFileName,
                    // so it must produce the same name Automation.Run exported for the attachment
                    // to exist.
                    MailUtils.SendMail(ConfigurationManager.AppSettings["Sender"],
                                          ConfigurationManager.AppSettings["StatusEmail"],
              
            "TERMINE LAVORAZIONE ricerca contabili JALRALOR chiusura affidamento ",
            @" la presente per informarVi che sono state ricercate le copie contabili dell’affidamento chiuso, si prega di verificare il file in allegato per le copie non trovate, inoltre nel seguente percorso " + ConfigurationManager.AppSettings["OutputFilePath"] + " e’ presente il file contenente quelle trovate.",
                                          Path.Combine(ConfigurationManager.AppSettings["OutputFilePath"], FileUtils.AppendDateToFileName(ConfigurationManager.AppSettings["OutputFileName"])));
                }
                else
                {
                    Logger.LogInfo("Excel file not exported");
                }
            }
            finally
            {
                started = false;
            }
                // Logged only when the run did not throw.
                Logger.LogInfo("Done with the automation on" + DateTime.Now.ToString());


            
        }

        /// <summary>
        /// True only when every listed setting returned by ConfigUtil is non-empty.
        /// </summary>
        private bool VerifyConfig()
        {
            if (String.IsNullOrEmpty(ConfigUtil.GetExcelName()) || String.IsNullOrEmpty(ConfigUtil.GetExcelPath()) || String.IsNullOrEmpty(ConfigUtil.GetFirstSearchPath())
                || String.IsNullOrEmpty(ConfigUtil.GetLogFolder()) || String.IsNullOrEmpty(ConfigUtil.GetOutputFileName()) || String.IsNullOrEmpty(ConfigUtil.GetOutputFilePath())
                || String.IsNullOrEmpty(ConfigUtil.GetSecondSearchPath()) || String.IsNullOrEmpty(ConfigUtil.GetSender()) || String.IsNullOrEmpty(ConfigUtil.GetSenderPassword())
                || String.IsNullOrEmpty(ConfigUtil.GetSMTPPort()) || String.IsNullOrEmpty(ConfigUtil.GetSMTPServer()) || String.IsNullOrEmpty(ConfigUtil.GetSSL())
                || String.IsNullOrEmpty(ConfigUtil.GetStatusEmail()) || String.IsNullOrEmpty(ConfigUtil.GetLogFolder()))
                return false;
            return true;

        }
    }
}
