// Stand-in for the phone platform's host information: the publisher host ID is derived from
// this machine's name.
namespace Windows.Phone.System.Analytics
{
    public static class HostInformation
    {
        public static string PublisherHostId
        {
            get
            {
                using (var sha = global::System.Security.Cryptography.SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(global::System.Text.Encoding.UTF8.GetBytes(global::System.Environment.MachineName));
                    return global::System.Convert.ToBase64String(hash);
                }
            }
        }
    }
}
