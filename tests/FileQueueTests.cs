using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace RMSLib.Tests
{
    public class FileQueueTests : ServerTests
    {
        private string WriteFile(string name, byte[] data)
        {
            string file = Path.Combine(Folder, name);
            File.WriteAllBytes(file, data);
            return file;
        }

        [Fact]
        public void UploadsQueuedFilesToTheServer()
        {
            var queue = new FileQueue { Destination = ImageUploadDestination.WastedgeServer };
            var finished = new List<string>();
            // Besides a zero and 255, these bytes include a line break and the dashes that begin a
            // multipart boundary, so a file part must reach the server byte for byte.
            byte[] first = { 0, 13, 10, 45, 45, 255 };
            // The cast to byte wraps, so the 1000 bytes repeat the values 0 to 255 a little under
            // four times.
            byte[] second = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
            queue.AddFile(WriteFile("a.bin", first), "application/octet-stream", "a", finished.Add, new Hashtable { { "JobNo", "J1" } });
            queue.AddFile(WriteFile("b.bin", second), "application/octet-stream", "b", finished.Add, new Hashtable { { "JobNo", "J2" } });

            Assert.True(queue.Upload(Url, 10));

            // The callbacks run in the same order as the AddFile calls.
            Assert.Equal(new[] { "a", "b" }, finished);
            Assert.False(queue.HasFiles);
            Assert.False(queue.Contains("a"));
            var posts = Posts();
            Assert.Equal(2, posts.Count);
            Assert.Equal("J1", posts[0]["JobNo"]);
            // The server saves a file part under its own file name and records that name as the
            // value of the field named filename.
            Assert.Equal(first, File.ReadAllBytes(Path.Combine(ServerFolder, posts[0]["filename"])));
            Assert.Equal("J2", posts[1]["JobNo"]);
            Assert.Equal(second, File.ReadAllBytes(Path.Combine(ServerFolder, posts[1]["filename"])));
        }

        [Fact]
        public void FileStaysQueuedWhenNothingListens()
        {
            // LoopbackUrl frees its port again, so nothing is listening there. QueueUrl is pointed
            // at the same address.
            string nowhere = LoopbackUrl();
            GenLib.Config.Vars.QueueUrl = nowhere;
            var queue = new FileQueue();
            var finished = new List<string>();
            queue.AddFile(WriteFile("c.bin", new byte[] { 1 }), "application/octet-stream", "c", finished.Add, new Hashtable());

            // With nobody listening, Upload returns false within its 5-second timeout instead of
            // throwing.
            Assert.False(queue.Upload(nowhere, 5));

            Assert.True(queue.Contains("c"));
            Assert.False(queue.Contains("d"));
            Assert.Empty(finished);
        }

        [Fact]
        public void FileStaysQueuedWhenItCannotBeRead()
        {
            var queue = new FileQueue();
            string file = WriteFile("i.bin", new byte[] { 1 });
            queue.AddFile(file, "application/octet-stream", "i", null, new Hashtable());

            // FileShare.None keeps FileQueue from opening the file. Both uploads fail, and the
            // file is neither dropped nor posted.
            using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                Assert.False(queue.Upload(Url, 10));
                Assert.False(queue.Upload(Url, 10));
            }

            Assert.True(queue.Contains("i"));
            Assert.Empty(Posts());
            // Once the lock is released, the same queued entry uploads, which shows the failed
            // attempts left it intact.
            Assert.True(queue.Upload(Url, 10));
            Assert.Single(Posts());
        }

        [Fact]
        public void AbortUploadStopsAfterTheCurrentFile()
        {
            var queue = new FileQueue();
            // The first file's callback aborts the queue. The second file stays queued, yet Upload
            // still reports success.
            queue.AddFile(WriteFile("e.bin", new byte[] { 1 }), "application/octet-stream", "e", id => queue.AbortUpload(), new Hashtable());
            queue.AddFile(WriteFile("f.bin", new byte[] { 2 }), "application/octet-stream", "f", null, new Hashtable());

            Assert.True(queue.Upload(Url, 10));

            Assert.False(queue.Contains("e"));
            Assert.True(queue.Contains("f"));
            Assert.Single(Posts());
        }

        [Fact]
        public void AzureStoresTheFileUnderItsJobAndLinksItOnTheServer()
        {
            var queue = new FileQueue { Destination = ImageUploadDestination.Azure };
            // The stub share keeps folders under the temp path between runs, so a new GUID gives
            // this test a job folder of its own.
            string jobNo = Guid.NewGuid().ToString("N");
            byte[] data = { 255, 216, 1, 2, 3 };
            queue.AddFile(WriteFile("g.jpg", data), "image/jpeg", "g", null, new Hashtable { { "JobNo", jobNo } });

            Assert.True(queue.Upload(Url, 10));

            var post = Assert.Single(Posts());
            Assert.Equal(jobNo, post["JobNo"]);
            // An Azure upload sends no file part. Instead it posts the size and the path where the
            // stub share stored the file.
            Assert.False(post.ContainsKey("filename"));
            Assert.Equal(data.Length.ToString(), post["fileSize"]);
            string stored = post["externalPath"];
            Assert.Equal(jobNo, Path.GetFileName(Path.GetDirectoryName(stored)));
            Assert.Equal(data, File.ReadAllBytes(stored));
        }

        [Fact]
        public void AzureFailureSendsNothingAndKeepsTheFile()
        {
            var queue = new FileQueue { Destination = ImageUploadDestination.Azure };
            // The file does not exist, so the copy into the share fails. Upload then returns false
            // before anything is posted.
            queue.AddFile(Path.Combine(Folder, "missing.jpg"), "image/jpeg", "h", null, new Hashtable { { "JobNo", "J3" } });

            Assert.False(queue.Upload(Url, 10));

            Assert.True(queue.Contains("h"));
            Assert.Empty(Posts());
        }
    }
}
