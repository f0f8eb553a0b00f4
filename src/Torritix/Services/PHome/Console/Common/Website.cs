namespace Torritix.Services.PHome.Console.Common
{
    using Microsoft.Web.Administration;

    /// <summary>
    /// Finds, adds and removes an application under an IIS website
    /// </summary>
    public class Website
    {
        /// <summary>
        /// Tells whether the website has the application
        /// </summary>
        public bool DoesDISExists(string websiteName, string applicationName)
        {
            using (ServerManager serverManager = new ServerManager())
            {
                return serverManager.Sites[websiteName].Applications["/" + applicationName] != null;
            }
        }

        /// <summary>
        /// Adds the application with its physical path under the website
        /// </summary>
        public void InstallDISApplication(string websiteName, string physicalPath, string applicationName)
        {
            using (ServerManager serverManager = new ServerManager())
            {
                serverManager.Sites[websiteName].Applications.Add("/" + applicationName, physicalPath);
                serverManager.CommitChanges();
            }
        }

        /// <summary>
        /// Removes the application from the website
        /// </summary>
        public void UninstallDISApplication(string websiteName, string applicationName)
        {
            using (ServerManager serverManager = new ServerManager())
            {
                ApplicationCollection applications = serverManager.Sites[websiteName].Applications;
                applications.Remove(applications["/" + applicationName]);
                serverManager.CommitChanges();
            }
        }
    }
}
