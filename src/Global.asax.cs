/*
 * Sets up the web application when it starts. It registers a fallback assembly resolver, maps the
 * Web API route whose token, id and language segments are optional, and allocates a named thread
 * data slot. It also logs the message of any unhandled error.
 */
using System;
using System.Threading;
using System.Web;
using System.Web.Http;
using System.Web.Routing;
using System.Reflection;
using System.IO;

namespace WSDocumentManager
{
    public class Global : System.Web.HttpApplication
    {

        protected void Application_Start(object sender, EventArgs e)
        {
            // Registered before any route or controller code runs, so the first failed assembly
            // load can already be served from the configured folder.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
            
            // Positional segments give, for example, api/Checkout/Checkin/abc/12/1 with token
            // "abc", id 12 and language 1.
            RouteTable.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{action}/{token}/{id}/{language}",
                defaults: new {  token = RouteParameter.Optional, id = RouteParameter.Optional, language = RouteParameter.Optional }
            );

            // AllocateNamedDataSlot throws if a slot with this name already exists, so this must
            // run only once per application domain.
            System.Threading.Thread.AllocateNamedDataSlot("ContactId");
        }
        


        protected void Session_Start(object sender, EventArgs e)
        {
        }

        protected void Application_BeginRequest(object sender, EventArgs e)
        {
        }

        protected void Application_AuthenticateRequest(object sender, EventArgs e)
        {
        }

        protected void Application_Error(object sender, EventArgs e)
        {
            // Exceptions im <location> element vom C# Code fangen
            Renmenex.ContentUpdate.DevLog.Write("WSDocumentManager", "Global.asax.cs", "web service call", Server.GetLastError().Message);
        }

        protected void Session_End(object sender, EventArgs e)
        {
        }

        protected void Application_End(object sender, EventArgs e)
        {
        }

        protected static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string curAssDir = AssemblyDirectory();
            string binDir = System.Configuration.ConfigurationManager.AppSettings["PathForCUBin"];
            // binDir is concatenated directly with the name, so the setting needs a trailing
            // separator to form a folder path.
            string assyPath = Path.Combine(curAssDir, binDir + args.Name.Split(',')[0] + ".dll");
            // Returning null lets the runtime report the original load failure.
            if (!File.Exists(assyPath))
                return null;
            return Assembly.LoadFrom(assyPath);
        }
        protected static string AssemblyDirectory()
        {
            // CodeBase is a file URI pointing at the assembly's original location.
            string codeBase = Assembly.GetExecutingAssembly().CodeBase;
            UriBuilder uri = new UriBuilder(codeBase);
            // UriBuilder.Path keeps escapes, so "%20" must be turned back into a space before the
            // path is used.
            string path = Uri.UnescapeDataString(uri.Path);
            return Path.GetDirectoryName(path);
        }
    }
}
