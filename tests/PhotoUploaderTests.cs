using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using GenLib.Camera;
using Xunit;

namespace RMSLib.Tests
{
    public class PhotoUploaderTests : ServerTests
    {
        private readonly FileQueue m_queue = new FileQueue();
        private readonly Camera m_camera = new Camera();

        private PhotoUploader NewUploader(string jobNo)
        {
            return new PhotoUploader(new FileManager(m_queue), m_camera, jobNo, "PH", "Photo of the bin");
        }

        /// <summary>
        /// Polls every 100 ms for up to 30 seconds. It does not fail on timeout by itself, so a
        /// slow upload shows up in the assertions that follow.
        /// </summary>
        private void WaitForUploads()
        {
            DateTime timeLimit = DateTime.Now.AddSeconds(30);
            while (m_queue.HasFiles && DateTime.Now < timeLimit)
            {
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void PhotoInTheRollArrivesAsJpegWithItsFields()
        {
            // This photo is in the roll before StartUpload, so it checks that photos already taken
            // are uploaded too.
            m_camera.CameraRoll.Add(new Photo(new Bitmap(16, 16), new DateTime(2026, 12, 1, 8, 30, 0)));

            using (var uploader = NewUploader("J100"))
            {
                uploader.StartUpload();
                WaitForUploads();
            }

            var post = Assert.Single(Posts());
            Assert.Equal("J100", post["JobNo"]);
            Assert.Equal("PH", post["MessageCode"]);
            Assert.Equal("Photo of the bin", post["MessageDesc"]);
            // The photo time is sent in ISO 8601 sortable form, without fractions or zone.
            Assert.Equal("2026-12-01T08:30:00", post["DateTime"]);
            byte[] jpeg = File.ReadAllBytes(Path.Combine(ServerFolder, post["filename"]));
            // Every JPEG starts with the bytes FF D8, so this checks that the photo was encoded as
            // JPEG.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg.Take(2));
        }

        [Fact]
        public void PhotosTakenUntilStopUploadArriveToo()
        {
            m_camera.CameraRoll.Add(new Photo(new Bitmap(16, 16), DateTime.Now));

            using (var uploader = NewUploader("J200"))
            {
                uploader.StartUpload(30);
                // This photo is added after StartUpload, so it reaches the queue through the
                // roll's event.
                m_camera.CameraRoll.Add(new Photo(new Bitmap(16, 16), DateTime.Now));
                WaitForUploads();
                uploader.StopUpload();
                m_camera.CameraRoll.Add(new Photo(new Bitmap(16, 16), DateTime.Now));
                // The photo added after StopUpload is not queued, so only two posts arrive.
                Assert.False(m_queue.HasFiles);
            }

            Assert.Equal(2, Posts().Count);
        }

        [Fact]
        public void EmptyJobNumberIsRefused()
        {
            // An empty job number is refused in the constructor with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => NewUploader(""));
        }
    }
}
