namespace RMSLib
{
    /// <summary>
    /// Where FileQueue uploads a file to.
    /// </summary>
    public enum ImageUploadDestination
    {
        /// <summary>
        /// These names are parsed from PhotoUpload's first command-line argument.
        /// </summary>
        WastedgeServer,
        Azure
    }
}
