/*
 * An ASP.NET HTTP module that changes per-request state inside the Owa client assembly, which it
 * reaches only through reflection. Init loads that assembly once and caches its types, methods and
 * properties in fields that the request handlers reuse. At BeginRequest the raw URL is stored in
 * the request's Items. At PostAuthorizeRequest that URL's query parameters decide among three
 * actions: setting the calendar hour increment, switching the session's user context to another
 * experience, or marking the request context as loaded by the forms registry. A failure there is
 * logged to the event log and answered with an uncacheable 500 page.
 */
namespace Sellalin.Common {
using System;
using System.Reflection;
using System.Diagnostics;
using System.Web;
using System.Collections.Specialized;

public class CSModule : IHttpModule
{
	/// <summary>
	/// The default value is Off, so the verbose Trace lines in ProcessRequest and GetUserContext
	/// write nothing unless the switch is raised in configuration.
	/// </summary>
	TraceSwitch traceSwitch = new TraceSwitch("Sellalin.Common.Switch", "Common CSModule Filter trace switch","Off");

	/// <summary>
	/// Reflection handles filled by Init and read by the handlers on every request; a lookup that
	/// fails in Init leaves its field null.
	/// </summary>
	private Type typeOwaContext;
	private Type typeUserContext;
	private MethodInfo methGetOwaContext;
	private PropertyInfo propUserContext;
	private PropertyInfo propTZ;
	private MethodInfo methLockUserContext;
	private MethodInfo methUnlockUserContext;
	private Object objInstance;
	private MethodInfo methGetTZ;
	private Type typeFormsRegistryManager;
	private MethodInfo methLookUpExperiences;
	private Type typeUserOptions;
	private Type typeWorkingHours;

	public CSModule() {
	}  
	
	
	public void Dispose()
	{
	}

    public void Init(HttpApplication context)
   {
		try 
		{
			if (context == null)
			{
				throw new ArgumentNullException("context");
			}
           // Handlers are attached before any reflection lookup, so they stay registered even when
           // a later lookup throws and the catch only logs it.
           context.PostAuthorizeRequest += new EventHandler(ProcessRequest);  
           context.BeginRequest += new EventHandler(SaveOriginalUrl); 
           // Loaded by simple name; the types below are resolved from this one assembly.
           Assembly objAssembly = Assembly.Load("Microsoft.Exchange.Clients.Owa"); 
           typeUserContext = objAssembly.GetType("Microsoft.Exchange.Clients.Owa.Core.UserContext"); 
           typeOwaContext = objAssembly.GetType("Microsoft.Exchange.Clients.Owa.Core.OwaContext"); 
		   // Get is a non-public static method; GetOwaContext calls it with the current
		   // HttpContext as its only argument.
		   methGetOwaContext = typeOwaContext.GetMethod("Get", BindingFlags.NonPublic|BindingFlags.Static); 
		   propUserContext = typeOwaContext.GetProperty("UserContext", 
				BindingFlags.Static|
				BindingFlags.Instance|
				BindingFlags.SuppressChangeType|
				BindingFlags.Public|
				BindingFlags.NonPublic|
				BindingFlags.GetProperty); 

		   propTZ = typeUserContext.GetProperty("TimeZone", 
				BindingFlags.Static|
				BindingFlags.Instance|
				BindingFlags.SuppressChangeType|
				BindingFlags.Public|
				BindingFlags.NonPublic|
				BindingFlags.GetProperty); 

		   // Lock and Unlock are declared on UserContextBase, so they are looked up there and
		   // later invoked on the derived user context object.
		   Type typeUserContextBase = objAssembly.GetType("Microsoft.Exchange.Clients.Owa.Core.UserContextBase");

		   methLockUserContext = typeUserContextBase.GetMethod("Lock",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance); 
		   methUnlockUserContext = typeUserContextBase.GetMethod("Unlock", BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance); 

	   typeFormsRegistryManager = objAssembly.GetType("Microsoft.Exchange.Clients.Owa.Core.FormsRegistryManager");

    // Public static method; SetUserContextToBasicExperience invokes it with a null target and
    // stores its result on the user context.
    methLookUpExperiences = typeFormsRegistryManager.GetMethod("LookupExperiences"
    , BindingFlags.Public|BindingFlags.Static
     ); 
    typeUserOptions = objAssembly.GetType("Microsoft.Exchange.Clients.Owa.Core.UserOptions"); 

	   typeWorkingHours = objAssembly.GetType("Microsoft.Exchange.Clients.Owa.Core.WorkingHours"); 
		}
		catch (Exception exc)
		{
			LogError(String.Format("[CSModule] Init failed: {0}", exc.Message),exc);
		}

   }
  

   
   /// <summary>
   /// Captures RawUrl as it was at the start of the request under the key mwcporgurl, which
   /// ProcessRequest reads back after authorization.
   /// </summary>
   private void SaveOriginalUrl(Object sender, EventArgs e)
   {
       
            HttpApplication context = (HttpApplication) sender;
            context.Context.Items.Add("mwcporgurl", context.Request.RawUrl);
            
   }
   

   
   /// <summary>
   /// Reads up to five parameters from the saved URL; each one stays null when it is absent, so an
   /// action runs only when its parameter was sent.
   /// </summary>
   private void ProcessRequest(Object sender, EventArgs e)
   {
	  
		string ifcode = null;
		string sdgicode = null;
		string command = null;
		string uop = null;
		string dgdn = null;

        HttpApplication context = (HttpApplication) sender;
		try
		{
			  Trace.WriteLineIf(traceSwitch.TraceVerbose,String.Format("query string: {0}",context.Request.Url.Query));
			  Trace.WriteLineIf(traceSwitch.TraceVerbose,String.Format("raw url: {0}",context.Request.RawUrl));


		      // get original url and parse out the params we need
		      string origurl = (string) context.Context.Items["mwcporgurl"];

			  if (origurl!=null)
			  {
					int pos = origurl.IndexOf('?');

					// The '?' must not be the last character: for "/x?" nothing follows it, so
					// nothing is parsed. The substring keeps the leading '?', which
					// ParseQueryString skips.
					if (-1 != pos && pos < (origurl.Length - 1))
					{
						// parse query string
						NameValueCollection qs = HttpUtility.ParseQueryString(origurl.Substring(pos));			
						ifcode = qs["mwcpif"];
						sdgicode = qs["mwcsdgi"];    // could be rb for basic exp
						command = qs["cmd"];
						uop = qs["mwcpuop"];
						dgdn = qs["mwdgdn"];
					}
			  }
  

		      // Only mwcpif=1 together with cmd=contents in any letter case changes the hour
		      // increment. mwcpuop=2 maps to 15 minutes and any other present value maps to 30,
		      // e.g. mwcpuop=1 gives 30.
		      if ("1"==ifcode) 
		      {
			
			    // WebReady Empty Contents Page
                if (command != null && "contents" == command.ToLower()) 
		        {


			        // get the user context for this request
			        object objUsrCtx = GetUserContext(GetOwaContext(context.Context));
			        if (objUsrCtx!=null)
			        {
  				        // get user options for this request
				        // check if frame is dropdown minutes

				        if (uop != null)
				        {
				            SetUserContextHourIncrement(objUsrCtx,("2"==uop)?15:30);
				        }
			        }
		        }

		      }

		      // mwcsdgi is compared with rb case-insensitively but with 99 exactly, and the two
		      // branches exclude each other.
		      if (sdgicode !=null)
		      {
				// check for specific requests
		      	if ("rb" == sdgicode.ToLower())
		      	{
					// get the user context for this request
					object objUsrCtx = GetUserContext(GetOwaContext(context.Context));
					if (objUsrCtx!=null)
					{
							SetUserContextToBasicExperience(objUsrCtx);
					}
		      	}
		      	else
		      	{
                    if ("99" == sdgicode)
		      	    {
		      	        // A public instance property, set to true on the context object for this
		      	        // request only.
		      	        PropertyInfo propLoadedByFormsRegistry = typeOwaContext.GetProperty("LoadedByFormsRegistry",BindingFlags.Public|BindingFlags.Instance);
		      	        propLoadedByFormsRegistry.SetValue(GetOwaContext(context.Context),true,null);
		      	    }
		      	}
		      }
		}
		catch (System.Exception exc)
		{
			// After logging, the response gets status 500, no-cache headers and the error page,
			// and End stops the request there.
			LogError(String.Format("[CSModule] ProcessRequest failed: {0}",exc.Message),exc);
			// return 500 to the client
			context.Response.StatusCode = 500;
            SetResponseCachePolicy(context.Response.Cache);
 			RenderError(context.Response);
			context.Response.End();
		}
   }
   
   private object GetOwaContext(HttpContext context)
   {
		// A null target is passed because Get is static.
		return methGetOwaContext.Invoke(null, new object[] {context});
   }
   
   
   private object GetUserContext(Object objOwaCtx)
   {
	   // A null result is traced and returned; both callers in ProcessRequest skip their work when
	   // it is null.
	   Object objUsrCtx = propUserContext.GetValue(objOwaCtx,null); 
	   if (null == objUsrCtx)
	   {
		   Trace.WriteLineIf(traceSwitch.TraceVerbose, "User context is null! It may indicate CAS-CAS proxying or language settings hasn't been configured for that mailbox");
	   }
	   return objUsrCtx;
   }
   
   /// <summary>
   /// Overwrites three non-public fields of the user context so that the session uses the
   /// experiences returned by LookupExperiences for the fixed arguments below.
   /// </summary>
   private void SetUserContextToBasicExperience (Object objUsrCtx)
   {
	   if (null == objUsrCtx)
	   {
		   throw new ArgumentNullException("objUsrCtx");
	   }

	  // The user context is shared by the session's requests, so the fields change under its lock.
	  methLockUserContext.Invoke(objUsrCtx, null);
	  try
	  {
		  FieldInfo fieldBrowserVersion = typeUserContext.GetField("browserVersion",BindingFlags.NonPublic|BindingFlags.Instance); 
		  fieldBrowserVersion.SetValue(objUsrCtx,8);
		  FieldInfo fieldBrowserType = typeUserContext.GetField("browserType",BindingFlags.NonPublic|BindingFlags.Instance); 
		  fieldBrowserType.SetValue(objUsrCtx,3);
	      object[] parameters = new object[] {"Netscape",8,"Windows 2000",0,false};
		 Object objExperiences = methLookUpExperiences.Invoke(null,parameters); 
		  FieldInfo fieldExperiences = typeUserContext.GetField("experiences",BindingFlags.NonPublic|BindingFlags.Instance); 
		  fieldExperiences.SetValue(objUsrCtx,objExperiences);
	  }
	  finally
	  {
		  // Unlock runs in finally, so the lock is released even when a field lookup or the
		  // experiences lookup throws.
		  methUnlockUserContext.Invoke(objUsrCtx, null);
	  }


   }
   
   
   private void SetUserContextHourIncrement(Object objUsrCtx, int iMin)
   {
	   if (null == objUsrCtx)
	   {
		   throw new ArgumentNullException("objUsrCtx");
	   }
	   // The value is normalized to 15 or 30; for example, 45 becomes 30.
	   if (15 != iMin)
	   {
		   iMin = 30;
	   }
	   FieldInfo fieldUserOptions = typeUserContext.GetField("userOptions",BindingFlags.NonPublic|BindingFlags.Instance); 

	   Object objUsrOptions = fieldUserOptions.GetValue(objUsrCtx);
	   // When the user context has no userOptions object, nothing is changed.
	   if (null != objUsrOptions)
	   {
			SetUserOptions(objUsrOptions,BindingFlags.Public|BindingFlags.Instance,"HourIncrement",iMin);
	   }
   }
  
   private void SetUserOptions(Object objUsrOptions,BindingFlags bindingAttr, String name, object value)
   {
		// The property is resolved on UserOptions by name and then set on the given instance.
		PropertyInfo propTargetProperty = typeUserOptions.GetProperty(name,bindingAttr); 
		propTargetProperty.SetValue(objUsrOptions,value,null);
   }
   

   /// <summary>
   /// Writes the message text as an Error entry through LogEvent.
   /// </summary>
   private void LogError(string error, System.Exception e)
   {
      LogEvent(error, EventLogEntryType.Error);
   }

   private void LogEvent (string msg, EventLogEntryType type)
   {
      // Any exception from WriteEntry is swallowed, so logging cannot raise a second error inside
      // ProcessRequest's catch block.
      try
      {
         EventLog.WriteEntry("Sellalin CalendarShare Http Module",msg,type);
      }
      catch (System.Exception)
      {
      }
   }
   
   
   private void RenderError (HttpResponse response)
   {
       // A fixed page with a Close button that calls window.close(); it carries no detail from the
       // exception.
       String strError = "<html>" +
      "<head>" +
        "<title>Error</title>" +
      "</head>" +
      "<body>" +
        "<center>" +
          "<p>" +
            "<FONT face=\"Verdana\">" +
              "<STRONG>" +
                "Sellalin CalendarShare" +
              "</STRONG>" +
              "</p>" +
          "<p>" +
            "<FONT face=\"Verdana\" size=\"2\">" +
              "Internal Server Error" +
            "</FONT>" +
          "</p>" +
          "<p>" +
            "<INPUT id=\"Button1\" type=\"button\" value=\"Close\" name=\"btnClose\" onclick=\"window.close()\">" +
          "</p>" +
        "</center>" +
      "</body>" +
      "</html>";

       response.Write (strError);

   }

   private void SetResponseCachePolicy(HttpCachePolicy cache)
   {
      // Combined, these settings forbid browsers and proxies to store or reuse the error response:
      // no-cache, no-store, expired, a max-age of zero and revalidation for all caches.
      cache.SetAllowResponseInBrowserHistory(false);
      cache.SetCacheability( HttpCacheability.NoCache);
      cache.SetNoStore();
      cache.SetExpires(DateTime.MinValue);
      cache.SetMaxAge(new TimeSpan(0));
      cache.SetRevalidation(HttpCacheRevalidation.AllCaches);

   }

}
}
