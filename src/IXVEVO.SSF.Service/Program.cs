/*
 * Serves requests one at a time in an endless loop. Each query builds an AclmController, runs it
 * unless a finished result is cached and Force is off, and writes the cached ScanResult as JSON.
 */
using System.Net;
using System.Text.Json;

using IXVEVO.SSF.Common;
using IXVEVO.SSF.Controllers.Aclm;

namespace IXVEVO.SSF.Service
{
    /// <summary>Starts the back end: an HTTP service that runs ACLM scans and answers with their ScanResult.</summary>
    public class Program
    {
        public static void Main(String[] args)
        {
            DebugLog.IsDebug = args.Contains("-debug");
            var listener = new HttpListener();
            // The first argument starting with http becomes the listener prefix; otherwise the
            // prefix is localhost port 8080 under /Aclm/.
            listener.Prefixes.Add(args.FirstOrDefault(a => a.StartsWith("http")) ?? "http://localhost:8080/Aclm/");
            listener.Start();
            var cache = new MemoryCache<ScanResult>();
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ScanResult result;
                try
                {
                    var controller = new AclmController(context.Request.Url.Query.TrimStart('?'), cache, context.Request);
                    result = cache.Get(controller.Key);
                    if (result == null || result.Percent < 100 || controller.Param.Force)
                    {
                        controller.Run();
                        // Run can return before the scan ends, so this may be an early state such
                        // as 0 percent.
                        result = cache.Get(controller.Key);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, such as a missing parameter from the Controller constructor,
                    // answers 400 with only Error set.
                    context.Response.StatusCode = 400;
                    result = new ScanResult { Error = ex.Message };
                }
                context.Response.ContentType = "application/json";
                try
                {
                    JsonSerializer.Serialize(context.Response.OutputStream, result);
                    context.Response.Close();
                }
                catch (HttpListenerException)
                {
                    context.Response.Abort();
                }
            }
        }
    }
}
