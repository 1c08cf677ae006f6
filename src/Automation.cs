/*
 * Matches each data row of an input table to a file on disk, copies that file into a dated output
 * tree and exports the annotated table to Excel. Run adds three result columns and indexes the
 * second search tree by parsed COD_VEL once. It then handles every row after the header: it probes
 * three fixed path layouts under the first tree, and if none exists it scans the indexed files
 * whose parent folders match the row's code and date. Each hit is copied to a path built from
 * date, COD_VEL and CONTRATTO, and status, source and destination are written into the row. The
 * foundFile field is shared state: Run resets it for each row, and both searches set it.
 */
using System;
using System.Configuration;
using System.Data;
using System.Collections.Generic;
using System.IO;
using System.Globalization;

using Logging;

using PrilaLia.Utils;

namespace PrilaLia
{
   class Automation
   {

       /// <summary>
       /// Both search roots and both output settings are read once, when the instance is
       /// constructed.
       /// </summary>
       string searchPath1 = ConfigurationManager.AppSettings["FirstSearchPath"];
       string searchPath2 = ConfigurationManager.AppSettings["SecondSearchPath"];

       string outputFilePath = ConfigurationManager.AppSettings["OutputFilePath"];
       string outputFileName = ConfigurationManager.AppSettings["OutputFilename"];

       /// <summary>
       /// Reset by Run before each row and set by either search on a successful copy; Run checks it
       /// after both searches to decide whether the row is marked as not found.
       /// </summary>
       private bool foundFile = false;

       /// <summary>
       /// Created by AddNewColumns and written by Run and SearchFirstPathHardC, so AddNewColumns
       /// must run before any row is touched.
       /// </summary>
       private DataColumn statusColumn;
       private DataColumn destinationPath;
       private DataColumn sourcePath;

       /// <summary>
       /// Keyed by the FileUtils.ParseCodVel value of each file's code, so rows are looked up with
       /// the same parse.
       /// </summary>
       private Dictionary<int, List<FileInfo>> filesDict;

       public Automation()
       {
       }

       /// <summary>
       /// Returns whatever ExcelUtils.ExportDtToExcel returns, or "notok" when the DATA1 column is
       /// absent; the caller only mails on an exact "OK".
       /// </summary>
       public string Run(DataTable dt)
       {
           // Reads dt.Rows[0], so a table with no rows throws here before any search starts.
           AddNewColumns(dt);

           // Only the presence of DATA1 decides whether the run goes ahead; the other two columns
           // are looked up by name without a check.
           DataColumn dateCol = dt.Columns["DATA1"];
           DataColumn cod_vel = dt.Columns["COD_VEL"];
           DataColumn contratto = dt.Columns["CONTRATTO"];

           
           // Listed once before the loop, so each row is an in-memory lookup; null when the tree
           // can't be listed, and the loop then uses the first tree alone.
           filesDict = BuildDictionary(searchPath2);

           if (dateCol != null)
           {
               int index;
               foreach (DataRow row in dt.Rows)
               {
                   // The position is needed only to recognise row 0, which holds the header labels
                   // written by AddNewColumns.
                   index = dt.Rows.IndexOf(row);
                   this.foundFile = false;

                   // Row 0 carries labels rather than data, so it gets no search and no status.
                   if (index != 0)
                   {
                       // A row with an empty date or code skips both searches and falls through to
                       // the not-found marking below.
                       if (row[dateCol].ToString() != "" && row[cod_vel].ToString() != "")
                       {
                           // The first tree has priority; continue skips the not-found block
                           // because the method has already filled the row.
                           if (SearchFirstPathHardC(row))
                               continue;
                           else if (filesDict != null)
                           {

                               int cod_v_parsed = FileUtils.ParseCodVel(row[cod_vel].ToString());
                               if (filesDict.ContainsKey(cod_v_parsed))
                               {
                                   List<FileInfo> debtsList = filesDict[cod_v_parsed];
                                   foreach (FileInfo debt in debtsList)
                                   {
                                       // A bucket can hold files from several dates and folders;
                                       // only a file whose own folder is the code and whose parent
                                       // is the row's date folder is accepted.
                                       if (CheckParentDirs(debt, row[cod_vel].ToString(), row[dateCol].ToString()))
                                       {
                                           // Keeps the found file's own extension, whereas hits in
                                           // the first tree always get ".pdf".
                                           string dest_path = BuildDestionationPath(outputFilePath, row[dateCol].ToString(), row[contratto].ToString(), row[cod_vel].ToString(), debt.Extension);
                                           if (dest_path != "")
                                           {
                                               // Only the first accepted file is copied; the break
                                               // means list order decides which one wins when
                                               // several match.
                                               FileUtils.CopyRenamed(debt.Directory.FullName + "\\" + debt.Name, dest_path);
                                               row[statusColumn] = "ok";
                                               foundFile = true;
                                               row[destinationPath] = dest_path;
                                               row[sourcePath] = debt.Directory.FullName + "\\" + debt.Name;

                                               break;
                                           }
                                       }



                                   }
                               }
                           }
                       }

                       // Also true for rows that had an empty date or code and never searched.
                       if (!this.foundFile)
                       {
                           row[sourcePath] = "File non trovato.";
                           row[statusColumn] = "not Ok";
                           row[destinationPath] = "File non trovato";
                       }
                   }

               }
               //finally, export the output file to the specified directory
               outputFileName = FileUtils.AppendDateToFileName(outputFileName);
               // The field itself is overwritten with the dated name, so a second Run on the same
               // instance starts from the already dated name.
               return ExcelUtils.ExportDtToExcel(outputFilePath, dt, outputFileName);
           }
           else
           {
               // "notok" differs from "OK", so the caller logs instead of mailing.
               Logger.LogInfo("Required Date column was not found in the input file.");
               return "notok";
           }
       }


       /// <summary>
       /// Creates new DataColumn objects on every call and keeps them in fields, so the row writes
       /// elsewhere always target this table's columns.
       /// </summary>
       private void AddNewColumns(DataTable dt)
       {
           statusColumn = new DataColumn("Status");
           destinationPath = new DataColumn("Path");
           sourcePath = new DataColumn("SourcePath");

           dt.Columns.Add(destinationPath);
           dt.Columns.Add(sourcePath);
           dt.Columns.Add(statusColumn);


           // The sheet's first row carries header text, so the new columns get their labels there
           // rather than as column captions.
           DataRow headerRow = dt.Rows[0];
           headerRow[statusColumn] = "Operation Status";
           headerRow[sourcePath] = "Path of Source";
           headerRow[destinationPath] = "Path of Destination";
  

       }

       /// <summary>
       /// Builds rootDir\yyyy\MONTH yyyy\dd.MM.yyyy \code.pdf; for 5 March 2021 and code "456" the
       /// date folder is "05.03.2021 " with a trailing space, and the result is "" when either
       /// input is empty.
       /// </summary>
       public string BuildPossibleFPath(string extractedDate, string codClient, string rootDir)
       {
           string result = "";

           DateTime parsedDate = DateTime.MinValue;

           if (extractedDate != "" && codClient != "")
           {
               // DateTime.Parse uses the current culture and throws FormatException on unreadable
               // text, which nothing in Run catches.
               parsedDate = DateTime.Parse(extractedDate);

               var en = new CultureInfo("en-US");

               // The English name is taken first, so FileUtils.enCultureToItalian always receives
               // the same uppercase input whatever the machine's culture.
               String monthName = en.DateTimeFormat.GetMonthName(parsedDate.Month).ToUpper();
               monthName = FileUtils.enCultureToItalian(monthName);

               string year = parsedDate.Year.ToString();

               // The quoted dots are literal, and the trailing space in the format is part of the
               // folder name probed on disk.
               string folderDate = parsedDate.ToString("dd'.'MM'.'yyyy ");

               result = Path.Combine(rootDir, year + "\\" + monthName + " " + year + "\\" + folderDate + "\\" + codClient + ".pdf");
           }

           return result;
       }

       /// <summary>
       /// Same layout as BuildPossibleFPath, but the date folder uses underscores, e.g. "05_03_2021
       /// ", again with a trailing space.
       /// </summary>
       public string BuildPossibleFPath1(string extractedDate, string codClient, string rootDir)
       {
           string result = "";

           DateTime parsedDate = DateTime.MinValue;

           if (extractedDate != "" && codClient != "")
           {
               parsedDate = DateTime.Parse(extractedDate);

               var en = new CultureInfo("en-US");

               String monthName = en.DateTimeFormat.GetMonthName(parsedDate.Month).ToUpper();
               monthName = FileUtils.enCultureToItalian(monthName);

               string year1 = parsedDate.Year.ToString();

               string folderDate = parsedDate.ToString("dd'_'MM'_'yyyy ");

               result = Path.Combine(rootDir, year1 + "\\" + monthName + " " + year1 + "\\" + folderDate + "\\" + codClient + ".pdf");
           }

           return result;
       }

       /// <summary>
       /// Same layout with the date folder prefixed, e.g. "JALRALOR 05.03.2021 ".
       /// </summary>
       public string BuildPossibleFPath2(string extractedDate, string codClient, string rootDir)
       {
           string result = "";

           DateTime parsedDate = DateTime.MinValue;

           if (extractedDate != "" && codClient != "")
           {
               parsedDate = DateTime.Parse(extractedDate);

               var en = new CultureInfo("en-US");

               String monthName = en.DateTimeFormat.GetMonthName(parsedDate.Month).ToUpper();
               monthName = FileUtils.enCultureToItalian(monthName);

               string year = parsedDate.Year.ToString();

               string folderDate = parsedDate.ToString("dd'.'MM'.'yyyy ");
               // The date part still ends in a space, so the folder probed is the prefix, a space,
               // the date and a final space.
               result = Path.Combine(rootDir, year + "\\" + monthName + " " + year + "\\JALRALOR "  + folderDate + "\\" + codClient + ".pdf");
           }
           return result;
       }



       /// <summary>
       /// Builds root\yyyy\MONTH yyyy\dd.MM.yyyy\cod_vel\contratto+ext with no trailing space; for
       /// 5 March 2021, "456", "C1" and ".pdf" this gives root\2021\&lt;month&gt;
       /// 2021\05.03.2021\456\C1.pdf, and "" when date or contratto is empty.
       /// </summary>
       public string BuildDestionationPath(string destinationPathRoot, string extractedDate, string contratto, string cod_vel, string ext)
       {

           string result = "";

           if (extractedDate!="" && contratto!="")
           { 
           DateTime parsedDate = DateTime.Parse(extractedDate);


           var en = new CultureInfo("en-US");
           String monthName = en.DateTimeFormat.GetMonthName(parsedDate.Month).ToUpper();
           monthName = FileUtils.enCultureToItalian(monthName);
           
           string year = parsedDate.Year.ToString();

           String folderDate = parsedDate.ToString("dd'.'MM'.'yyyy");
       
           // Path.Combine only joins the root; the rest is concatenated with backslashes, so the
           // separators are Windows ones.
           result = Path.Combine( destinationPathRoot, year + "\\" + monthName +  " "+  year + "\\" + folderDate + "\\" + cod_vel + "\\" + contratto + ext);

           }

           return result;
       }

       /// <summary>
       /// Lists the second tree, filters it through RemovePtlE and groups the files by parsed
       /// client code. Returns null when the tree can't be listed, and Run goes on with the first
       /// tree alone.
       /// </summary>
       public Dictionary<int, List<FileInfo>> BuildDictionary(string searchDir)
       {
           IEnumerable<FileInfo> filesInfo = null;
           Dictionary<int, List<FileInfo>> filesDict = new Dictionary<int, List<FileInfo>>();

           filesInfo = FileUtils.BuildFileList(new DirectoryInfo(searchDir));
           if (filesInfo == null)
               return null;
           filesInfo = FileUtils.RemovePtlE(filesInfo);
           filesDict = FileUtils.BuildDictionaryFromFilesList(filesInfo);
           
           return filesDict;
       }


       /// <summary>
       /// Accepts a file only if it sits at ...\dd.MM.yyyy\&lt;code&gt;\file. The folder code and
       /// the COD_VEL cell are both parsed, so "00456" or " 456 " match a folder of 456.
       /// </summary>
       private bool CheckParentDirs(FileInfo debt, string cod_vel, string data)
       {

           // The date is compared against FolderDateFormat, which has no trailing space, so only a
           // parent folder named exactly dd.MM.yyyy matches.
           if ( (FileUtils.ParseCodVel(debt.Directory.Name) == FileUtils.ParseCodVel(cod_vel)) 
               && (debt.Directory.Parent.Name == FolderDateFormat(data)))
               return true;

           return false;
       }

       /// <summary>
       /// Returns "" for an empty date; otherwise the same dd.MM.yyyy text BuildDestionationPath
       /// uses for its date folder.
       /// </summary>
       private string FolderDateFormat(string input_file_date)
       {
           string result = "";
           DateTime parsedDate = DateTime.MinValue;

           if (input_file_date != "")
           {
               parsedDate = DateTime.Parse(input_file_date);

               string folderDate = parsedDate.ToString("dd'.'MM'.'yyyy");

               return folderDate;

           }
           return result;
       }

       /// <summary>
       /// Tries the dot, underscore and prefixed layouts in that order, and the first existing file
       /// that gets a non-empty destination is copied. A file found while CONTRATTO is empty gives
       /// an empty destination, so the next layout is tried and the method can end with false.
       /// </summary>
       private bool SearchFirstPathHardC(DataRow row)
       {

           // Cells are read by column name here, not through the DataColumn variables Run holds.
           string possbll_path = BuildPossibleFPath(row[("DATA1")].ToString(), row[("COD_VEL")].ToString(), searchPath1);
           string possbll_path1 = BuildPossibleFPath1(row[("DATA1")].ToString(), row[("COD_VEL")].ToString(), searchPath1);
           string possbll_path2 = BuildPossibleFPath2(row[("DATA1")].ToString(), row[("COD_VEL")].ToString(), searchPath1);



           if (possbll_path != "" && File.Exists(possbll_path))
           {
               // The destination always ends in ".pdf" because all three layouts only probe .pdf
               // files.
               string dest_path = BuildDestionationPath(outputFilePath, row[("DATA1")].ToString(), row[("CONTRATTO")].ToString(), row[("COD_VEL")].ToString(), ".pdf");
               if (dest_path != "")
               {

                   FileUtils.CopyRenamed(possbll_path, dest_path);
                   row[statusColumn] = "ok";
                   foundFile = true;
                   row[destinationPath] = dest_path;
                   row[sourcePath] = possbll_path;
                   return true;
               }
           }

           if (possbll_path1 != "" && File.Exists(possbll_path1))
           {
               string dest_path = BuildDestionationPath(outputFilePath, row[("DATA1")].ToString(), row[("CONTRATTO")].ToString(), row[("COD_VEL")].ToString(), ".pdf");
               if (dest_path != "")
               {

                   FileUtils.CopyRenamed(possbll_path1, dest_path);
                   row[statusColumn] = "ok";
                   foundFile = true;
                   row[destinationPath] = dest_path;
                   row[sourcePath] = possbll_path1;
                   return true;
               }
           }


            if (possbll_path2 != "" && File.Exists(possbll_path2))
            {
                string dest_path = BuildDestionationPath(outputFilePath, row[("DATA1")].ToString(), row[("CONTRATTO")].ToString(), row[("COD_VEL")].ToString(), ".pdf");
                if (dest_path != "")
                {

                    FileUtils.CopyRenamed(possbll_path2, dest_path);
                    row[statusColumn] = "ok";
                    foundFile = true;
                    row[destinationPath] = dest_path;
                    row[sourcePath] = possbll_path2;
                    return true;
                }
            }
       


           // Leaves foundFile untouched, so Run goes on to the second tree.
           return false;
       }
   }
}
