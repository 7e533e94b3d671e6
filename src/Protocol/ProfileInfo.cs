/*
 * Names one account in P2Api's events; it holds only the account name, not the profile's content.
 */
namespace PortablePersonality.Protocol
{
    public class ProfileInfo
    {
        public ProfileInfo( string accountName )
        {
            m_accountName = accountName;
        }

        public string AccountName
        {
            get { return m_accountName; }
        }

        private string m_accountName;
    }
}
