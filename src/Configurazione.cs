/*
 * The constructor stacks one row per setting, 26 pixels apart, and names each text box after its
 * key. The Salva handler finds each box again by that name, and both loops walk the same opened
 * Configuration object.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.Windows.Forms;

namespace PrilaLia
{
    /// <summary>
    /// A label and a text box for each appSettings key of the program's config. Salva writes them
    /// back into that file, so that VerifyConfig and the next run read them.
    /// </summary>
    public class Configurazione : Form
    {
        private System.Windows.Forms.Button button1;
        private Configuration config;

        private void InitializeComponent()
        {
            this.button1 = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // button1
            // 
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 100;
            this.button1.Text = "Salva";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // Configurazione
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(460, 460);
            this.Controls.Add(this.button1);
            this.Name = "Configurazione";
            this.Text = "Configurazione";
            this.ResumeLayout(false);

        }

        public Configurazione()
        {
            InitializeComponent();
            config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

            int top = 12;
            foreach (KeyValueConfigurationElement setting in config.AppSettings.Settings)
            {
                this.Controls.Add(new Label { Text = setting.Key, Location = new Point(12, top + 3), AutoSize = true });
                this.Controls.Add(new TextBox { Name = setting.Key, Text = setting.Value, Location = new Point(150, top), Size = new Size(290, 20) });
                top += 26;
            }
            // This places Salva below the last row. With three settings, top goes 12, 38, 64, 90,
            // so the button sits at y 94.
            this.button1.Location = new Point(365, top + 4);
        }

        private void button1_Click(object sender, EventArgs e)
        {
            foreach (KeyValueConfigurationElement setting in config.AppSettings.Settings)
            {
                // This finds the box by the Name that the constructor gave it for this key.
                setting.Value = this.Controls[setting.Key].Text;
            }
            config.Save(ConfigurationSaveMode.Modified);
            // This drops the cached appSettings section, so later reads through
            // ConfigurationManager.AppSettings load the saved file.
            ConfigurationManager.RefreshSection("appSettings");
            this.Close();
        }
    }
}
