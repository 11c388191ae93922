// Stand-in for WastedgeApi, the client of the Wastedge REST server: sign-in is not rebuilt, it only holds the credentials.
namespace WastedgeApi
{
    public class ApiCredentials
    {
        public ApiCredentials(string url, string company, string userName, string password)
        {
            Url = url;
            Company = company;
            UserName = userName;
        }

        public string Url { get; private set; }
        public string Company { get; private set; }
        public string UserName { get; private set; }
    }

    public class Api
    {
        public Api(ApiCredentials credentials)
        {
        }
    }
}
