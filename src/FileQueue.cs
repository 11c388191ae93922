/*
 * Holds a queue of files that several threads can add to, and sends them one at a time to a server
 * URL as multipart/form-data POSTs. Each queued file carries its own form fields and completion
 * callback. Callers set Destination, enqueue with AddFile and then call Upload. Upload logs in to
 * the REST API once, copies the queue under a lock and uploads each file in order, stopping at the
 * first failure. For the Azure destination the file bytes go to Azure storage first and the POST
 * carries only the resulting path and size; for the server destination the bytes are embedded in
 * the POST. Files that succeed are removed from the queue, and the rest stay for a later call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Net;
using System.IO;
using System.Collections;
using System.Security.Cryptography;
using GenLib.Configuration;
using GenLib.Utils;
using AzureFileStorageLib;
using RMSLib;

namespace RMSLib
{
    public class FileQueue
    {
        /// <summary>
        /// Upload destination.
        /// </summary>
        public ImageUploadDestination Destination { get; set; }

        /// <summary>
        /// Raised with the file's ID once the server has accepted that file's POST.
        /// </summary>
        public delegate void UploadFinishedDelegate(string id);

        /// <summary>
        /// One queued upload: the local path, MIME type, caller ID, destination and the form fields
        /// that become text parts of the request.
        /// </summary>
        private class File
        {
            /// <summary>
            /// Upload destination.
            /// </summary>
            public ImageUploadDestination Destination { get; set; }
            public string Filename { get; set; }
            public string FileType { get; set; }
            public string ID { get; set; }

            /// <summary>
            /// Form fields sent as text parts; for Azure uploads Upload also stores externalPath
            /// and fileSize here by indexer, so a retry overwrites those entries instead of adding
            /// duplicates.
            /// </summary>
            private Hashtable _htParams;
            private event UploadFinishedDelegate UploadFinishedEvent;


            /// <summary>
            /// ufd may be null; Upload checks the event for null before raising it.
            /// </summary>
            public File(string filename, string filetype, string id, UploadFinishedDelegate ufd, ImageUploadDestination dest)
            {
                Destination = dest;
                Filename = filename;
                FileType = filetype;
                ID = id;
                this.UploadFinishedEvent += ufd;
                _htParams = new Hashtable();
            }

            /// <summary>
            /// Hashtable.Add throws ArgumentException if a field with this name already exists.
            /// </summary>
            public void AddParameter (string name, string value)
            {
                _htParams.Add(name, value);
            }

            public IEnumerator GetParameterEnumerator()
            {
                return _htParams.GetEnumerator();
            }

            /// <summary>
            /// Keeps only the scheme and host and drops any port, path and query, then appends
            /// /integration/wsa1/ to form the web service base.
            /// </summary>
            public static string GetWebServiceUrl(string url)
            {
                Uri uri = new Uri(url);

                return String.Format("{0}://{1}/integration/wsa1/", uri.Scheme, uri.Host);
            }

            /// <summary>
            /// Returns null when the upload reported no error, with remotePath set to the storage
            /// path; otherwise returns a message that names the file. A missing JobNo field becomes
            /// an empty string through Convert.ToString.
            /// </summary>
            private string UploadToAzure(WastedgeApi.Api restApi, out string remotePath)
            {
                remotePath = null;
                string error = null;
                string localFilePath = Filename;
                string fileName = System.IO.Path.GetFileName(localFilePath);
                string jobNo = Convert.ToString(_htParams["JobNo"]);
                var fileUploader = new FileUploader(restApi,
                    LinkToDestination.None, jobNo, localFilePath);
                fileUploader.CreateLinkAfterUpload = false;
                try
                {
                    // Blocks the calling thread until the async upload completes; any exception,
                    // including one wrapped by Wait, becomes the error text below.
                    fileUploader.UploadAsync().Wait();
                    error = fileUploader.Result.Error;
                    remotePath = fileUploader.Result.RemoteFilePath;
                }
                catch (Exception e)
                {
                    error = e.Message;
                }
                if (!string.IsNullOrEmpty(error))
                {
                    CrashReporter.TrackEvent("Upload file to Azure failed.");
                    error = String.Format("Failed to upload photo \"{0}\": {1}", fileName, error);
                    return error;
                }

                Logger.Info(LogSource, String.Format("Upload succ: {0}", fileName));
                CrashReporter.TrackEvent("Upload file to Azure succ.");
                return error;
            }

            /// <summary>
            /// Returns true only if the server answers 200, 201 or 202 with content type exactly
            /// text/html and a body starting with SUCCESS:. For Azure the storage upload must
            /// succeed first, or no POST is made.
            /// </summary>
            public bool Upload(string psServerUrl, WastedgeApi.Api restApi, int piTimeoutSecs, int maxFileSize)
            {
                FileInfo fileInfo = new FileInfo(Filename);

                // Upload file to azure?
                if (Destination == ImageUploadDestination.Azure)
                {
                    string externalPath;
                    string error = UploadToAzure(restApi, out externalPath);
                    if (!string.IsNullOrEmpty(error))
                    {
                        Logger.Error(LogSource, String.Format("Failed to upload file '{0}' to Azure: {1}",
                            Path.GetFileName(Filename), error));
                        return false;
                    }

                    // These become ordinary form fields of the POST below, so the server receives
                    // the storage path and size instead of the file bytes.
                    _htParams["externalPath"] = externalPath;
                    _htParams["fileSize"] = fileInfo.Length.ToString();

                    Logger.Info(LogSource, String.Format("Creating link between job#{0} and file '{1}' (Size:{2:##,#} Bytes), externalPath:'{3}'",
                        _htParams["JobNo"], Path.GetFileName(Filename), fileInfo.Length, externalPath));
                }
                else
                {
                    Logger.Info(LogSource, String.Format("Uploading file '{0}' to Wastedge server...",
                            Path.GetFileName(Filename)));
                }

                bool success = false;

                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(psServerUrl);
                HttpWebResponse webResponse = null;

                // The timeout is given in seconds and converted to milliseconds, so 30 becomes
                // 30000.
                httpWebRequest.Timeout = piTimeoutSecs * 1000;
                httpWebRequest.Method = "POST";
                httpWebRequest.AllowWriteStreamBuffering = true;
                httpWebRequest.UserAgent = "RMSPRN - Windows Mobile 5.0";

                // The part delimiters written below and the final delimiter ending in -- must stay
                // consistent with this boundary, or the server cannot split the body.
                httpWebRequest.ContentType = "multipart/form-data; boundary=---------------------------AaB03x";
                try
                {
                    // Send the Request:
                    Stream formDataStream = httpWebRequest.GetRequestStream();
                    ASCIIEncoding encoding = new ASCIIEncoding();
                    byte[] data;

                    StringBuilder sb = new StringBuilder();

                    int total = 0;

                    //Write Text Fields First:
                    IEnumerator e = this.GetParameterEnumerator();
                    while (e.MoveNext())
                    {

                        sb.Append("-----------------------------AaB03x\r\n");
                        sb.Append("Content-Disposition: form-data; name=\"");
                        sb.Append(((DictionaryEntry)e.Current).Key.ToString());
                        sb.Append("\"\r\n\r\n");
                        sb.Append(((DictionaryEntry)e.Current).Value.ToString());
                        sb.Append("\r\n");

                    }

                    // Only this destination embeds the file bytes; for Azure, or any other value,
                    // the body holds only the text parts.
                    if (Destination == ImageUploadDestination.WastedgeServer)
                    {
                        // Log:
                        Logger.Info(LogSource, String.Format("Attaching file content ({0} Bytes)...", fileInfo.Length));

                        // Add just the first part of this param, since we will write the file data directly to the Stream
                        sb.Append("-----------------------------AaB03x\r\n");
                        sb.Append("Content-Disposition: form-data; name=\"filename");
                        sb.Append("\"; filename=\"");
                        // Takes the text after the last backslash, so \images\a.jpg sends a.jpg;
                        // with no backslash LastIndexOf gives -1 and the whole path is used.
                        sb.Append(Filename.Substring(1 + Filename.LastIndexOf("\\")).Trim());
                        sb.Append("\"\r\n");
                        sb.Append("Content-Type: ");
                        sb.Append(FileType);
                        sb.Append("\r\n");
                        // Append enter
                        sb.Append("\r\n");

                        // The headers are written before the file so that the raw bytes can follow
                        // directly in the stream. ASCII encoding turns any non-ASCII character in
                        // names or values into '?'.
                        data = encoding.GetBytes(sb.ToString());
                        formDataStream.Write(data, 0, data.Length);
                        total += data.Length;
                        data = null;

                        sb = new StringBuilder();

                        FileStream fs = null;
                        try
                        {
                            Log.Add(string.Format("Uploading file \"{0}\"...", Filename), LogSource);

                            //read file and write it in small chunks for uploading.
                            fs = System.IO.File.OpenRead(Filename);
                            // The buffer holds 204800 bytes, but each Read asks for at most 200,
                            // so the file is copied in chunks of up to 200 bytes.
                            data = new byte[204800];
                            int count = 0;
                            while ((count = fs.Read(data, 0, 200)) != 0)
                            {
                                total += count;
                                formDataStream.Write(data, 0, count);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Add("Error while reading file: " + ex.Message, LogSource);
                            // Cancels the partly written request and rethrows, so the outer catch
                            // logs it and the method returns false.
                            httpWebRequest.Abort();
                            throw;
                        }
                        finally
                        {
                            if (fs != null)
                            {
                                fs.Close();
                                fs = null;
                            }

                            // Append enter
                            sb.Append("\r\n");
                        }
                    }

                    // The closing delimiter is written even when no part precedes it.
                    sb.Append("-----------------------------AaB03x--\r\n");


                    // Do the Send
                    data = encoding.GetBytes(sb.ToString());
                    total += data.Length;
                    formDataStream.Write(data, 0, data.Length);
                    // Closing the request stream completes the body; GetResponse must come after
                    // it.
                    formDataStream.Close();

                    // GetResponse throws WebException for error statuses such as 4xx and 5xx, and
                    // the outer catch logs these as a failure to contact the server.
                    webResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                    if ((webResponse.StatusCode != HttpStatusCode.OK) &&
                        (webResponse.StatusCode != HttpStatusCode.Accepted) &&
                        (webResponse.StatusCode != HttpStatusCode.Created))
                    {
                        success = false;

                        Log.Add("Server did not return an acceptable status code", LogSource);
                    }
                    else
                    {
                        // This is an exact string compare, so a content type with a charset suffix
                        // counts as a non-HTML response.
                        if (webResponse.ContentType == "text/html")
                        {
                            Stream respBody = webResponse.GetResponseStream();
                            StreamReader reader = new StreamReader(respBody);
                            string responseText = reader.ReadToEnd();

                            if (responseText.StartsWith("SUCCESS:"))
                            {
                                success = true;

                                Log.Add("File uploaded succ.", LogSource);
                            }
                            else
                            {
                                success = false;
                                Log.Add(String.Format("Unable to contact server: {0}", responseText), LogSource);
                            }
                        }
                        else
                        {
                            success = false;
                            Log.Add("Server did not return HTML response", LogSource);
                        }
                    }
                }
                catch (Exception e)
                {
                    success = false;

                    Log.Add(String.Format("Unable to contact server: {0}", e.Message), LogSource);
                }
                finally
                {
                    // Closes the response on every path where one was received.
                    if (webResponse != null)
                        webResponse.Close();
                }

                // The callback runs only on success, after the response has been closed.
                if (success && UploadFinishedEvent != null)
                {
                    this.UploadFinishedEvent.Invoke(this.ID);
                }

                CrashReporter.TrackEvent(string.Format("Upload file to Wastedge {0}.", success ? "succ" : "failed"));
                return success;
            }
        }


        /// <summary>
        /// Pending files, added and removed under m_filesLock.
        /// </summary>
        List<File> m_files;
        /// <summary>
        /// Set by the constructor or MaxFileSize and passed to each File.Upload.
        /// </summary>
        int maxFileSize;
        /// <summary>
        /// Set by AbortUpload and checked after each successful file, so the file in progress
        /// always finishes first.
        /// </summary>
        bool uploadAbort;
        /// <summary>
        /// Logged-in REST client, created lazily by InitWastedgeApi and cleared by AbortUpload, so
        /// the next Upload logs in again.
        /// </summary>
        WastedgeApi.Api _restApi;

        private object m_filesLock = new object();

        private static string LogSource = "FileQueue";

        public FileQueue() : this(30000) // No default max file size was previously specified, but this seems reasonable now
        {
        }

        public FileQueue(int pMaxFileSize)
        {
            m_files = new List<File>();

            this.maxFileSize = pMaxFileSize;
        }

        /// <summary>
        /// Each key and value of ht is copied into the File as a string, so later changes to ht do
        /// not affect the queued file; Destination is read at this moment.
        /// </summary>
        public void AddFile(string filename, string typename, string id, UploadFinishedDelegate ufd, Hashtable ht)
        {
            File f = new File(filename, typename, id, ufd, Destination);

            IEnumerator e = ht.Keys.GetEnumerator();
            while (e.MoveNext())
            {
                f.AddParameter(e.Current.ToString(), ht[e.Current].ToString());
            }

            lock (m_filesLock)
            {
                m_files.Add(f);
            }
        }

        //returns true if the upload was a success, false otherwise.
        public bool Upload(string psServerUrl, int piTimeoutSecs)
        {
            // Clears an abort from an earlier call so that this run starts fresh.
            uploadAbort = false;
            string initRes = InitWastedgeApi();
            if (!string.IsNullOrEmpty(initRes))
            {
                Logger.Error(LogSource, string.Format("Failed to init Wastedge REST API, unable to upload any file."));
                return false;
            }

            bool allUploadsSuccess = true;
            // Works on a copy taken under the lock so AddFile can run during the slow network
            // work; files added meanwhile wait for the next call.
            List<File> fileList = new List<File>();
            lock (m_filesLock)
            {
                fileList.AddRange(m_files);
            }

            List<File> uploadedFiles = new List<File>();

            try
            {
                foreach (File f in fileList)
                {
                    // Stops at the first failure and leaves the failed file and all after it
                    // queued in order; with three files where the second fails, only the first is
                    // removed and false is returned.
                    allUploadsSuccess = allUploadsSuccess &&
                        f.Upload(psServerUrl, _restApi, piTimeoutSecs, maxFileSize);

                    if (!allUploadsSuccess)
                        break;

                    uploadedFiles.Add(f);

                    // One-second pause after each successful file before the next one starts.
                    Thread.Sleep(1000); //just to make sure we transmit the gps.

                    // An abort after a success returns true while the remaining files stay queued.
                    if (uploadAbort) break;
                }
            }
            catch (InvalidOperationException ioe)
            {
                Log.Add("Error: Files Changed while sending: " + ioe.Message, LogSource);
            }

            // Removes only the files that succeeded, by reference, so files added during the
            // upload stay queued.
            lock (m_filesLock)
            {
                foreach (File f in uploadedFiles)
                {
                    m_files.Remove(f);
                }
            }

            return allUploadsSuccess;
        }

        public int MaxFileSize
        {
            get { return maxFileSize; }
            set { maxFileSize = value; }
        }

        /// <summary>
        /// Stop uploading!
        /// </summary>
        public void AbortUpload()
        {
            // Takes effect between files and also drops the login, so the next Upload creates a
            // new API session.
            uploadAbort = true;
            _restApi = null;
        }

        /// <summary>
        /// Are there any files in the queue?
        /// </summary>
        public bool HasFiles
        {
            get { return m_files.Count > 0; }
        }

        /// <summary>
        /// Does the queue contain a file with the id?
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool Contains(string id)
        {
            lock (m_filesLock)
            {
                // Linear search that is true if any queued file has this ID.
                return m_files.Exists(f => f.ID == id);
            }
        }



        // Credentials used for login:
        private WastedgeApi.Api RestApi
        {
            get
            {
                return _restApi;
            }
        }

        /// <summary>
        /// Returns null on success or when already logged in, and the exception message on failure;
        /// Upload then returns false without trying any file.
        /// </summary>
        private string InitWastedgeApi()
        {
            if (_restApi != null)
                return null;

            // Login with MDT company.
            string company = "MDT";
            // The user name is the session key and the driver ID joined by a backslash, and the
            // company is fixed.
            string username = String.Format("{0}\\{1}", App.aSession.SessionKey, App.aSession.DriverID);
            string password = App.aSession.DriverPIN;
            var cred = new WastedgeApi.ApiCredentials(FileQueue.GetWastedgeRestApiUrl(GenLib.Config.Vars.QueueUrl), company, username, password);

            Logger.Info(LogSource, String.Format("Logging in to Server: {0}", cred.Url));
            Logger.Info(LogSource, String.Format("             Company: {0}", cred.Company));
            Logger.Info(LogSource, String.Format("                User: {0}", cred.UserName));
            // Only a mask is logged, never the PIN itself.
            Logger.Debug(LogSource, String.Format("            Password: {0}", "****"));

            try
            {
                _restApi = new WastedgeApi.Api(cred);
            }
            catch (Exception e)
            {
                _restApi = null;
                Logger.Error(LogSource, String.Format("Failed to login: {0}", e.Message));
                return e.Message;
            }

            return null;
        }

        /// <summary>
        /// Like GetWebServiceUrl but with only "/" after the host, so the REST API always uses the
        /// host root regardless of the queue URL's path.
        /// </summary>
        public static string GetWastedgeRestApiUrl(string url)
        {
            Uri uri = new Uri(url);

            return String.Format("{0}://{1}/", uri.Scheme, uri.Host);
        }
    }
}
