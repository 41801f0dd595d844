/*
 * Maps the detection XML for XmlSerializer: an ISSUERESULT root with a Detected attribute and
 * repeated ISSUE elements, each with ID and TITLE attributes.
 */
using System.Xml.Serialization;

namespace IXVEVO.SSF.Controllers.Aclm
{
    /// <summary>ACLM's detection XML: the issues that it found.</summary>
    public class ISSUERESULT
    {
        [XmlAttribute]
        public int Detected { get; set; }

        [XmlElement]
        public ISSUERESULTISSUE[] ISSUE { get; set; }
    }

    public class ISSUERESULTISSUE
    {
        [XmlAttribute]
        public String ID { get; set; }

        [XmlAttribute]
        public String TITLE { get; set; }
    }
}
