// Stand-in for the OWA host's own pages and for IIS Windows sign-in. OwaStubPage answers OWA's own
// requests with the signed-in user's context, where the modules' effects show, and saves a POSTed
// "timeZone" field into the user's options, as a regional-options save does. SignInModule signs
// each request in as the local account named by a Basic Authorization header, else as web.config's
// appSetting "OwaStub.DefaultAccount", with no password check.
using System;
using System.Security.Principal;
using System.Text;
using System.Web;
using Microsoft.Exchange.Clients.Owa.Core;

namespace Microsoft.Exchange.Clients.Owa
{
    public class SignInModule : IHttpModule
    {
        public void Init(HttpApplication context)
        {
            context.AuthenticateRequest += delegate(object sender, EventArgs e)
            {
                HttpApplication application = (HttpApplication)sender;
                string account = System.Configuration.ConfigurationManager.AppSettings["OwaStub.DefaultAccount"];
                string authorization = application.Request.Headers["Authorization"];
                if (authorization != null && authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                {
                    account = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(':')[0];
                }
                application.Context.User = new WindowsPrincipal(new WindowsIdentity(account));
            };
        }

        public void Dispose()
        {
        }
    }

    public class OwaStubPage : IHttpHandler
    {
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            OwaContext owaContext = OwaContext.Get(context);
            UserContext userContext = owaContext.UserContext;
            if (userContext != null && "POST" == context.Request.HttpMethod && context.Request.Form["timeZone"] != null)
            {
                userContext.UserOptions.TimeZone = context.Request.Form["timeZone"];
            }
            context.Response.ContentType = "text/html";
            StringBuilder sb = new StringBuilder("<html><head><title>Outlook Web Access</title></head><body><dl>");
            Add(sb, "User", context.User.Identity.Name);
            if (userContext != null)
            {
                Add(sb, "HourIncrement", userContext.UserOptions.HourIncrement);
                Add(sb, "TimeZone", userContext.TimeZone);
                Add(sb, "BrowserType", userContext.BrowserType);
                Add(sb, "BrowserVersion", userContext.BrowserVersion);
                Add(sb, "Experience", String.Join<Experience>(", ", userContext.Experiences));
            }
            Add(sb, "LoadedByFormsRegistry", owaContext.LoadedByFormsRegistry);
            sb.Append("</dl></body></html>");
            context.Response.Write(sb.ToString());
        }

        private static void Add(StringBuilder sb, string name, object value)
        {
            sb.AppendFormat("<dt>{0}</dt><dd id=\"{0}\">{1}</dd>", name, HttpUtility.HtmlEncode(value));
        }
    }
}
