/*
 * Static test entry points that run the Excel pipeline stage by stage: read the configured input
 * workbook into a 2D array, turn it into a DataTable, then write it back out or hand it to
 * Automation. Paths and file names come from appSettings once, when the type's static fields
 * initialise. AutomationTest mails the output file only when the run reports "OK"; otherwise it
 * only logs.
 */
using PrilaLia.Utils;
using Logging;
using System;
using System.Configuration;
using System.IO;
using static PrilaLia.Utils.ExcelUtils;

namespace PrilaLia.Tests
{
    class JalralorTesting
    {
        public static string inputFilePath    = ConfigurationManager.AppSettings["InputFilePath"];
        public static string inputFilename    = ConfigurationManager.AppSettings["InputFileName"];
        public static string outputFilepath   = ConfigurationManager.AppSettings["OutputFilePath"];
        public static string outputFileName = ConfigurationManager.AppSettings["OutputFilename"];

        public static void AutomationTest()
        {
            var automation = new Automation();
            if (automation.Run(ExcelUtils.GetExcelDT(inputFilePath, inputFilename)) == "OK")
            {
                // The attachment name is stamped with today's date by AppendDateToFileName, so it
                // points at an output file only if that file carries the same stamp from the same
                // day.
                MailUtils.SendMail(ConfigurationManager.AppSettings["Sender"],
                    ConfigurationManager.AppSettings["StatusEmail"],
                    "CALNERIO IMPORTO SINGOLE RATA " + DateTime.Now.ToShortDateString(),
                    "CALNERIO prelievo dell’importo della singola rata : " + DateTime.Now.ToShortDateString(),
                    Path.Combine(ConfigurationManager.AppSettings["OutputFilePath"], FileUtils.AppendDateToFileName(ConfigurationManager.AppSettings["OutputFileName"]))
                    );
            }
            else
            {
                Logger.LogInfo("Excel file not exported");
            }
        }

        public static void ReadExcelTest(string path, string filename)
        {
            ReadExcel(path, filename);
        }

        public static void ArrayToDTTest(string path, string filename)
        {
            // ReadExcel returns null when the read fails.
            var data = ReadExcel(path, filename);
            ArrayToDT(data);
        }

        public static void ExportDtToExcel(string path, string filename)
        {
            var data = ReadExcel(inputFilePath, inputFilename);
            var dt = ArrayToDT(data);
            ExcelUtils.ExportDtToExcel(outputFilepath, dt, outputFileName);
        }

        public static void RenameOutputFile(string fileName)
        {
            FileUtils.AppendDateToFileName(fileName);
        }
    }
}
