/*
 * Sends one message with a single file attachment through the SMTP server named in the app
 * settings, logging success or failure instead of throwing. SSL follows the "Y" setting but is
 * forced on for any host containing "gmail", and the credentials come from the Sender and Password
 * settings.
 */
using System;
using System.Linq;
using System.Configuration;

using System.Net;
using System.Net.Mail;

using Logging;
using System.Globalization;

namespace PrilaLia.Utils
{
    class MailUtils
    {
        /// <summary>
        /// The Attachment constructor opens filePath, so a missing file throws; the outer catch
        /// logs it and nothing is sent.
        /// </summary>
        public static void SendMail(string from, string to, string subject, string body, string filePath)
        {

            try
            {
                using (System.Net.Mail.MailMessage mail = new System.Net.Mail.MailMessage())
                {
                    mail.From = new System.Net.Mail.MailAddress(from);
                    mail.To.Add(new System.Net.Mail.MailAddress(to));
                    mail.Subject = subject;
                    mail.Body = body;

                    System.Net.Mail.Attachment attachment;
                    attachment = new System.Net.Mail.Attachment(filePath);
                    mail.Attachments.Add(attachment);


                    System.Net.Mail.SmtpClient smtpClient = new System.Net.Mail.SmtpClient();

                    // Int32.Parse throws on a missing or non-numeric Port setting; the outer catch
                    // logs it.
                    smtpClient.Port = Int32.Parse(ConfigurationManager.AppSettings["Port"]);
                    smtpClient.Host = ConfigurationManager.AppSettings["SMTP_Server"];
                    if (ConfigUtil.GetSSL() == "Y")
                    {
                        smtpClient.EnableSsl = true;
                    }
                    else
                    {
                        smtpClient.EnableSsl = false;
                    }

                    // Overrides the SSL setting for these hosts.
                    if (ConfigurationManager.AppSettings["SMTP_Server"].Contains("gmail"))
                    {
                        smtpClient.EnableSsl = true;
                    }
                    smtpClient.Credentials = new System.Net.NetworkCredential(ConfigurationManager.AppSettings["Sender"],
                ConfigurationManager.AppSettings["Password"]);

                    // 300000 ms is five minutes.
                    smtpClient.Timeout = 300000;

                    // Send failures are caught here so the finally block still releases the
                    // attachment's file handle and the client's connection.
                    try
                    {
                        smtpClient.Send(mail);
                        string timestamp = DateTime.Now.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
                        // The logged recipient is read from the StatusEmail setting, not from the
                        // to parameter.
                        Logger.LogInfo(timestamp + "Message sent to: " + ConfigurationManager.AppSettings["StatusEmail"]);
                    }catch (Exception e)
                    {
                        string timestamp = DateTime.Now.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
                        Logger.LogInfo(timestamp + e.Message);
                    }
                    finally
                    {
                        foreach (Attachment att in mail.Attachments)
                        {
                            att.Dispose();
                        }
                        smtpClient.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogInfo(e.Message);
            }
        }

    }
}
