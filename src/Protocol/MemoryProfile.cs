using System.Xml;

namespace PortablePersonality.Protocol
{
    /// <summary>
    /// A user's profile as the P2 Service hands it on: the account and its XML.
    /// </summary>
    public class MemoryProfile
    {
        public MemoryProfile( string accountName, XmlDocument xml )
        {
            m_accountName = accountName;
            m_xml = xml;
        }

        public string AccountName
        {
            get { return m_accountName; }
        }

        public XmlDocument Xml
        {
            get { return m_xml; }
        }

        private string m_accountName;
        private XmlDocument m_xml;
    }
}
