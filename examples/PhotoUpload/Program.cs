/*
 * A command-line example that reads a saved login, puts its current device's ids into the shared
 * session and sets the upload URL. It then loads the photo files into a camera roll and lets
 * PhotoUploader send them through FileManager and FileQueue. It polls the queue until it is empty
 * or 60 seconds have passed. The exit code is 2 for bad usage, 1 when the login has no current
 * device or photos are still queued, and 0 when every photo went out.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;

using GenLib.Camera;
using RMSLib;

namespace PhotoUpload
{
    /// <summary>
    /// Does the app's part: logs in from the saved login, then uploads a job's photos.
    /// </summary>
    public static class Program
    {
        private const int TimeLimitSecs = 60;

        public static int Main(string[] args)
        {
            // Seven arguments are the minimum: six fixed ones and at least one photo path, since
            // photos are read from args[6] onward.
            if (args.Length < 7)
            {
                Console.WriteLine("Usage: PhotoUpload.exe <WastedgeServer|Azure> <login file> <upload url> <job no> <message code> <message text> <photo>...");
                return 2;
            }

            LoginInfo login = LoginInfo.FromFile(args[1]);
            DeviceLoginInfo device = login.CurrentDeviceInfo;
            if (device == null)
            {
                Console.WriteLine("The login \"{0}\" has no current device.", args[1]);
                return 1;
            }

            // The session and QueueUrl are static and must be set before StartUpload, because
            // FileManager reads Config.Vars.QueueUrl on each upload.
            App.aSession.SessionKey = login.DeviceId;
            App.aSession.DriverID = device.DriverId;
            App.aSession.DriverPIN = device.PinNumber;
            GenLib.Config.Vars.QueueUrl = args[2];

            // Enum.Parse is case-sensitive and throws for a name that matches neither
            // WastedgeServer nor Azure.
            var queue = new FileQueue { Destination = (ImageUploadDestination)Enum.Parse(typeof(ImageUploadDestination), args[0]) };
            var fileManager = new FileManager(queue);
            fileManager.UploadFinished += id => Console.WriteLine("Uploaded photo {0}.", id);
            var camera = new Camera();
            // Every photo is in the roll before the uploader is created. Each photo's time is
            // taken from the file's last write time, not from the moment it is loaded.
            for (int i = 6; i < args.Length; i++)
            {
                camera.CameraRoll.Add(new Photo(Image.FromFile(args[i]), File.GetLastWriteTime(args[i])));
            }

            using (var uploader = new PhotoUploader(fileManager, camera, args[3], args[4], args[5]))
            {
                uploader.StartUpload();
                // The 60-second limit is counted from StartUpload. The loop checks every 200 ms
                // and stops as soon as the queue is empty.
                DateTime timeLimit = DateTime.Now.AddSeconds(TimeLimitSecs);
                while (queue.HasFiles && DateTime.Now < timeLimit)
                {
                    Thread.Sleep(200);
                }
            }

            // HasFiles is read after the uploader has been disposed, and that value alone decides
            // the exit code.
            bool stillQueued = queue.HasFiles;
            Console.WriteLine(stillQueued ? "Some photos are still queued: the upload failed." : "All photos of job {0} uploaded.", args[3]);
            return stillQueued ? 1 : 0;
        }
    }
}
