using System;
using System.Collections;
using System.Threading;

using GenLib.Utils;

namespace RMSLib
{
    /// <summary>
    /// Queues files and uploads the queue in the background, one upload at a time.
    /// </summary>
    public class FileManager
    {
        private static readonly string LogSource = "FileManager";
        private const int UploadTimeoutSecs = 60;

        private FileQueue m_queue;
        private object m_uploadLock = new object();

        /// <summary>
        /// Raised with the id of each file the server has taken.
        /// </summary>
        public event FileQueue.UploadFinishedDelegate UploadFinished;

        public FileManager(FileQueue queue)
        {
            m_queue = queue;
        }

        /// <summary>
        /// Every call schedules its own work item, so a burst of calls can produce work items that
        /// find the queue already emptied.
        /// </summary>
        public void UploadAsync(string filename, string id, string filetype, Hashtable ht)
        {
            m_queue.AddFile(filename, filetype, id, OnUploadFinished, ht);
            ThreadPool.QueueUserWorkItem(Upload);
        }

        private void Upload(object state)
        {
            // The lock keeps one queue upload running at a time. Work items that arrive meanwhile
            // wait here.
            lock (m_uploadLock)
            {
                if (!m_queue.HasFiles)
                    return;

                bool success = m_queue.Upload(GenLib.Config.Vars.QueueUrl, UploadTimeoutSecs);
                // Failed files are not retried here. Only the work item of a later UploadAsync
                // call picks them up.
                Log.Add(String.Format("Upload {0}.", success ? "succ" : "failed, files stay queued"), LogSource);
            }
        }

        private void OnUploadFinished(string id)
        {
            // Reads the event once, so an unsubscribe between the null check and the call cannot
            // turn it null.
            var handler = UploadFinished;
            if (handler != null)
                handler(id);
        }
    }
}
