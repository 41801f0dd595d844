using System;
using System.Linq;
using System.Net;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Linq;
using System.IO;

using IXVEVO.SSF.Common;

namespace IXVEVO.SSF.Controllers.Aclm
{
    /// <summary>
    /// This class implements a controller that can use the ACLM service
    /// </summary>
    public class AclmController : Controller<AclmParams>
    {
        private AclmControl.AclmControl _aclmControl;

        /// <summary>
        /// Default constructor, adds a default timeout.
        /// </summary>
        /// <param name="prodParams"></param>
        /// <param name="cache"></param>
        /// <param name="request"></param>
        public AclmController(String prodParams, ICache<ScanResult> cache, HttpListenerRequest request)
            : base(prodParams, cache, request)
        {
            // Three minutes, held in MaxTimeBetweenResults, which the base class defines.
            this.MaxTimeBetweenResults = new TimeSpan(0, 3, 0);
        }

        /// <summary>
        /// Begins a new scan. The cache is updated with the scan status.
        /// </summary>
        public override void Run()
        {
            bool scanRunning = this.IsScanInProgress();

            // Let's not RE-run the scan if we're in the middle of one.
            if (!scanRunning || Param.Force)
            {
                // Only logs when Force overrides a running scan; a forced run always goes ahead.
                if (scanRunning && Param.Force && DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage(String.Format("Forcing new ACLM scan that is already running for key: {0}\n You should only do this if you are sure that the scan has stopped scanning.", this.Key));
                }

                // A new control per run, with both handlers attached before DetectAsync so no
                // event from this scan is missed.
                _aclmControl = new AclmControl.AclmControl();
                _aclmControl.OnDetectAsyncProgress += AclmDetectionProgress;
                _aclmControl.OnDetectAsyncComplete += AclmDetectionComplete;

                // Reset before starting the scan, so an early completion cannot be wiped out by
                // the reset.
                this.ResetResults(DateTime.UtcNow, "Starting Scan...");

                _aclmControl.DetectAsync(Param.ProductOid, Param.Lc, Param.Cc, "Pro");
            }
        }

        /// <summary>
        /// Scan progress event handler.
        /// </summary>
        /// <param name="percent"></param>
        public void AclmDetectionProgress(int percent)
        {
            // Let's keep ACLM from reporting "100%" in progress events. Once a scan is done,
            // it shouldn't be considered "in progress" anymore.
            if (percent > 98)
            {
                // 100 is left to the completion handler, which uses it on every path; a progress
                // event of 100 is stored as 98.
                percent = 98;
            }

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage(String.Format("Aclm Progress: {0}%", percent));
            }

            this.SetResults(percent, DateTime.UtcNow, "Scan in progress...");
        }

        /// <summary>
        /// Scan complete event handler.
        /// </summary>
        /// <param name="xml"></param>
        private void AclmDetectionComplete(String xml)
        {
            try
            {
                // Null or empty XML still ends the scan at 100, as an AclmXmlEmpty error.
                if( String.IsNullOrEmpty(xml) )
                {
                    this.SetResults(100, DateTime.UtcNow, new Exception(ErrorCodes.AclmXmlEmpty));
                    return;
                }

                // Let's check if this is an ACLM "error" xml...
                XDocument docParse;
                try
                {
                    docParse = XDocument.Parse(xml);
                }
                catch (Exception ex)
                {
                    // The parse failure is kept as the inner exception.
                    this.SetResults(100, DateTime.UtcNow, new Exception(ErrorCodes.AclmParseError, ex));
                    return;
                }
                
                // Matched on local name, so an error root in any namespace counts.
                if (docParse.Root != null && docParse.Root.Name.LocalName == "error")
                {
                    DebugLog.LogDebugMessage("Error in ACLM parsing.\r\n" + xml);
                    this.SetResults(100, DateTime.UtcNow, new Exception(ErrorCodes.AclmUnknownError));
                    return;
                }


                // Not an error...
                // Let's check if we are supposed to Parse...
                if (!Param.Xml && docParse.Root != null && docParse.Root.Name.LocalName == "ISSUERESULT")
                {
                    XmlSerializer xs = new XmlSerializer(typeof(ISSUERESULT));
                    StringReader sr = new StringReader(xml);
                    // A deserialization failure falls to the outer catch and becomes
                    // AclmUnknownError.
                    ISSUERESULT iResult = (ISSUERESULT)xs.Deserialize(sr);

                    if (DebugLog.IsDebug) DebugLog.LogDebugMessage(String.Format("Aclm Detection Finished: {0} issues detected.", iResult.Detected));

                    // A null ISSUE becomes an empty array, so zero issues is never stored as null.
                    this.SetResults(100, DateTime.UtcNow, iResult.ISSUE ?? new ISSUERESULTISSUE[] {} );
                }
                else
                {
                    this.SetResults(100, DateTime.UtcNow, xml);
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage(String.Format("Error in ACLM complete handler. {0}", ex.Message));
                }
                // Any failure still reports 100, so the scan no longer counts as running.
                this.SetResults(100, DateTime.UtcNow, new Exception(ErrorCodes.AclmUnknownError));
            }
        }

        /// <summary>
        /// Get the cache key for this controller, based on its parameters.
        /// </summary>
        /// <returns></returns>
        protected override string GetKey()
        {
            // Force and Xml are not in the key, so parsed and raw requests share one cache entry.
            return Param.GetKey();
        }
    }
}
