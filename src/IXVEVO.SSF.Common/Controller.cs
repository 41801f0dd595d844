/*
 * Fills a new T from a query string by reflection, matching each public property of T by name and
 * converting its text to the property's type, and keeps one ScanResult per controller in a shared
 * cache under Key. Subclasses implement Run and GetKey and report through ResetResults and
 * SetResults. A cached result counts as in progress only while it is below 100 percent and newer
 * than MaxTimeBetweenResults.
 */
using System.Net;
using System.Reflection;
using System.Web;

namespace IXVEVO.SSF.Common
{
    /// <summary>Base of a controller: reads its T from a query string and keeps its scan's results in a cache.</summary>
    public abstract class Controller<T> where T : IForceable, new()
    {
        private readonly ICache<ScanResult> _cache;

        public T Param { get; } = new T();

        /// <summary>How long a scan may go without reporting before it is no longer in progress.</summary>
        public TimeSpan MaxTimeBetweenResults { get; set; }

        /// <summary>
        /// The class name comes before GetKey's text, so the tests see keys such as
        /// AclmController.6.en.us.
        /// </summary>
        public String Key => GetType().Name + GetKey();

        protected Controller(String prodParams, ICache<ScanResult> cache, HttpListenerRequest request)
        {
            _cache = cache;
            var values = HttpUtility.ParseQueryString(prodParams);
            foreach (PropertyInfo p in typeof(T).GetProperties())
            {
                String value = values[p.Name];
                // An empty value counts as missing, so Name= fails just like an absent Name unless
                // the property is optional.
                if (!String.IsNullOrEmpty(value))
                {
                    p.SetValue(Param, Convert.ChangeType(value, p.PropertyType));
                }
                else if (p.GetCustomAttribute<OptionalParameterAttribute>() == null)
                {
                    throw new ArgumentException(ErrorCodes.MissingParameter + ": " + p.Name);
                }
            }
        }

        public abstract void Run();

        protected abstract String GetKey();

        protected bool IsScanInProgress()
        {
            ScanResult r = _cache.Get(Key);
            return r != null && r.Percent < 100 && DateTime.UtcNow - r.Time < MaxTimeBetweenResults;
        }

        protected void ResetResults(DateTime time, String status)
        {
            SetResults(0, time, status);
        }

        protected void SetResults(int percent, DateTime time, Object result)
        {
            _cache.Set(Key, new ScanResult { Percent = percent, Time = time, Result = result });
        }

        protected void SetResults(int percent, DateTime time, Exception error)
        {
            _cache.Set(Key, new ScanResult { Percent = percent, Time = time, Error = error.Message });
        }
    }
}
