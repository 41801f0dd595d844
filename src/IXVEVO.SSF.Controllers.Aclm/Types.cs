using System;

using IXVEVO.SSF.Common;

namespace IXVEVO.SSF.Controllers.Aclm
{
    /// <summary>
    /// This class encapsulates all of the parameters for a Aclm controller.
    /// </summary>
    public class AclmParams : IForceable
    {
        /// <summary>
        /// The OID of the product supplied to ACLM.
        /// </summary>
        public long ProductOid { get; set; }

        /// <summary>
        /// The language code of the product supplied to ACLM.
        /// </summary>
        public string Lc { get; set; }

        /// <summary>
        /// The country code of the product supplied to ACLM.
        /// </summary>
        public string Cc { get; set; }

        /// <summary>
        /// Optional. Whether or not the results are parsed into 
        /// issue responses. If False, results are not parsed, and
        /// raw XML is returned.
        /// </summary>
        /// <remarks>Default: false</remarks>
        [OptionalParameter]
        public bool Xml { get; set; }

        /// <summary>
        /// Return a key for this param set.
        /// </summary>
        /// <returns></returns>
        public String GetKey()
        {
            // Only ProductOid, Lc and Cc form the key. For ProductOid 42, Lc "en" and Cc "us" this
            // gives ".42.en.us". A null Lc or Cc leaves an empty segment, as in ".42..us". Force
            // and Xml are left out, so requests that differ only in those share a key.
            return String.Format(".{0}.{1}.{2}", ProductOid, Lc, Cc);
        }

        /// <summary>
        /// Optional. Defines if the controller should forcibly run
        /// a scan, even if one is already in progress or if there 
        /// is one already cached.
        /// </summary>
        /// <remarks>Default: false</remarks>
        [OptionalParameter]
        public Boolean Force { get; set; }
    }
}
