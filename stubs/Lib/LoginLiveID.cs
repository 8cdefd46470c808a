// Stand-in for WebWindow.LoginLiveID, the Microsoft account sign-in window. No window is shown:
// Login answers the access token that the stub server accepts, taken from the environment
// variable ONEDRIVE_TOKEN, else from the appSettings key "OneDrive_Token" of the program's config.
using System;
using System.Configuration;
using System.Threading;
using System.Threading.Tasks;

namespace WebWindow
{
    public class LoginLiveID
    {
        public Task<string> Login()
        {
            return Login(CancellationToken.None);
        }

        public Task<string> Login(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            return Task.FromResult(Environment.GetEnvironmentVariable("ONEDRIVE_TOKEN") ?? ConfigurationManager.AppSettings["OneDrive_Token"]);
        }
    }
}
