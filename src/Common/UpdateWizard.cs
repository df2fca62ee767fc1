/*
 * Checks a web folder for a newer installer and, on request, downloads it to the temp folder and
 * launches it while a modal progress dialog is shown. CheckForUpdate compares the running product
 * version with the first line of a version file and records the installer name. doUpdate relies on
 * that name, so CheckForUpdate must run first, with updateURL set. The download and launch run on
 * the dialog's background thread, and any failure there is recorded in updateFailed rather than
 * thrown.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;

using PririTix.Utilities;

namespace PririTix.Common
{
    public sealed class UpdateWizard : IDisposable
    {
        private string _updateURL = "";
        private string _updateFile = "";

        private bool _updateFailed = false;
        public bool updateFailed { get { return _updateFailed; } }

        public string updateURL 
        { 
            get { return _updateURL; } 
            set 
            {
                if (value != _updateURL)
                {
                    _updateURL = value;
                }
            }
        }


        public bool CheckForUpdate()
        {
            if (_updateURL == "")
                throw new ArgumentException("URL is not set.");

            string[] appVersion = Application.ProductVersion.Split(new Char[]{'.'});
            // ProductVersion must have four numeric dot-separated parts; fewer parts or
            // non-numeric parts throw here.
            Version currentVersion = new Version(int.Parse(appVersion[0]), int.Parse(appVersion[1]), int.Parse(appVersion[2]), int.Parse(appVersion[3]));
            Version availableVersion = new Version();

            // Replaces the process-wide certificate callback, so from now on every HTTPS request
            // in the process is accepted only when there are no policy errors.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, policyErrors) => { return policyErrors == System.Net.Security.SslPolicyErrors.None; };

            System.Net.WebRequest req = System.Net.WebRequest.Create(_updateURL + "vp_version.txt");
            // The timeout is 5000 ms; a timeout or an HTTP error throws out of CheckForUpdate.
            req.Timeout = 5000;
            req.Method = "GET";

            bool isUpdateAvailable = false;

            using (System.Net.WebResponse resp = req.GetResponse())
            {
                using (System.IO.StreamReader reader = new System.IO.StreamReader(resp.GetResponseStream()))
                {
                    availableVersion = new Version(reader.ReadLine());
                    if (currentVersion < availableVersion)
                        isUpdateAvailable = true;

                    // Set even when no update exists, so cleanUpdate below knows which leftover
                    // installer to remove from temp.
                    _updateFile = "vp_" + availableVersion.ToString() + ".msi";
                }
            }

            if (!isUpdateAvailable)
                cleanUpdate();

            return isUpdateAvailable;
        }

        public void doUpdate()
        {
            if (_updateURL == "")
                throw new ArgumentException("URL is not set.");

            try
            {
                // The using block disposes the dialog after RunBackgroundOperationAsync returns,
                // which happens only once the work has ended and the dialog has closed.
                using (ProgressReporterDialog pr = new ProgressReporterDialog())
                {
                    pr.StartPosition = FormStartPosition.CenterScreen;
                    pr.Text = "Updating software. Please wait...";
                    pr.TopMost = true;

                    //run update
                    pr.DoWork += doUpdate_DoWork;
                    pr.RunBackgroundOperationAsync();
                }
            }
            catch (Exception)
            {
                _updateFailed = true;
            }
        }

        /// <summary>
        /// Runs on the dialog's background thread, and its message boxes are shown from that thread
        /// too. A progress of -1 keeps the bar in marquee style.
        /// </summary>
        private void doUpdate_DoWork(IProgressReporterDialog progress_sender)
        {
            try
            {
                progress_sender.UpdateProgressAndStatus(-1, "Checking installation folder...");
                if (doWriteTest())
                {
                    progress_sender.UpdateProgressAndStatus(-1, "Downloading update...");
                    if (!downloadUpdate())
                    {
                        MessageBox.Show("An error occurred while downloading update. No update found.", "Update wizard.", MessageBoxButtons.OK);
                        _updateFailed = true;
                        return;
                    }

                    progress_sender.UpdateProgressAndStatus(-1, "Starting update installer...");
                    runUpdate();
                }
                else
                {
                    MessageBox.Show("Installation folder is write protected. Abort.", "Update wizard.", MessageBoxButtons.OK);
                    _updateFailed = true;
                }
            }
            catch (Exception)
            {
                _updateFailed = true;
            }
        }

        /// <summary>
        /// Writes and then deletes a test file in the temp folder, the same folder the installer is
        /// downloaded to. Only a failed write makes it return false; a failed delete is ignored.
        /// </summary>
        private static bool doWriteTest()
        {
            bool testRes = true;
            try
            {
                string tempPath = System.IO.Path.GetTempPath();
                System.IO.File.WriteAllText(tempPath + System.IO.Path.DirectorySeparatorChar + "writetest.txt", "this is a test");
            }
            catch 
            { 
                testRes = false;
            }
            finally
            {
                try
                {
                    string tempPath = System.IO.Path.GetTempPath();
                    System.IO.File.Delete(tempPath + System.IO.Path.DirectorySeparatorChar + "writetest.txt");
                }
                catch { }
            }

            return testRes;
        }

        /// <summary>
        /// Saves the installer to temp under its remote name; any download error returns false.
        /// </summary>
        private bool downloadUpdate()
        {
            string updateURLFile = _updateURL + _updateFile;

            try
            {
                using (System.Net.WebClient client = new System.Net.WebClient())
                {
                    System.Uri url = new System.Uri(updateURLFile);
                    string tempPath = System.IO.Path.GetTempPath();
                    client.DownloadFile(url, tempPath + System.IO.Path.DirectorySeparatorChar + _updateFile); // Download the file 
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Errors from Start are swallowed, so updateFailed stays false even if the installer never
        /// launches.
        /// </summary>
        private void runUpdate()
        {
            Process updateProcess = new Process();
            string tempPath = System.IO.Path.GetTempPath();

            updateProcess.StartInfo.FileName = tempPath + System.IO.Path.DirectorySeparatorChar + _updateFile;

            try
            {
                updateProcess.Start();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Does nothing when the file is absent; a delete error throws out of CheckForUpdate.
        /// </summary>
        private void cleanUpdate()
        {
            string tempPath = System.IO.Path.GetTempPath();
            string updateFileName = tempPath + System.IO.Path.DirectorySeparatorChar + _updateFile;
            if (System.IO.File.Exists(updateFileName))
                System.IO.File.Delete(updateFileName);
        }


        public void Dispose()
        {
        }
    }
}
