// Stand-in for GenLib's configuration: the settings RMSLib reads.
namespace GenLib.Configuration
{
    public class Variables
    {
        /// <summary>
        /// The Wastedge server's upload URL.
        /// </summary>
        public string QueueUrl { get; set; }
    }
}

namespace GenLib
{
    public static class Config
    {
        public static readonly Configuration.Variables Vars = new Configuration.Variables();
    }
}
