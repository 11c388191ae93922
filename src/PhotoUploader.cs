/*
 * Saves camera photos for one job as JPEG files in the images data folder and hands each file to
 * FileManager for upload. The job number, failure code and failure text are sent as form fields.
 * StartUpload sends every photo already in the camera roll. With a positive number of seconds it
 * also uploads newly added photos until a one-shot timer fires, StopUpload is called or the object
 * is disposed. Any of those three removes the PhotoAdded handler.
 */
using System;
using System.Collections;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;

using GenLib.Camera;
using GenLib.Utils;

namespace RMSLib
{
    public class PhotoUploader : IDisposable
    {
        private static readonly string LogSource = "PhotoUploader";

        private string m_jobNum;
        private string m_failureCode;
        private string m_failureText;

        private Camera m_camera;
        private FileManager m_fileManager;
        private Timer m_autoStopTimer;
        private string m_dataFolder;
        private bool m_isDisposed;

        public PhotoUploader(FileManager filemanager, Camera camera, string jobNum, string failureCode, string failureText)
        {
            if (string.IsNullOrEmpty(jobNum))
                throw new ArgumentNullException("jobNum");

            if (camera == null)
                throw new ArgumentNullException("camera");
            if (filemanager == null)
                throw new ArgumentNullException("filemanager");

            this.m_jobNum = jobNum;
            this.m_failureCode = failureCode;
            this.m_failureText = failureText;
            this.m_camera = camera;
            this.m_fileManager = filemanager;

            // Created with no due time, so the timer stays idle until StartUpload arms it.
            m_autoStopTimer = new Timer(OnTimerCallback);
        }

        public string JobNum
        {
            get { return m_jobNum; }
        }

        public void StartUpload()
        {
            StartUpload(0);
        }

        public void StartUpload(int autoStopAfterSeconds)
        {
            if (m_isDisposed)
                throw new ObjectDisposedException("PhotoUploader");

            // If creating the folder fails with IOException, m_dataFolder stays unset and every
            // UploadPhoto returns without saving.
            CreateDataFolder();

            // For exist photo:
            foreach (var mp in m_camera.CameraRoll.Photos)
            {
                UploadPhoto(mp);
            }

            // Removes any handler left by an earlier call before subscribing again, so repeated
            // calls never register it twice.
            StopUpload();

            if (autoStopAfterSeconds > 0)
            {
                // One-shot timer: 60 fires once after 60000 ms and never repeats.
                m_autoStopTimer.Change(autoStopAfterSeconds * 1000, Timeout.Infinite);
                // For added photo:
                m_camera.CameraRoll.PhotoAdded += new EventHandler<PhotoEventArgs>(CameraRoll_PhotoAdded);
            }
        }

        void CameraRoll_PhotoAdded(object sender, PhotoEventArgs e)
        {
            UploadPhoto(e.Photo);
        }

        public void StopUpload()
        {
            OnTimerCallback(null);
        }

        private void OnTimerCallback(object param)
        {
            m_autoStopTimer.Change(Timeout.Infinite, Timeout.Infinite);
            // A new delegate for the same instance and method compares equal, so this removes the
            // subscription; if none exists nothing happens.
            m_camera.CameraRoll.PhotoAdded -= new EventHandler<PhotoEventArgs>(CameraRoll_PhotoAdded);
        }

        private void CreateDataFolder()
        {
            string dataFolder = Path.Combine(GenLib.Utils.General.DataPath, "images\\");
            if (!Directory.Exists(dataFolder))
            {
                try
                {
                    Directory.CreateDirectory(dataFolder);
                    Log.Add(String.Format("Image path created at: \"{0}\".", dataFolder), LogSource);
                }
                catch (IOException ioe)
                {
                    Log.Add(String.Format("Error when creating path \"{0}\": {1}.", dataFolder, ioe.Message),
                        LogSource);
                    return;
                }
            }

            m_dataFolder = dataFolder;

            FileCleaner.Instance.SetFolder(m_dataFolder, 15/* Keep 15 days images for safety */);
        }

        private void UploadPhoto(GenLib.Camera.Photo photo)
        {
            if (string.IsNullOrEmpty(m_dataFolder))
                return;

            // Defaults to use Guid.
            string imageFile = String.Format("{0}.jpg", Guid.NewGuid());

            imageFile = Path.Combine(m_dataFolder, imageFile);

            if (File.Exists(imageFile)) // It already exists.
                return;

            try
            {
                Log.Add(string.Format("Saving \"{0}\"...", imageFile), LogSource);
                photo.Image.Save(imageFile, ImageFormat.Jpeg);
            }
            catch (Exception e)
            {
                Log.Add(string.Format("Error when saving image file to \"{0}\": {1}.", 
                    imageFile, e.Message), LogSource);
                return;
            }

            Hashtable ht = new Hashtable();
            ht.Add("MessageCode", m_failureCode);
            ht.Add("MessageDesc", m_failureText);
            ht.Add("JobNo", m_jobNum);
            // JobNo is the field FileQueue's Azure path reads to link the file to the job.
            ht.Add("DateTime", General.ToProgressDateTime(photo.Time));
            // The GUID part of the file name doubles as the upload ID.
            string id = Path.GetFileNameWithoutExtension(imageFile);

            m_fileManager.UploadAsync(imageFile, id, "image/jpeg", ht);
        }

        public void Dispose()
        {
            // Set first, so StartUpload throws afterwards; the handler is removed before the timer
            // is disposed.
            m_isDisposed = true;
            OnTimerCallback(null);

            m_autoStopTimer.Dispose();
        }
    }
}
