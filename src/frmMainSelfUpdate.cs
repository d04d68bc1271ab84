/*
 * Replaces the updater and its localized resource from an FTP server, then relaunches the updater.
 * On Load it moves to the startup folder, reads the culture from culture.cfg, applies it, and
 * blocks until no process named update is left, killing any it finds. On Shown it reads host,
 * user, password and remote folder from the command line, logs in, changes folder, and downloads
 * Update.exe and Update.resources.dll when their flags were passed and the server reports a
 * positive size. Every outcome ends in ExitApplication: code 0 starts Update.exe with -ASU, code
 * -1 pauses five seconds and quits. Messages go to SelectiveUpdate.log and, when asked, to the
 * list box.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Globalization;

using FtpLib;

namespace SelfUpdate
{
    public partial class frmMainSelfUpdate : Form
    {
        bool bAllowClose = false;
        /// <summary>
        /// Set while WriteLog reports its own failure, so a second failure inside that report is
        /// not logged again and the recursion stops at one level.
        /// </summary>
        bool bLogFailing = false;

        string[] args;
        FTPFactory MyFTP;

        /// <summary>
        /// Names are relative; on disk they resolve against the startup folder because Load makes
        /// it the working directory, and they are passed unchanged to the FTP calls.
        /// </summary>
        string sUpdateExe = "Update.exe";
        string sUpdateDll = "Ionic.Zip.dll";
        string sResourceFile = "Update.resources.dll";

        /// <summary>
        /// Filled by GetCulture; also names the subfolder that receives the resource DLL.
        /// </summary>
        string sCulture = "";

        /// <summary>
        /// Set by the command-line flags parsed in Shown; without them nothing is downloaded.
        /// </summary>
        bool bDownloadUpdateExe = false;
        bool bDownloadResource = false;

        /// <summary>
        /// mgr and ci back every localized message; SetCulture assigns both, and ci stays null if
        /// the culture name is rejected, in which case GetString falls back to the thread's current
        /// UI culture.
        /// </summary>
        ComponentResourceManager mgr;

        System.Globalization.CultureInfo ci;

        public frmMainSelfUpdate()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs before the form is first shown, so the culture is applied and the busy-wait until
        /// IsProcessOpen returns false has finished before Shown starts downloading.
        /// </summary>
        private void frmMainSelfUpdate_Load(object sender, EventArgs e)
        {
            WriteLog("************************************ Launching SelfUpdate ************************************");
            // Relative names used later (tmpUpdate.exe, Update.exe, the Update.exe launched on
            // exit) resolve against the startup folder from here on.
            Directory.SetCurrentDirectory(Application.StartupPath);
            WriteLog("Working directory set to " + Application.StartupPath);

            //Get the culture to display
            GetCulture();
            // GetCulture must run first, since SetCulture builds its CultureInfo from sCulture.
            SetCulture();
            

            // Wait for the process to complete
            while( IsProcessOpen("update") == true )
            { }
            
            //Wait till launcher closed only then continue.
        }

        /// <summary>
        /// Starts from en-GB and takes the first line of culture.cfg in the startup folder;
        /// ReadLine returns null on an empty file, so the default is kept then. A read error is
        /// logged and leaves sCulture at whatever it held.
        /// </summary>
        string GetCulture()
        {
            sCulture = "en-GB";

            try
            {
                if (File.Exists(Path.Combine(Application.StartupPath, "culture.cfg")))
                {
                    // Uses Encoding.Default but detects a byte-order mark, so a UTF-8 or UTF-16
                    // file with a BOM is still read correctly.
                    StreamReader sr = new StreamReader(Path.Combine(Application.StartupPath, "culture.cfg"), Encoding.Default, true);

                    sCulture = sr.ReadLine() ?? sCulture;

                    sr.Close();
                }
                
            }
            catch(Exception ex)
            {
                WriteLog("GetCulture - " + ex.Message);
                WriteLog("******************************  Exception  *******************************");
            }

            return sCulture;
        }

        /// <summary>
        /// mgr is created before the culture is parsed so localized lookups still work if the name
        /// is invalid; in that case the CultureInfo constructor throws, the thread cultures stay as
        /// they were and ci stays null.
        /// </summary>
        void SetCulture()
        {
            try
            {
                //Set the culture to the Selfupdate.exe
                mgr = new ComponentResourceManager(typeof(frmMainSelfUpdate));

                System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(sCulture);
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(sCulture);

                ci = new System.Globalization.CultureInfo(sCulture);
            }
            catch (Exception ex)
            {
                WriteLog("SetCulture() - " + ex.Message);
                WriteLog("******************************  Exception  *******************************");

                //Some will use the default culture
            }
        }

        /// <summary>
        /// Two passes over the process list: the first kills every process whose upper-cased name
        /// is UPDATE, the second takes a fresh snapshot and reports whether any is still listed.
        /// Kill can return before the process has ended, which is why Load keeps calling this until
        /// it returns false. The comparison uses the fixed name UPDATE. Any failure logs, shows s01
        /// and exits with -1.
        /// </summary>
        bool IsProcessOpen(string name)
        {
            bool bRunning = true;

            try
            {
                //Kill all instances of Update.
                foreach (System.Diagnostics.Process clsProcess in System.Diagnostics.Process.GetProcesses())
                {
                    if (clsProcess.ProcessName.ToUpper() == "UPDATE")
                    {
                        try
                        {
                            clsProcess.Kill();
                        }
                        catch(Exception ex)
                        {
                            WriteLog("Error killing process");
                            WriteLog(ex.Message);
                            WriteLog(mgr.GetString("s01", ci), true);
                            ExitApplication(-1);
                        }
                    }
                }

                //Now check if its running.
                Process[] p = Process.GetProcesses();

                bRunning = false;

                foreach (Process clsProcess in p)
                {
                    if (clsProcess.ProcessName.ToUpper() == "UPDATE")
                    {
                        bRunning = true;
                    }
                }


            }
            catch (Exception ex)
            {
                WriteLog(ex.Message);
                WriteLog(mgr.GetString("s01", ci), true);
                ExitApplication(-1);
            }

            return bRunning;
        }

        /// <summary>
        /// Appends one timestamped line to SelectiveUpdate.log, opening and disposing the writer on
        /// each call so nothing is held open between lines. With bShow the line also goes to the
        /// list box.
        /// </summary>
        void WriteLog(string sLogLine, bool bShow = false)
        {
            try
            {
                if (bShow)
                {
                    lbMain.Items.Add(sLogLine);
                    // Selecting the last item scrolls it into view; Refresh and DoEvents repaint
                    // now, because the whole update runs on the UI thread inside the Shown
                    // handler.
                    lbMain.SelectedIndex = lbMain.Items.Count - 1;
                    this.Refresh();
                    Application.DoEvents();
                }

                // In the format, \\ is an escaped backslash and \: an escaped colon, so the stamp
                // is day\month\year|hours:minutes:seconds:milliseconds| with literal separators
                // whatever the current culture.
                String timestampfmt = @"dd\\MM\\yyyy|HH\:mm\:ss\:fff|";
                String sTimeStamp = DateTime.Now.ToString(timestampfmt);

                string sLogFromPath = Path.Combine(Application.StartupPath, "SelectiveUpdate.log");

                StreamWriter file = new StreamWriter(sLogFromPath, true, Encoding.Default);

                file.WriteLine(sTimeStamp + sLogLine);

                file.Dispose();
            }

            catch (Exception ex)
            {
                //Log the failure once only, as logging it can fail the same way
                if (!bLogFailing)
                {
                    bLogFailing = true;
                    WriteLog(ex.Message + " - #999 - LogLine :" + sLogLine);
                    WriteLog("******************************  Exception  *******************************");
                    // The flag is cleared again afterwards, so a later, unrelated failure is
                    // reported too.
                    bLogFailing = false;
                }
            }
        }

        /// <summary>
        /// Returns the MD5 of the file as lowercase hex, two characters per byte, so 32 characters
        /// for the 16-byte digest; any error, such as a missing file, yields an empty string.
        /// </summary>
        string GetMD5HashFromFile(string fileName)
        {
            try
            {
                //Calculate MD5 hash value of file
                FileStream file = new FileStream(fileName, FileMode.Open);
                System.Security.Cryptography.MD5 md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();

                byte[] retVal = md5.ComputeHash(file);
                file.Close();

                StringBuilder sb = new StringBuilder();

                for (int i = 0; i < retVal.Length; i++)
                {
                    sb.Append(retVal[i].ToString("x2"));
                }

                return sb.ToString();
            }
            catch(Exception)
            {
                return "";
            }

        }

        /// <summary>
        /// Code -1 logs, waits five seconds with the window still up, and ends the process with -1.
        /// Any other code is treated as success: it starts Update.exe -ASU from the working
        /// directory and ends with 0.
        /// </summary>
        void ExitApplication(int iCode = 0)
        {
            try
            {
                switch (iCode)
                {
                    case -1:
                        Environment.ExitCode = -1;
                        WriteLog("Exiting SelfUpdateExe with exit code " + Environment.ExitCode);
                        WriteLog("******************************  Exception  *******************************");

                        Thread.Sleep(5000);

                        Environment.Exit(-1);
                        break;

                    default:
                        Environment.ExitCode = 0;
                        WriteLog("Exiting SelfUpdateExe with exit code " + Environment.ExitCode);
                        WriteLog("******************************  Exit SelfUpdate  *******************************");

                        Process p = new Process();
                        p.StartInfo.FileName = "Update.exe";
                        p.StartInfo.Arguments = "-ASU";
                        p.Start();

                        Environment.Exit(0);
                        break;
                }
            }
            catch(Exception ex)
            {
                // If starting Update.exe or logging throws, the error is logged and the failure
                // path runs instead.
                WriteLog(ex.Message);
                ExitApplication(-1);
            }

        }

        /// <summary>
        /// Expects args[1] to args[4] as host, user, password and remote folder, since args[0] is
        /// the program path; later arguments are flags compared after trimming and upper-casing.
        /// For example, host user pass /dir -update.exe gives six entries and sets only
        /// bDownloadUpdateExe.
        /// </summary>
        private void frmMainSelfUpdate_Shown(object sender, EventArgs e)
        {
            //Handle Args
            args = Environment.GetCommandLineArgs();

            // Fewer than five entries means a missing value; ExitApplication ends the process, so
            // the indexing below is not reached.
            if (args.Length < 5)
            {
                WriteLog("Invalid number of arguments for selfupdate to launch");
                ExitApplication(-1);
            }

            string sFTPURL = args[1];
            string sFTPUser = args[2];
            string sFTPPass = args[3];
            string sFTPPath = args[4];

            for(int i = 5; i < args.Length;i++)
            {
                if(args[i].Trim().ToUpper() == "-UPDATE.EXE")
                {
                    bDownloadUpdateExe = true;
                }

                if (args[i].Trim().ToUpper() == "-UPDATE.RESOURCES.DLL")
                {
                    bDownloadResource = true;
                }
            }

            //Configure FTP
            MyFTP = new FTPFactory();
            MyFTP.setRemoteHost(sFTPURL);
            MyFTP.setRemoteUser(sFTPUser);
            MyFTP.setRemotePass(sFTPPass);

            //Start FTP
            WriteLog(mgr.GetString("s02", ci), true);

            // The password is masked in the log; only the user name is written.
            WriteLog(string.Format("Username:{0}, Pass:{1}", sFTPUser, "****"));

            try
            {
                MyFTP.login();
            }
            catch(Exception ex)
            {
                WriteLog(mgr.GetString("s03", ci), true);
                WriteLog(ex.Message);

                ExitApplication(-1);
            }

            WriteLog("Logged In", true);

            string sPath;

            //Change to Appropriate Path
            if (!string.IsNullOrEmpty(sFTPPath))
            {
                //Change to Appropriate Path
                try
                {
                    sPath = MyFTP.getRemotePath();

                    WriteLog("Remote Path is " + sPath);

                    MyFTP.chdir(sFTPPath);

                    sPath = MyFTP.getRemotePath();

                    // chdir's result is checked by reading the remote path back; the comparison
                    // ignores case and outer spaces, so requesting /updates passes if the server
                    // reports /UPDATES, while any other reported path ends with -1.
                    if (sPath.Trim().ToUpper() != sFTPPath.Trim().ToUpper())
                    {
                        WriteLog(mgr.GetString("s03", ci), true);
                        WriteLog("Remote path does not exist!");

                        ExitApplication(-1);
                    }

                    WriteLog("Remote Path set to " + sPath);
                }
                catch (Exception ex)
                {
                    WriteLog(mgr.GetString("s03", ci), true);
                    WriteLog(ex.Message);

                    ExitApplication(-1);
                }
            }

            // Only a size above zero counts as present; the Update.exe and resource results
            // decide, together with the flags, whether each download happens.
            long lUpdateExe = MyFTP.getFileSize(sUpdateExe);
            MyFTP.getFileSize(sUpdateDll);
            long lResource = MyFTP.getFileSize(sResourceFile);

            //Update.exe
            if (lUpdateExe > 0 && bDownloadUpdateExe)
            {
                try
                {
                    WriteLog(mgr.GetString("s07", ci) + " Update.exe", true);

                    // Downloading to a temporary name first leaves the existing Update.exe in
                    // place if the transfer throws; it is deleted only after a complete download,
                    // because File.Move fails when the target exists.
                    MyFTP.download(sUpdateExe, "tmpUpdate.exe");

                    FileInfo fiTarget = new FileInfo(sUpdateExe);
                    if (fiTarget.Exists)
                    {
                        File.Delete(sUpdateExe);
                        WriteLog("Deleted " + fiTarget.FullName);
                    }

                    // Captured before the move so the log can show the temporary file's full path.
                    FileInfo fi = new FileInfo("tmpUpdate.exe");
                    File.Move("tmpUpdate.exe", "Update.exe");
                    WriteLog(string.Format("Renamed '{0}' to '{1}'.", fi.FullName, fiTarget.FullName));
                }
                catch (Exception ex)
                {
                    WriteLog(mgr.GetString("s06", ci), true);
                    WriteLog("Update.exe");
                    WriteLog(ex.Message);

                    ExitApplication(-1);
                }
            }
            else
            {
                WriteLog("Update.exe not found on server");
            }

            //Update.resources.dll
            if (lResource > 0 && bDownloadResource)
            {
                try
                {
                    //Create folder if it doesnt exist
                    if (!Directory.Exists(Path.Combine(Application.StartupPath, sCulture)))
                    {
                        // File.Move needs the destination folder, so the culture subfolder is
                        // created first; the DLL ends up as startup
                        // folder\culture\Update.resources.dll, the satellite-assembly layout .NET
                        // probes.
                        Directory.CreateDirectory(Path.Combine(Application.StartupPath, sCulture));
                    }

                    WriteLog(mgr.GetString("s07", ci) + " " + sResourceFile, true);
                
                    MyFTP.download(sResourceFile, "tmpRes.dll");
                
                    //Delete Existing
                    string sResource = Path.Combine(Path.Combine(Application.StartupPath, sCulture), sResourceFile);

                    FileInfo fiTarget = new FileInfo(sResource);
                    if (fiTarget.Exists)
                    {
                        File.Delete(sResource);
                        WriteLog("Deleted " + fiTarget.FullName);
                    }

                    FileInfo fi = new FileInfo("tmpRes.dll");
                    File.Move("tmpRes.dll", sResource);
                    WriteLog(string.Format("Renamed '{0}' to '{1}'.", fi.FullName, sResource));
                }
                catch (Exception ex)
                {
                    WriteLog(mgr.GetString("s06", ci), true);
                    WriteLog("Update.resources.dll");
                    WriteLog(ex.Message);

                    ExitApplication(-1);
                }
            }
            else
            {
                WriteLog("Update.resources.dll not found on server");
            }

            //Close FTP
            MyFTP.close();
            WriteLog("Closing Ftp for selfupdate.");


            // Reached only when no step above exited; starts the updater and ends this process.
            ExitApplication(0);
        }

        /// <summary>
        /// Any close request asks for confirmation: Yes logs and exits with -1, No cancels the
        /// close and the form stays open.
        /// </summary>
        private void frmMainSelfUpdate_FormClosing(object sender, FormClosingEventArgs e)
        {
            DialogResult dialogResult = MessageBox.Show(mgr.GetString("s04", ci), "", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (dialogResult == DialogResult.Yes)
            {
                WriteLog(mgr.GetString("s05", ci), true);
                WriteLog("Manual Exit by user");

                ExitApplication(-1);
            }
            else if (dialogResult == DialogResult.No)
            {
                e.Cancel = true;
            }
        }


    }
}
