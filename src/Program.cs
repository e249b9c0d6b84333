/*
 * Deletes files from a directory, and optionally from its subdirectories, by one of three rules
 * picked on the command line: files larger than a byte limit, files last written more than a
 * number of days ago, or the oldest files until the directory's own files fit under a byte total.
 * Main turns three arguments into a mode, a threshold, a path and a recursion flag, then calls one
 * command method. When recursion is on, each command finishes every subdirectory, depth-first,
 * before handling the files of the directory it was given. Every result and caught exception is
 * appended as text to Waveship.LOG, which Main deletes at startup. The static nodeList holds one
 * directory's files at a time so the size-total mode can sort them oldest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Wavesize
{
    class Program
    {
        /// <summary>
        /// Full path of the log file, set by Main before any command runs; every File.AppendAllText
        /// call creates the file on its first write.
        /// </summary>
        static string waveShipLog = "";
        /// <summary>
        /// Working list for DirectorySizeCommand, which fills it with one directory's files, sorts
        /// it and clears it before returning, so it is empty whenever a new directory's scan
        /// begins.
        /// </summary>
        static List<Node> nodeList = new List<Node>();

        #region FILE SIZE COMMAND
        /// <summary>
        /// Deletes every file in path whose length in bytes is strictly greater than fileSize,
        /// skipping read-only files, and logs each deletion and the byte total for the directory.
        /// For example, with a limit of 1000, a 1000-byte file is kept and a 1001-byte file is
        /// deleted.
        /// </summary>
        private static void FileSizeCommand(string path, double fileSize, bool recursive)
        {
            // Subdirectories are handled before this directory's files. This happens outside the
            // try, so an error while listing them is not caught here and goes up to the caller;
            // from Main it ends in the parameter-evaluation log message.
            if(recursive)
            {
                foreach (string childDir in Directory.GetDirectories(path))
                {
                    FileSizeCommand(childDir, fileSize, recursive);
                }
            }

            try
            {
                File.AppendAllText(waveShipLog, "- FileSize - Delete files with size > " + fileSize + " in directory " + path + "\r\n");
                double deleteTotal = 0.0;

                // Get all the current directory's files.
                foreach (string currFile in Directory.GetFiles(path))
                {
                    // A failure on one file is logged and the loop moves on to the next file, so
                    // one locked or vanished file does not stop the rest of the directory.
                    try
                    {
                        // The listing is taken once before the loop, so a file may be gone by the
                        // time its turn comes; such files are skipped without a log line.
                        if (File.Exists(currFile))
                        {
                            // Get only the file name portion of the path.
                            string currFileName = currFile.Substring(currFile.LastIndexOf(Path.DirectorySeparatorChar) + 1);

                            // Get the size of the file.
                            double currFileSize = new FileInfo(currFile).Length;

                            // File size comparison command - delete files that exceed the user specified size.
                            if (currFileSize > fileSize)
                            {
                                // Read-only files are logged and left in place rather than
                                // deleted, and their size is not added to the total.
                                if (new FileInfo(currFile).IsReadOnly == false)
                                {
                                    File.Delete(currFile);
                                    deleteTotal += currFileSize;

                                    File.AppendAllText(waveShipLog, "    " + currFileName + " deleted.\r\n");
                                }
                                else
                                {
                                    File.AppendAllText(waveShipLog, "    " + currFileName + " cannot be deleted because it is read only.\r\n");
                                }
                            }
                        }
                    }
                    catch (Exception outerEx)
                    {
                        File.AppendAllText(waveShipLog, "Exception detected while evaluating " + currFile + " during FileSize command. Exception Message: " + outerEx.Message + "\r\n");
                    }
                }

                // Only the files in this directory are counted; each recursive call logs its own
                // total.
                File.AppendAllText(waveShipLog, "    Total bytes deleted: " + deleteTotal + "\r\n");
                nodeList.Clear();
            }
            catch (Exception ex)
            {
                File.AppendAllText(waveShipLog, "Exception detected during FileSize command. Exception Message: " + ex.Message + "\r\n");
            }
        }
        #endregion

        #region DIR SIZE COMMAND
        /// <summary>
        /// Converts a date string to whole seconds since 1970-01-01, or returns 0 if the string
        /// does not parse. Callers pass DateTime.ToString() output, so the value is cut to whole
        /// seconds. For example, "1970-01-02 00:00:00" gives 86400.
        /// </summary>
        private static long GetUNIXTime(string dateTime)
        {
            // The epoch has no time-zone kind, and DateTime subtraction ignores kind, so a local
            // time yields seconds counted on the local clock.
            DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            DateTime currentDate = new DateTime();
            if (DateTime.TryParse(dateTime, out currentDate))
            {
                // The cast to long drops any fractional second.
                return (long)(currentDate - unixEpoch).TotalSeconds;
            }
            else
            {
                // The 0 on failure is indistinguishable from a time of exactly the epoch.
                return 0;
            }
        }

        /// <summary>
        /// Pairs a file's full path with its last-write time in seconds, as produced by
        /// GetUNIXTime; both are fixed at construction and only read afterwards.
        /// </summary>
        private class Node
        {
            string fileName = "";
            long fileDate = 0;

            public Node(string fileName, long fileDate)
            {
                this.fileName = fileName;
                this.fileDate = fileDate;
            }

            public string GetFileName()
            {
                return fileName;
            }

            public long GetFileDate()
            {
                return fileDate;
            }
        }

        /// <summary>
        /// Lomuto partition of nodeList between low and high inclusive, using the last element's
        /// date as the pivot. Elements with a smaller date are swapped to the front, and the pivot
        /// is then swapped into position i, which is returned. For example, dates [30, 10, 20] with
        /// pivot 20: only 10 moves, giving [10, 30, 20] with i = 1, and the final swap gives [10,
        /// 20, 30] and returns 1.
        /// </summary>
        private static int Partition(int low, int high)
        {
            long pivot = nodeList[high].GetFileDate();

            int i = low; // place for swapping
            // Including high in the loop is harmless, because the pivot is never less than itself
            // and so is never swapped here.
            for (int j = low; j <= high; j++)
            {
                if (nodeList[j].GetFileDate() < pivot)
                {
                    Node temp = nodeList[i];
                    nodeList[i] = nodeList[j];
                    nodeList[j] = temp;
                    i++;
                }
            }

            Node temp2 = nodeList[i];
            nodeList[i] = nodeList[high];
            nodeList[high] = temp2;
            return i;
        }

        /// <summary>
        /// Quicksort of nodeList by ascending date, so index 0 ends up as the oldest file. Equal
        /// dates stay on the right of the pivot. For an empty list the call is (0, -1), and a
        /// single element gives (0, 0); in both cases low &lt; high fails and nothing happens.
        /// </summary>
        static void SortNodeList(int low, int high)
        {
            if (low < high)
            {
                int middle = Partition(low, high);
                SortNodeList(low, middle - 1);
                SortNodeList(middle + 1, high);
            }
        }
        /// <summary>
        /// Deletes the oldest files in path, by last write time, until the summed length of the
        /// files directly in path is at or below dirSize. Read-only files are skipped and still
        /// count toward the total. Sizes in subdirectories are not included; when recursion is on,
        /// each subdirectory gets its own separate limit.
        /// </summary>
        private static void DirectorySizeCommand(string path, double dirSize, bool recursive)
        {
            // Children run first, and each clears nodeList before returning, so this directory
            // starts with an empty list.
            if(recursive)
            {
                foreach(string childDir in Directory.GetDirectories(path))
                {
                    DirectorySizeCommand(childDir, dirSize, recursive);
                }
            }

            try
            {
                File.AppendAllText(waveShipLog, "- DirSize - Delete oldest file until directory is < " + dirSize + " for directory " + path + "\r\n");
                // The starting total comes from one scan; during deletion it is reduced by each
                // deleted file's length as read just before the delete.
                double totalDirSize = 0.0;
                double deleteTotal = 0.0;

                // Get all the current directory's files.
                foreach (string currFile in Directory.GetFiles(path))
                {
                    // The write time is round-tripped through a string to get seconds; if parsing
                    // failed, the file would get date 0 and sort as oldest.
                    DateTime fileStamp = new FileInfo(currFile).LastWriteTime;
                    long fileDateTime = GetUNIXTime(fileStamp.ToString());

                    double fileSize = new FileInfo(currFile).Length;

                    nodeList.Add(new Node(currFile, fileDateTime));
                    totalDirSize += fileSize;
                }

                // After sorting, the oldest files come first, so deletion proceeds from oldest to
                // newest.
                SortNodeList(0, nodeList.Count - 1);
                deleteTotal = 0.0;
                // Example with a limit of 1000 bytes and files A (oldest, 600), B (300) and C
                // (newest, 400): the total starts at 1300, deleting A leaves 700, and the loop
                // breaks before B.
                foreach (Node currFile in nodeList)
                {
                    try
                    {
                        // get out when we have reached our goal.
                        if (totalDirSize <= dirSize)
                        {
                            // The test uses <=, so a directory exactly at the limit loses nothing
                            // more.
                            break;
                        }

                        string file = currFile.GetFileName();
                        if (File.Exists(file))
                        {
                            bool isReadOnly = new FileInfo(file).IsReadOnly;
                            double tempFileSize = new FileInfo(file).Length;
                            string tempFileName = file.Substring(file.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                            if (isReadOnly == false)
                            {
                                File.Delete(file);
                                // The total drops only for files actually deleted; read-only or
                                // missing files leave it unchanged, so the loop goes on to newer
                                // files.
                                totalDirSize -= tempFileSize;
                                deleteTotal += tempFileSize;

                                File.AppendAllText(waveShipLog, "    " + tempFileName + " deleted.\r\n");
                            }
                            else
                            {
                                File.AppendAllText(waveShipLog, "    " + tempFileName + " cannot be deleted because it is read only.\r\n");
                            }
                        }

                    }
                    catch (Exception outerEx)
                    {
                        // The per-file error names only the file-name part of the stored path.
                        File.AppendAllText(waveShipLog, "Exception detected while evaluating " + currFile.GetFileName().Substring(currFile.GetFileName().LastIndexOf(Path.DirectorySeparatorChar) + 1) + " during DirSize command. Exception Message: " + outerEx.Message + "\r\n");
                    }
                }

                File.AppendAllText(waveShipLog, "    Total bytes deleted: " + deleteTotal + "\r\n");
                // Clearing here, and also in the catch below, leaves the shared list empty for the
                // parent directory's call.
                nodeList.Clear();
            }
            catch (Exception ex)
            {
                File.AppendAllText(waveShipLog, "Exception detected during DirSize command. Exception Message: " + ex.Message + "\r\n");
                nodeList.Clear();
            }
        }
        #endregion

        #region DAYS OLD COMMAND
        /// <summary>
        /// Deletes files in path whose last write was more than daysOld days before now, comparing
        /// whole seconds, and skips read-only files. For example, with daysOld 60, a file 61 days
        /// old has an age of 5,270,400 seconds, which exceeds 5,184,000, so it is deleted.
        /// </summary>
        private static void DaysOldCommand(string path, int daysOld, bool recursive)
        {
            // Get all the sub directories and recursively call the command.
            if(recursive)
            {
                foreach (string childDir in Directory.GetDirectories(path))
                {
                    DaysOldCommand(childDir, daysOld, recursive);
                }
            }

            try
            {
                File.AppendAllText(waveShipLog, "- DaysOld - Delete all files older then " + daysOld + " days, in directory " + path + "\r\n");
                double deleteTotal = 0;
                // The product is computed in long. For example, 60 days gives 5,184,000 seconds.
                long seconds = (long)daysOld * 86400; // convert days to seconds.
                // Now is converted the same way as the file stamps, so both values come from the
                // same clock and string round trip.
                long currentTime = GetUNIXTime(DateTime.Now.ToString());

                // Get all the current directory's files.
                foreach (string currFile in Directory.GetFiles(path))
                {
                    try
                    {
                        if (File.Exists(currFile))
                        {
                            // Get only the file name portion of the path.
                            string currFileName = currFile.Substring(currFile.LastIndexOf(Path.DirectorySeparatorChar) + 1);

                            DateTime fileStamp = new FileInfo(currFile).LastWriteTime;

                            // If the stamp fails to parse, this is 0, so the age equals the whole
                            // current count and the file is treated as older than the limit.
                            long fileDateTime = GetUNIXTime(fileStamp.ToString());

                            // Get the size of the file.
                            double currFileSize = new FileInfo(currFile).Length;

                            // Days old command - delete files that are older than user specified amount.
                            if (currentTime - fileDateTime > seconds)
                            {
                                if(new FileInfo(currFile).IsReadOnly == false)
                                {
                                    File.Delete(currFile);
                                    deleteTotal += currFileSize;

                                    File.AppendAllText(waveShipLog, "    " + currFileName + " deleted.\r\n");
                                }
                                else
                                {
                                    File.AppendAllText(waveShipLog, "    " + currFileName + " cannot be deleted because it is read only.\r\n");
                                }
                            }
                        }
                    }
                    catch (Exception outerEx)
                    {
                        File.AppendAllText(waveShipLog, "Exception detected while evaluating " + currFile + " during DaysOld command. Exception Message: " + outerEx.Message + "\r\n");
                    }
                }

                File.AppendAllText(waveShipLog, "    Total bytes deleted: " + deleteTotal + "\r\n");
                nodeList.Clear();
            }
            catch (Exception ex)
            {
                File.AppendAllText(waveShipLog, "Exception detected during DaysOld command. Exception Message: " + ex.Message + "\r\n");
            }
        }
        #endregion

        #region HELP MESSAGE
        /// <summary>
        /// Prints usage to the console and blocks until a line is read, so a console window stays
        /// open while the help is read.
        /// </summary>
        private static void PrintHelp()
        {
            System.Console.Out.WriteLine("Welcome to Wavesize Help");
            System.Console.Out.WriteLine(" Purpose:");
            System.Console.Out.WriteLine("   Deletes files that exceed a preset size limit or are older then a certain number of days.");
            System.Console.Out.WriteLine("   Use the command line parameters below to specify the delete options.");
            System.Console.Out.WriteLine(" Usage: WAVESIZE n \"PATH\" SubDirs ..... deletes files with sizes > n bytes.");
            System.Console.Out.WriteLine("    or: WAVESIZE Dm \"Path\" SubDirs..... deletes files with dates > m days ago.");
            System.Console.Out.WriteLine("    or: WAVESIZE Ts \"Path\" SubDirs..... deletes oldest files if dirsize > s bytes.");
            System.Console.Out.WriteLine(" Example: WAVESIZE 1000000 \"c:\\wavenet\" TRUE... deletes files > 1 Mbytes in all subdirectories.");
            System.Console.Out.WriteLine("      or: WAVESIZE D60 \"c:\\wavearch\" FALSE ...... deletes files older than 60 days.");
            System.Console.Out.WriteLine("      or: WAVESIZE T1000000 \"c:\\data\" TRUE ..... keeps dirsize under 1 Mbytes in all subdirectories.");
            System.Console.Out.WriteLine("Press Enter to close help.");
            System.Console.In.ReadLine();
        }
        #endregion

        #region MAIN
        /// <summary>
        /// Accepts exactly three arguments: a threshold (a plain number, a number with a KB, MB or
        /// GB suffix, D followed by days, or T followed by a size), a directory, and TRUE or FALSE
        /// for recursion. With no arguments, it shows help instead.
        /// </summary>
        static void Main(string[] args)
        {
            // Delete old Waveship.LOG file.
            waveShipLog = Path.Combine(Directory.GetCurrentDirectory(), "Waveship.LOG");
            // Removing the previous log gives each run a log that holds only this run's entries.
            if(File.Exists(waveShipLog))
            {
                File.Delete(waveShipLog);
            }

            // PARAMETERS.
            string path = "";
            // fileSize and dirSize double as mode flags: only the branch matching the first
            // character fills one of them, and the dispatch below picks a command by which one
            // parses as a number.
            string fileSize = "";
            string dirSize = "";
            bool recursive = false;
            int daysOld = 0;
            double currFileSize = 0.0;
            double currDirSize = 0.0;

            // If the user passed any parameters process the command line
            if (args.Length > 0)
            {
                // Any exception from parsing or from a command that escapes its own handlers, such
                // as an empty first argument or an unreadable path, is logged here. If the
                // argument count is not three, nothing is parsed and no command runs.
                try
                {
                    // Make sure the args length is valid.
                    if(args.Length == 3)
                    {
                        // Get the string of the read in param.
                        string firstParam = args[0];

                        // Is it a days command?
                        if (firstParam[0] == 'D')
                        {
                            // The D is dropped; a non-numeric remainder leaves daysOld at 0, so no
                            // command runs.
                            firstParam = firstParam.Substring(1);

                            int temp;
                            if (Int32.TryParse(firstParam, out temp))
                            {
                                daysOld = temp;
                            }
                        }
                        // Is it a DirSize command?
                        else if (firstParam[0] == 'T')
                        {
                            dirSize = firstParam;

                            dirSize = dirSize.Substring(1);

                            // Suffixes are matched case-insensitively, and the number is cut at
                            // the first K, M or G. For example, T2MB becomes "2" and then
                            // 2,000,000 bytes, using powers of 1000 rather than 1024.
                            if (dirSize.ToUpper().Contains("KB"))
                            {
                                dirSize = dirSize.Substring(0, dirSize.ToUpper().IndexOf('K'));

                                double tempDirSize;
                                if(double.TryParse(dirSize, out tempDirSize))
                                {
                                    currDirSize = tempDirSize * 1000;
                                }
                            }
                            else if (dirSize.ToUpper().Contains("MB"))
                            {
                                dirSize = dirSize.Substring(0, dirSize.ToUpper().IndexOf('M'));

                                double tempDirSize;
                                if (double.TryParse(dirSize, out tempDirSize))
                                {
                                    currDirSize = tempDirSize * 1000000;
                                }
                            }
                            else if (dirSize.ToUpper().Contains("GB"))
                            {
                                dirSize = dirSize.Substring(0, dirSize.ToUpper().IndexOf('G'));

                                double tempDirSize;
                                if (double.TryParse(dirSize, out tempDirSize))
                                {
                                    currDirSize = tempDirSize * 1000000000;
                                }
                            }
                            else
                            {
                                double tempDirSize;
                                if (double.TryParse(dirSize, out tempDirSize))
                                {
                                    currDirSize = tempDirSize;
                                }
                            }

                        }
                        // Is it a FileSize command?
                        else
                        {
                            // Any first argument not starting with D or T is read as a per-file
                            // size limit; for example, 5kb becomes "5" and then 5000 bytes.
                            fileSize = firstParam;

                            if (fileSize.ToUpper().Contains("KB"))
                            {
                                fileSize = fileSize.Substring(0, fileSize.ToUpper().IndexOf('K'));

                                double tempSize;
                                if (double.TryParse(fileSize, out tempSize))
                                {
                                    currFileSize = tempSize * 1000;
                                }
                            }
                            else if (fileSize.ToUpper().Contains("MB"))
                            {
                                fileSize = fileSize.Substring(0, fileSize.ToUpper().IndexOf('M'));

                                double tempSize;
                                if (double.TryParse(fileSize, out tempSize))
                                {
                                    currFileSize = tempSize * 1000000;
                                }
                            }
                            else if (fileSize.ToUpper().Contains("GB"))
                            {
                                fileSize = fileSize.Substring(0, fileSize.ToUpper().IndexOf('G'));

                                double tempSize;
                                if (double.TryParse(fileSize, out tempSize))
                                {
                                    currFileSize = tempSize * 1000000000;
                                }
                            }
                            else
                            {
                                double tempSize;
                                if (double.TryParse(fileSize, out tempSize))
                                {
                                    currFileSize = tempSize;
                                }
                            }
                        }

                        // All commands will have the directory and the recursion state.
                        path = args[1];

                        // See if the user wants to recurse into subdirectories.
                        if (args[2].ToUpper() == "TRUE")
                        {
                            // Only TRUE or FALSE in any letter case is recognised; any other value
                            // leaves recursion off.
                            recursive = true;
                        }
                        if (args[2].ToUpper() == "FALSE")
                        {
                            recursive = false;
                        }
                    }


                    // Based on the parameters sent execute the proper command.
                    if(double.TryParse(fileSize, out _))
                    {
                        // Tried first because fileSize stays empty in the D and T modes, and an
                        // empty string does not parse. A number that failed to parse leaves
                        // fileSize non-numeric, so nothing runs.
                        FileSizeCommand(path, currFileSize, recursive);
                    }
                    else if(double.TryParse(dirSize, out _))
                    {
                        // Reached in T mode when the trimmed size text is numeric.
                        DirectorySizeCommand(path, currDirSize, recursive);
                    }
                    else if (daysOld > 0)
                    {
                        // Zero or negative day counts fall through, and no command runs.
                        DaysOldCommand(path, daysOld, recursive);
                    }
                }
                catch (Exception ex)
                {
                    // The log file is created by this append if no earlier write made it.
                    File.AppendAllText(waveShipLog, "Exception detected while evaluating passed parameters. Exception Message: " + ex.Message + "\r\n");
                }
            }
            // Else print out help information.
            else
            {
                PrintHelp();
            }
        }
        #endregion
    }
}
