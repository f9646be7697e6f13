using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.ServiceModel.Web;
using System.Text.RegularExpressions;
using System.Web.Configuration;

namespace Zalneza.TextmaxxPro.Api
{
  /// <summary>
  /// Serves "~/name/rest" from "~/name.svc" with "/rest" as path info, without a redirect.
  /// </summary>
  public class RestModule : IHttpModule
  {
    /// <summary>
    /// SVC_FILE_SUFFIX: File suffix required within SVC files hosted by IIS. 
    /// </summary>
    private const string SVC_FILE_SUFFIX = ".svc";  // MUST NOT BE null, empty or whitespace...

    private Dictionary<string, short>       services;

    public RestModule()
      : base()
    {
      // Keys are matched case-insensitively and must end with a slash to equal a regex match.
      services  = new Dictionary<string, short>(StringComparer.OrdinalIgnoreCase);

      services.Add("~/sms/", 0);
      services.Add("~/customer/", 0);
    }

    public void Dispose()
    {
      if(services != null)
      {
        services.Clear();
        services = null;
      }
    }

    public void Init(HttpApplication HttpApp)
    {
      HttpApp.BeginRequest += delegate(Object sender, EventArgs e)
      {
        HttpContext context = HttpContext.Current;
        // The requested path, as in /MyEndpoint.svc
        string requestedpath = context.Request.AppRelativeCurrentExecutionFilePath;

        // Only the first segment of letters is captured. "~/sms/send" gives "~/sms/", offset 5,
        // source "~/sms.svc" and path info "/send". No match gives an empty Value, so the request
        // passes through unchanged.
        Match localMatch = Regex.Match(requestedpath, @"^(~\/[a-z]+\/)", RegexOptions.IgnoreCase);
        if(services.ContainsKey(localMatch.Value))
        {
          // Adjust the relative URI.
          int offset = localMatch.Value.Length - 1;

          // The real file to serve. must be relative to the application root.
          // in this case, we are serving from a subdirectory.
          string sourcePath = requestedpath.Substring(0, offset) + SVC_FILE_SUFFIX;

          // The remaining URI piece of the original request.
          string remainingPathInfo = requestedpath.Substring(offset, requestedpath.Length - offset);

          // The query string
          string qs = context.Request.QueryString.ToString();

          // Rewrite! No redirects, just serve the alternate file.
          context.RewritePath(sourcePath, remainingPathInfo, qs, false);
        }
      };
    }
  }
}
