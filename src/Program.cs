/*
 * Relaunches an uninstaller from a temporary copy of its own folder. Main takes the first
 * command-line argument and copies the folder holding the running assembly into a new GUID-named
 * folder under the temp path with copyDirectory. It then starts Uninstall.exe from that copy and
 * passes the argument on. Each step is appended to UninstallLauncher.log in the temp path through
 * WriteLog. Copy errors are only logged; whether Uninstall.exe exists in the copy decides whether
 * the launch goes ahead.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;

namespace Installer.InstallTools
{
    class Program
    {
        /// <summary>
        /// Stays empty until the first WriteLog call builds the path; later calls reuse it.
        /// </summary>
        static string logFileName = string.Empty;
        static string UninstallFileName = "Uninstall.exe";
        static string TempUninstallFileName = string.Empty;
        static void Main(string[] args)
        {

            WriteLog(
    @"


=====
Log started at {0}", DateTime.Now.ToString());

            // Any unexpected exception is logged here, so the run still ends by writing the
            // closing marker.
            try
            {
                // default case, will not need command line
                WriteLog(@"UninstallLauncher is called, args are");
                foreach (var arg in args)
                {
                    WriteLog("\t{0}", arg);
                }

                string cmdline;
                // With no arguments, args[0] throws IndexOutOfRangeException, which is caught
                // below and ends the run; arguments after the first are logged above but not
                // passed on.
                try
                {
                    // only pass args[0]
                    cmdline = args[0];
                }
                catch (Exception ex)
                {
                    WriteLog("Command Line should be UninstallLauncher.exe <ProductName>. Exception is " + ex);
                    return;
                }

                string currentExecutableName;
                string currentExecutablePath;
                string SourceFolder;
                string DestFolder;
                string DestFile;


                currentExecutableName = Assembly.GetExecutingAssembly().Location;
                currentExecutablePath = Directory.GetParent(currentExecutableName).FullName;

                SourceFolder = currentExecutablePath;
                // A new GUID on every run gives an empty folder, so files from earlier runs are
                // not mixed into the copy.
                DestFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString());


                DestFile = System.IO.Path.Combine(DestFolder, UninstallFileName);

                WriteLog(@"SourceFolder is {0}, DestFolder is {1}", SourceFolder, DestFolder);

                if (!Directory.Exists(SourceFolder))
                {
                    WriteLog(@"sourceFolder {0} is not existing. Try to find if the DestFolder is already copied", SourceFolder);
                    if (!File.Exists(System.IO.Path.Combine(DestFolder, UninstallFileName)))
                    {
                        WriteLog(@"DestFile {0} is not existing either, cannot continue uninstall. Failed", DestFile);
                        return;
                    }
                    else
                    {
                        WriteLog(@"Although sourceFolder is not existing, but DestFile exists, so it is still OK to run DestFile directly");
                    }
                }
                else
                {
                    // A failed copy is not fatal by itself; a partial copy may still contain
                    // Uninstall.exe, and the check below decides.
                    try
                    {
                        copyDirectory(SourceFolder, DestFolder);
                    }
                    catch (Exception ex)
                    {
                        WriteLog(
                            @"Cannot copy the source {0} to dest {1}, exception is {2}",
                            SourceFolder,
                            DestFolder,
                            ex);
                    }
                    if (!File.Exists(System.IO.Path.Combine(DestFolder, UninstallFileName)))
                    {
                        WriteLog(@"The DestFile {0}\Uninstall.exe still not existing after copy, must be a problem", DestFolder);
                        return;
                    }
                }



                WriteLog(@"Before run command line. command is {0}, args line is {1}", DestFile, cmdline);

                // The array overload passes cmdline as one argument, quoted by the runtime if it
                // holds spaces; the launcher does not wait for the started process.
                Process p = Process.Start(DestFile, new[] { cmdline });
                WriteLog(@"Process started. Process is {0}", p.ToString());

            }
            catch (Exception ex)
            {
                WriteLog("UninstallLauncher.exe has exception: " + ex);
            }
            WriteLog(@"End=====");

        }


        static private void WriteLog(string logFormatString, params object[] Args)
        {
            if (logFileName == string.Empty)
            {
                logFileName = Path.GetTempPath() + @"\UninstallLauncher.log";
            }
            // The line break is added to the format, so each call writes one line, with Args
            // filling the {0}-style placeholders.
            string s = string.Format(logFormatString + "\r\n", Args);

            // Write errors are swallowed so a locked or unwritable log never stops the uninstall.
            try
            {
                File.AppendAllText(logFileName, s);
            }
            catch
            {
            }
        }

        public static void copyDirectory(string Src, string Dst)
        {
            // Ensures the separator so names can be appended directly, e.g. "C:\T\abc" becomes
            // "C:\T\abc\" and a file becomes "C:\T\abc\Uninstall.exe"; an empty Dst throws here.
            if (Dst[Dst.Length - 1] != Path.DirectorySeparatorChar)
                Dst += Path.DirectorySeparatorChar;
            if (!Directory.Exists(Dst)) Directory.CreateDirectory(Dst);
            String[] Files;

            // Entries include files and subdirectories; directories recurse into a matching
            // subfolder, and files are copied with overwrite enabled.
            Files = Directory.GetFileSystemEntries(Src);
            foreach (String Element in Files)
            {
                // Sub directories

                if (Directory.Exists(Element))

                    copyDirectory(Element, Dst + Path.GetFileName(Element));
                // Files in directory

                else
                    File.Copy(Element, Dst + Path.GetFileName(Element), true);

            }
        }

    }
}
