/*
 * Exposes the application's appSettings entries as static string getters. Each getter reads one
 * key from ConfigurationManager.AppSettings on every call and keeps nothing between calls. Only
 * the log folder getter adds logic, falling back to a LOG subfolder beside the executable.
 */
using System.Configuration;
using System.IO;


namespace PrilaLia
{
    public static class ConfigUtil
    {
        
        /// <summary>
        /// A key missing from the file makes the AppSettings indexer return null, so ToString
        /// throws NullReferenceException; the same holds for every getter here. Values come back
        /// unparsed, so settings such as SSL, Hour, Minute and Port stay text for the caller to
        /// convert.
        /// </summary>
        public static string GetUserLogin() { return ConfigurationManager.AppSettings["UserLogin"].ToString(); }
        public static string GetPasswordLogin() { return ConfigurationManager.AppSettings["PasswordLogin"].ToString(); }
        public static string GetSSL() { return ConfigurationManager.AppSettings["SSL"].ToString(); }
        public static string GetLogFolder()
        {
            string currentPath = ConfigurationManager.AppSettings["LogFolder"].ToString();
            string executableFolder = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            // This is an exact, case-sensitive string comparison. With the executable in C:\App, a
            // setting of C:\App still gives C:\App\LOG\, but C:\App\ with a trailing backslash is
            // returned as written, because GetDirectoryName yields no trailing separator.
            if (currentPath != "" && currentPath != executableFolder)
            {
                return currentPath;
            }
            else
            {
                // The fallback always ends in a backslash, while a configured folder is returned
                // exactly as written, so callers may receive either form.
                return Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath) + "\\LOG\\";
            }
        }
        public static string GetHour() { return ConfigurationManager.AppSettings["Hour"].ToString(); }
        public static string GetMinute() { return ConfigurationManager.AppSettings["Minute"].ToString(); }
        public static string GetExcelPath() { return ConfigurationManager.AppSettings["InputFilePath"].ToString(); }
        public static string GetExcelName() { return ConfigurationManager.AppSettings["InputFileName"].ToString(); }
        public static string GetOutputFilePath() { return ConfigurationManager.AppSettings["OutPutFilePath"].ToString(); }
        public static string GetOutputFileName() { return ConfigurationManager.AppSettings["OutPutFileName"].ToString(); }
        public static string GetFirstSearchPath() { return ConfigurationManager.AppSettings["FirstSearchPath"].ToString(); }
        public static string GetSecondSearchPath() { return ConfigurationManager.AppSettings["SecondSearchPath"].ToString(); }
        public static string GetURLServer() { return ConfigurationManager.AppSettings["URLServer"].ToString(); }
        public static string GetUserDB() { return ConfigurationManager.AppSettings["UserDB"].ToString(); }
        public static string GetPasswordDB() { return ConfigurationManager.AppSettings["PasswordDB"].ToString(); }
        public static string GetNameDB() { return ConfigurationManager.AppSettings["NameDB"].ToString(); }
        public static string GetSMTPServer() { return ConfigurationManager.AppSettings["SMTP_SERVER"].ToString(); }
        public static string GetStatusEmail() { return ConfigurationManager.AppSettings["StatusEmail"].ToString(); }
        public static string GetSMTPPort() { return ConfigurationManager.AppSettings["Port"].ToString(); }
        public static string GetSender() { return ConfigurationManager.AppSettings["Sender"].ToString(); }
        public static string GetSenderPassword() { return ConfigurationManager.AppSettings["Password"].ToString(); }
        
    }
}
