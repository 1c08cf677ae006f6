/*
 * File-system helpers for finding and grouping .pdf and .jpg documents under a
 * root\year\month\day\client folder layout, plus naming and file-opening utilities. FullDirList
 * fills the shared static files and folders lists recursively, while BuildFileList returns one
 * flat listing that BuildDictionaryFromFilesList groups by the digits in each file's parent folder
 * name via ParseParentDirectory. PrepareFilePath builds the day-folder path that TwoLevelTraverse
 * probes under each year and month folder to find a client folder. AppendDateToFileName stamps a
 * name with an Italian month, day and year.
 */
using Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace PrilaLia.Utils
{
    class FileUtils
    {
        /// <summary>
        /// Shared by every FullDirList call and only appended to here, so a second scan adds to the
        /// results of the first.
        /// </summary>
        public static List<FileInfo> files = new List<FileInfo>();
        public static List<DirectoryInfo> folders = new List<DirectoryInfo>();
         
        public static bool SearchInDirectory(string path, string keyword)
        {
            return false;
        }

        /// <summary>
        /// Copies only .pdf and .jpg, with a case-sensitive check, so .PDF is skipped; the
        /// destination folder is created first and an existing destination file is overwritten.
        /// </summary>
        public static void CopyRenamed(string oldFilename, string newFilename)
        {
            FileInfo oldFile = new FileInfo(oldFilename);
            FileInfo newFile = new FileInfo(newFilename);

            if (oldFile.Extension == ".pdf" || oldFile.Extension == ".jpg")
            {
                if (!newFile.Exists)
                {
                    //will create the year folder and 12 month folder if missing
                    FileInfo fi = new FileInfo(newFilename);
                    fi.Directory.Create();
                }
                File.Copy(oldFilename, newFilename, true);
            }
        }

        /// <summary>
        /// Depth-first: matching files of dir are added before recursing, and each subfolder is
        /// recorded in folders.
        /// </summary>
        public static void FullDirList(DirectoryInfo dir, string searchPattern)
        {
            try
            {
                // One folder at a time, so an inaccessible subfolder drops only its own files.
                foreach (FileInfo file in dir.GetFiles(searchPattern))
                {
                    files.Add(file);
                }
            }
            catch
            {
                Console.WriteLine("Directory {0}  \n could not be accessed!!!!", dir.FullName);
                return;  // We alredy got an error trying to access dir so dont try to access it again
            }

            // This listing is outside the try, so an error reading subfolders propagates to the
            // caller.
            foreach (DirectoryInfo subDir in dir.GetDirectories())
            {
                folders.Add(subDir);
                FullDirList(subDir, searchPattern);
            }
        }

        /// <summary>
        /// Expects root\year\month folders. Returns the built date folder plus codClient on the
        /// first subfolder whose name, reduced to digits, equals codClient. Otherwise returns "".
        /// </summary>
        public static string TwoLevelTraverse(string extractedDate, string codClient, DirectoryInfo rootDir)
        {
            var strings = new string[2];

            foreach (var year in Directory.GetDirectories(rootDir.FullName))
            {
                foreach (var month in Directory.GetDirectories(year))
                {
                    // The month folder is the base, so for folder M it probes M\year\MONTH
                    // year\dd.MM.yyyy \; an empty result, from an empty date or code, skips that
                    // month.
                    if ((strings[0] = PrepareFilePath(extractedDate, codClient, month)[0]) != "")
                    {
                        strings[1] = codClient;

                            if (Directory.Exists(strings[0]))
                            {
                                foreach (var client in Directory.GetDirectories(strings[0]))
                                {
                                    // Non-digits are stripped before comparing, so folder "Cliente
                                    // 0123" gives "0123", which matches codClient "0123" but not
                                    // "123".
                                    if (Regex.Replace(Path.GetFileName(client), "[^0-9]", "").Trim() == codClient)
                                    {
                                        return strings[0] += strings[1];
                                    }
                                }
                            }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Returns the day-folder path and codClient plus a separator, or two empty strings when
        /// either input is empty. DateTime.Parse follows the current culture and throws on text it
        /// cannot read.
        /// </summary>
        public static string[] PrepareFilePath(string extractedDate, string codClient, string initialPath)
        {
            var strings = new[] { "", "" };
            DateTime date = DateTime.MinValue;

            if ((extractedDate != "") && (codClient != ""))
            {
                date = DateTime.Parse(extractedDate);
                strings = new string[2];

                string currMonth = CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(date.Month).ToUpper();
                string year = date.Year.ToString();

                string dayNameFolder = date.ToString("dd'.'MM'.'yyyy ");// 09.12.2019)

                // With day 9 and month 12 under an English culture, initialPath "R" gives
                // R\year\DECEMBER year\09.12.year \ with a trailing space; the month name changes
                // with the culture.
                strings[0] = initialPath += @"\" + year + @"\" + currMonth + @" " + year + @"\" + dayNameFolder + @"\";
                strings[1] = codClient + @"\";

                return strings;
            }
            return strings;
        }

        /// <summary>
        /// One recursive listing; any error, such as one unreadable subfolder, loses the whole
        /// listing and returns null.
        /// </summary>
        public static IEnumerable<FileInfo> BuildFileList(DirectoryInfo rootDirectory)
        {
            IEnumerable<FileInfo> fileInfos = null;
            try
            {
                fileInfos = rootDirectory.GetFiles("*.*", SearchOption.AllDirectories);
            }catch (Exception e)
            {
                Logger.LogInfo(e);
            }

            return fileInfos;
        }

        //codVel and file
        public static Dictionary<int, List<FileInfo>> BuildDictionaryFromFilesList(IEnumerable<FileInfo> fileList)
        {
            Dictionary<int,List<FileInfo>> dict = new Dictionary<int, List<FileInfo>>();
            int x = 0;
            for (int i = 0; i < fileList.Count(); i++)
            {
                FileInfo fileInfo = fileList.ElementAt(i);

                // Only .pdf and .jpg with full paths under 260 characters are grouped; files whose
                // parent name has no digits land under key 0.
                if((fileInfo.Extension == ".pdf" || (fileInfo.Extension == ".jpg")))
                {
                if(fileInfo.FullName.Length < 260)
                    {
                        x = ParseParentDirectory(fileInfo);
                        if (!dict.ContainsKey(x))
                        {
                            dict.Add(x, new List<FileInfo> { fileInfo });
                        }
                        else
                        {
                            dict[x].Add(fileInfo);
                        }

                    }
                }
            }
            return dict;
        }

        /// <summary>
        /// Takes the digits of the parent folder name as an int: "Pratica 4521 B" gives 4521. No
        /// digits, an unreadable long path, or more digits than an int holds all give 0.
        /// </summary>
        public static int ParseParentDirectory(FileInfo file)
        {
            int ret = 0;
            string input;

            try
            {
                input = file.Directory.Name;
            }catch(PathTooLongException e)
            {
                Logger.LogInfo(e);
                return ret;
            }

            var digitsArr    = input.Where(c => Char.IsDigit(c)).ToArray();
            input = new string(digitsArr);
            try
            {
                if (input != "")
                {
                    ret = int.Parse(input);
                }
            }catch(OverflowException e)
            {
                Logger.LogInfo(e);
                return ret;
            }catch(Exception e)
            {
                Logger.LogInfo(e);
                return ret;
            }

            return ret;
        }

        /// <summary>
        /// Same digit extraction on a plain string, but an empty digit string reaches int.Parse and
        /// throws; that is logged and 0 is returned.
        /// </summary>
        public static int ParseCodVel(string theString)
        {
            int ret = 0;
            var digitsArr = theString.Where(c => Char.IsDigit(c)).ToArray();
            theString = new string(digitsArr);

            try
            {
                ret = int.Parse(theString);
            }
            catch (Exception e)
            {
                Logger.LogInfo(e);
                return ret;
            }
            return ret;
        }

        /// <summary>
        /// Inserts _month_day_year before the last dot: "report.xlsx" on the fifth of March becomes
        /// report_marzo_5_ plus the year and .xlsx, the day with no leading zero. A name without a
        /// dot makes Remove throw.
        /// </summary>
        public static string AppendDateToFileName(string fileName)
        {
            var name     = fileName.Remove(fileName.LastIndexOf("."));
            var ext      = fileName.Substring(fileName.LastIndexOf("."));

            var day      = DateTime.Now;
            var cult     = new CultureInfo("en-US");
            // Taken in en-US so the English name can be looked up in enCultureToItalian.
            string month = cult.DateTimeFormat.GetMonthName(day.Month).ToUpper();
            month        = enCultureToItalian(month);
            string stringDay,stringYear;

            stringDay = day.Day.ToString();

            stringYear = day.Year.ToString();

            return name + "_" + month + "_" + stringDay + "_" + stringYear + ext;
        }

        /// <summary>
        /// Maps an upper-case English month name to Italian; any other input throws
        /// KeyNotFoundException.
        /// </summary>
        public static string enCultureToItalian(string monthName)
        {
            Dictionary<string, string> dMonthsList = new Dictionary<string, string>
            {
                { "JANUARY", "gennaio" },
                { "FEBRUARY", "febbraio" },
                { "MARCH", "marzo" },
                { "APRIL", "aprile" },
                { "MAY", "maggio" },
                { "JUNE", "giugno" },
                { "JULY", "luglio" },
                { "AUGUST", "agosto" },
                { "SEPTEMBER", "settembre" },
                { "OCTOBER", "ottobre" },
                { "NOVEMBER", "novembre" },
                { "DECEMBER", "dicembre" }
            };

            return dMonthsList[monthName];


        }


        /// <summary>
        /// Opens an existing file or creates it, creating missing parent folders on the retry; the
        /// caller owns the returned stream.
        /// </summary>
        public static FileStream OpenFile(string path)
        {
            FileStream file = null;

            if (!File.Exists(path))
            {
                try
                {
                    file = File.Open(path, FileMode.Create);
                }
                catch (DirectoryNotFoundException)
                {
                    FileInfo fi = new FileInfo(path);
                    fi.Directory.Create();

                    file = File.Open(path, FileMode.CreateNew);
                }
            }
            else
            {
                file = File.Open(path, FileMode.Open);
            }
            return file;
        }

        /// <summary>
        /// Returns a copy of fileInfos without entries whose FullName throws PathTooLongException.
        /// </summary>
        public static IEnumerable<FileInfo> RemovePtlE(IEnumerable<FileInfo> fileInfos)
        {
            List<FileInfo> filteredCollection = new List<FileInfo>(fileInfos);
            // A removal shifts later items left, so j steps back to recheck the same index and i
            // lowers the bound to match the shorter list.
            for (int i = 0,j = 0; j < fileInfos.Count() - i; j++)
            {
                try
                {
                    filteredCollection.ElementAt(j).FullName.ToString();
                }
                catch (PathTooLongException)
                {
                    filteredCollection.RemoveAt(j);
                    j--;
                    i++;
                    Logger.LogInfo("PathTooLongException item:" + j);
                }
            }
            return filteredCollection;
        }
    }
}
