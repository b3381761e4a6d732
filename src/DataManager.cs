using System.Text;

namespace AnalyticsHelper
{
    /// <summary>
    /// Owns the pipe, the spool file and the uploader, and drives the poll loop.
    /// </summary>
    internal class DataManager
    {
        public DataManager()
        {
            // The data folder is resolved before config load, so it never depends on any setting.
            InitializeDataPath();

            Settings.LoadConfig();
            // Needs the config loaded first, because OverrideUserID decides whether the stored ID
            // file is used.
            LoadUserGUID();
        }

        public void Run()
        {
            bool bForceShutdown = false;
            // A single pending read is kept across iterations; starting a new one only after the
            // previous completes avoids overlapping reads on the same reader.
            Task<string?> task = m_AppPipe.AsyncCheckPipe();

            while (m_AppPipe.IsPipeAlive() && !bForceShutdown)
            {
                // Polls every 100 ms instead of awaiting, so size and age checks still run while
                // the pipe is idle.
                Thread.Sleep(m_nPipePollRate);

                bool bNeedSend = false;
                if (task.IsCompleted)
                {
                    // Code in here will only run in iterations that we receive information through the pipe.
                    string? pipeResult = task.Result;
                    // Null means end of pipe; the fresh read completes at once and IsPipeAlive
                    // ends the loop.
                    if (pipeResult is null || pipeResult.Length == 0)
                    {
                        task = m_AppPipe.AsyncCheckPipe();
                        continue;
                    }

                    // A false result only comes from Stop; bForceShutdown is then set, so the loop
                    // exits without starting another read.
                    if (!ProcessCommand(pipeResult, ref bNeedSend, ref bForceShutdown))
                        continue; // We had a failure processing the command continue.

                    // Whew, we made it. Set up another task as we are done with the first one.
                    // (Just in case we have an early out on the next loop, wouldn't want this to jam)
                    task = m_AppPipe.AsyncCheckPipe();
                }

                // Check periodic conditions and such:
                if (m_EventRecorder.GetStreamLength() > m_nMaxFileSize) bNeedSend = true;
                // Spooling time is in hours; a file older than 12 hours is sent even if small.
                if (m_EventRecorder.GetFileSpoolingTime() > m_fMaxFileTimeout) bNeedSend = true;

                if (bNeedSend)
                {
                    SendDataToAWS();
                    // A new spool file is opened right after each send, so later events always
                    // have a writer.
                    BeginEventRecording();
                }
            }

            // Shutdown loop, cleanup and stuff
            m_EventRecorder.EndSession(bForceShutdown);
            // After EndSession the file is closed and uploaded; if Start never came, the upload
            // fails and the file stays for the next run.
            SendDataToAWS();
        }

        /// <summary>
        /// Returns false only for Stop. bParseSuccess true means the line needs no command handling:
        /// it was an event, already written to the file, or not valid JSON.
        /// </summary>
        private bool ProcessCommand(string pipeResult, ref bool bNeedSend, ref bool bForceShutdown)
        {
            // Code in here will only run in iterations that we receive information through the pipe.

            bool bParseSuccess = false;
            Command? command = m_EventRecorder.ProcessPipeMessages(pipeResult, ref bParseSuccess);

            // If we couldn't parse the above string then it isn't a command, continue with the next line of data.
            if (bParseSuccess)
            {
                // An event line stays in the file and an unparsable line is dropped; neither
                // triggers a send.
                bNeedSend = false; // Just to be safe.
                return true;
            }

            // Process Commands.
            if (command is not null)
            {
                // A parsed event line also yields null but returns earlier; null here means an
                // unknown or absent command, which forces a send.
                if (command.m_Command == EventCommands.SEND)
                    bNeedSend = true;
                else if (command.m_Command == EventCommands.START)
                    InitializeAWSConnection((StartCommand)command);
                else if (command.m_Command == EventCommands.STOP)
                {
                    bForceShutdown = true;
                    return false;
                }
            }
            else
                bNeedSend = true;

            return true;
        }
        void InitializeDataPath()
        {
            // See if data path exists, if not make it.
            string? startupPath = Path.GetDirectoryName(AppContext.BaseDirectory);
            if (startupPath is null) return;

            // Ends in a separator, as OpenFile appends the GUID; a missing startup path leaves
            // m_sEventDataPath empty, so files land in the working directory.
            m_sEventDataPath = Path.Combine(startupPath, "Data") + Path.DirectorySeparatorChar;
            if (!Path.Exists(m_sEventDataPath)) Directory.CreateDirectory(m_sEventDataPath);
        }
        public bool InitializePipe(string sPipeName)
        {
            return m_AppPipe.StartPipe(sPipeName);
        }
        public bool InitializeAWSConnection(StartCommand oStartCommand)
        {
            if (Settings.Instance.m_bDisconnectAWS)
            {
                // Lingering files are still processed and, because uploads report success,
                // deleted.
                SendLingeringFiles(); // Send files even if we are disconnected from AWS, that way the tests run and stuff;
                return true;
            }

            if (!m_AWSConnection.InitializeConnection(oStartCommand))
            {
                Settings.Log("\nERROR: Failed to establish the aws connection.");
                return false;
            }

            // Double check to see if we have any files not sent.
            SendLingeringFiles();
            return true;
        }
        /// <summary>
        /// Closes out the current spool file, uploads a plaintext copy under the file's GUID name,
        /// then closes and optionally deletes it.
        /// </summary>
        private bool SendDataToAWS()
        {
            // 1. End our Stream
            m_EventRecorder.EndStream();

            // 2. Get our Stream
            Stream? oStream = m_EventRecorder.GetStream();
            if (oStream is null) return false;

            // 3. Undo any encryption we have done and return.
            Stream? decryptedStream = m_EventRecorder.DecryptStream(oStream);
            // An empty decrypted result returns early without closing the file, so the next
            // BeginEventRecording replaces the handle.
            if (decryptedStream is null) return false;

            // 4. Send Stream to AWS
            bool success = m_AWSConnection.UploadData(m_EventRecorder.GetFileNameUUID(), decryptedStream);

            // 5. Call end event recording no matter the result. (if it doesn't 
            // work this time, worse case scenario we will just keep trying)
            EndEventRecording();

            // 6. If we have successfully uploaded the file, we no longer need it saved to disk
            // Unless the config file is set to otherwise hold those files.
            if (success && !Settings.Instance.m_bHoldFiles)
                m_EventRecorder.DeleteFile();

            return success;
        }

        public bool BeginEventRecording()
        {
            try
            {
                // Exceptions from file creation are turned into false here so startup can log and
                // exit.
                m_EventRecorder.OpenFile(m_sEventDataPath);
            }
            catch (Exception ex)
            {
                Settings.Log("Failed to open file: " + ex.Message);
                return false;
            }

            return true;
        }
        public bool EndEventRecording()
        {
            try
            {
                m_EventRecorder.CloseFile();
            }
            catch(Exception ex)
            {
                Settings.Log("Failed to close file: " + ex.Message);
                return false;
            }

            return true;
        }
        public void SendLingeringFiles()
        {
            // We want to check if there is any thing left in the data folder (from un-uploaded
            // logs during the instance of this program) and try to re-upload them. These would
            // be remnent files in the folder from anytime we are unable to upload to AWS.

            // I will limit this to 14 days, after those 14 days I will delete them as it's better to
            // have one (or maybe a few) dropped logs than interfere with the determinism of downstream analysis
            // as well as deal with potentially large amounts of old data. In the future if we somehow get more
            // recurring data, this may be something we reconsider.

            string[] oFiles = Directory.GetFiles(m_sEventDataPath);
            foreach (var file in oFiles)
            {
                // Compares full paths; both come from the same data folder string, so the open
                // spool file is skipped.
                if (file == m_EventRecorder.GetFileName()) // skip if the current file is open
                    continue;
            
                // A file still locked by another process, or one that fails to decrypt, is skipped
                // and tried again on the next scan.
                try
                {
                    using FileStream fileStream = File.Open(file, FileMode.Open);
                    // A file shorter than 10 bytes cannot hold even the IV plus one block, so it is
                    // treated as uploaded and deleted.
                    if (fileStream.Length < 10) // Our smallest chunk we have some event, so there cannot be anything in here.
                    {
                        fileStream.Close();
                        HandleLingeringFile(file, true);
                        continue;
                    }

                    Stream? fileStreamDecrypted = m_EventRecorder.DecryptStream(fileStream);
                    bool success = false;
                    if (fileStreamDecrypted is not null)
                        success = m_AWSConnection.UploadData(Path.GetFileName(file), fileStreamDecrypted);

                    fileStream.Close();

                    HandleLingeringFile(file, success);
                }
                catch (Exception ex)
                {
                    Settings.Log("Failed to send " + file + ": " + ex.Message);
                }
            }
        }
        void HandleLingeringFile(string sFilePath, bool isSuccess)
        {
            if (isSuccess)
                File.Delete(sFilePath);
            else
            {
                DateTime currentTime = DateTime.Now;
                // Age is measured from creation time, not last write; files over 14 days old are
                // dropped unsent.
                DateTime creationTime = File.GetCreationTime(sFilePath);

                if (currentTime.Subtract(creationTime).TotalDays > 14)
                    File.Delete(sFilePath);
            }
        }

        public void LoadUserGUID()
        {
            // A configured override takes precedence over the stored ID file.
            if (Settings.Instance.m_bOverrideUserID)
            {
                m_EventRecorder.LoadUserGUID(Settings.Instance.m_sOverrideUserID);
                return;
            }

            string? startupPath = Path.GetDirectoryName(AppContext.BaseDirectory);
            if (startupPath is null) return;

            // The ID persists beside the executable so every run reports the same user.
            string sFilePath = Path.Combine(startupPath, "User ID");
            string userID;

            // If it doesn't exist, make a new file and ID
            if (!File.Exists(sFilePath))
            {
                userID = CreateNewUserGUID(sFilePath);
            }
            else
            {
                userID = GetExistingGUID(sFilePath);
            }

            m_EventRecorder.LoadUserGUID(userID);
        }
        public string CreateNewUserGUID(string sFilePath)
        {
            Guid gGUID = Guid.NewGuid();
            string sGUID = gGUID.ToString();

            // If it doesn't exist create the file.
            UnicodeEncoding encoding = new();
            // Stored as UTF-16, matching the encoding GetExistingGUID reads with.
            byte[] data = encoding.GetBytes(sGUID);

            FileStream fileStream = File.Create(sFilePath);
            fileStream.Write(data, 0, data.Length);

            fileStream.Close();

            return sGUID;
        }
        public string GetExistingGUID(string sFilePath)
        {
            string sReturnString = "0";

            FileStream fileStream = File.Open(sFilePath, FileMode.Open);
            UnicodeEncoding encoding = new();

            // Whatever the file holds is used verbatim as the user ID, with no format check.
            using (StreamReader reader = new(fileStream, encoding))
                sReturnString = reader.ReadToEnd();

            fileStream.Close();

            return sReturnString;
        }

        private AppPipe m_AppPipe = new();
        private AWSConnection m_AWSConnection = new();
        private EventRecorder m_EventRecorder = new();

        private string m_sEventDataPath = "";
        /// <summary>
        /// Also bounds how quickly a Stop or Send command is acted on.
        /// </summary>
        private int m_nPipePollRate = 100; // Milliseconds
        /// <summary>
        /// Size limit in bytes of JSON produced before encryption, e.g. roughly 1 MB.
        /// </summary>
        private const long m_nMaxFileSize = 1000000;
        private const double m_fMaxFileTimeout = 12; // Hours
    }
}
