// IIS stand-in: not IIS. Only the members that Website calls, keeping the sites and their
// applications in an applicationHost.config-style XML file named by APPLICATION_HOST_CONFIG:
// <configuration><system.applicationHost><sites><site name="...">
//   <application path="/DIS"><virtualDirectory path="/" physicalPath="..." /></application>
// </site></sites></system.applicationHost></configuration>
namespace Microsoft.Web.Administration
{
    using System;
    using System.Linq;
    using System.Xml.Linq;

    /// <summary>
    /// The IIS configuration, read from the file when made and written back by CommitChanges
    /// </summary>
    public class ServerManager : IDisposable
    {
        private readonly string path = Environment.GetEnvironmentVariable("APPLICATION_HOST_CONFIG");

        private readonly XDocument config;

        public ServerManager()
        {
            config = XDocument.Load(path);
            Sites = new SiteCollection(config.Root.Element("system.applicationHost").Element("sites"));
        }

        public SiteCollection Sites { get; private set; }

        public void CommitChanges()
        {
            config.Save(path);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The sites, found by name
    /// </summary>
    public class SiteCollection
    {
        private readonly XElement sites;

        internal SiteCollection(XElement sites)
        {
            this.sites = sites;
        }

        public Site this[string name]
        {
            get
            {
                XElement site = sites.Elements("site").FirstOrDefault(s => (string)s.Attribute("name") == name);
                return site == null ? null : new Site(site);
            }
        }
    }

    /// <summary>
    /// A site and its applications
    /// </summary>
    public class Site
    {
        internal Site(XElement site)
        {
            Applications = new ApplicationCollection(site);
        }

        public ApplicationCollection Applications { get; private set; }
    }

    /// <summary>
    /// The applications of a site, found by path, case aside as IIS does
    /// </summary>
    public class ApplicationCollection
    {
        private readonly XElement site;

        internal ApplicationCollection(XElement site)
        {
            this.site = site;
        }

        public Application this[string path]
        {
            get
            {
                XElement application = site.Elements("application")
                    .FirstOrDefault(a => string.Equals((string)a.Attribute("path"), path, StringComparison.OrdinalIgnoreCase));
                return application == null ? null : new Application(application);
            }
        }

        public Application Add(string path, string physicalPath)
        {
            var application = new XElement("application", new XAttribute("path", path),
                new XElement("virtualDirectory", new XAttribute("path", "/"), new XAttribute("physicalPath", physicalPath)));
            site.Add(application);
            return new Application(application);
        }

        public void Remove(Application application)
        {
            application.Element.Remove();
        }
    }

    /// <summary>
    /// An application of a site
    /// </summary>
    public class Application
    {
        internal Application(XElement element)
        {
            Element = element;
        }

        internal XElement Element { get; private set; }
    }
}
