// Stand-in for AzureFileStorageLib, which stores a job's files in Azure file storage.
// Azure can't be had here: FileUploader copies the file into a local folder that stands for the share.
using System;
using System.IO;
using System.Threading.Tasks;

namespace AzureFileStorageLib
{
    public enum LinkToDestination
    {
        None
    }

    public class UploadResult
    {
        public string Error;
        public string RemoteFilePath;
    }

    public class FileUploader
    {
        /// <summary>
        /// The local folder that stands for the Azure file share.
        /// </summary>
        private static readonly string ShareFolder = Path.Combine(Path.GetTempPath(), "AzureFileShare");

        private string m_jobNo;
        private string m_localFilePath;

        public FileUploader(WastedgeApi.Api api, LinkToDestination linkTo, string jobNo, string localFilePath)
        {
            m_jobNo = jobNo;
            m_localFilePath = localFilePath;
            Result = new UploadResult();
        }

        public bool CreateLinkAfterUpload { get; set; }

        public UploadResult Result { get; private set; }

        /// <summary>
        /// Stores the file under its job number.
        /// </summary>
        public Task UploadAsync()
        {
            return Task.Run(() =>
            {
                try
                {
                    string folder = Path.Combine(ShareFolder, m_jobNo);
                    Directory.CreateDirectory(folder);
                    string remoteFilePath = Path.Combine(folder, Path.GetFileName(m_localFilePath));
                    File.Copy(m_localFilePath, remoteFilePath, true);
                    Result.RemoteFilePath = remoteFilePath;
                }
                catch (Exception e)
                {
                    Result.Error = e.Message;
                }
            });
        }
    }
}
