/*
 * Names a device and identifies it by GUID. Equality and hashing use only the GUID, so a renamed
 * device still matches and a ClientInfo can serve as a dictionary key or set member.
 */
using System;

namespace PortablePersonality.Protocol
{
    /// <summary>
    /// A user's device; two infos of one GUID are the same device.
    /// </summary>
    public class ClientInfo
    {
        public ClientInfo( string friendlyName, Guid guid )
        {
            m_friendlyName = friendlyName;
            m_guid = guid;
        }

        public string FriendlyName
        {
            get { return m_friendlyName; }
        }

        public Guid GUID
        {
            get { return m_guid; }
        }

        public override bool Equals( object obj )
        {
            ClientInfo other = obj as ClientInfo;
            // A null argument, or one that is not a ClientInfo, gives false through the as-cast.
            return null != other && m_guid == other.m_guid;
        }

        public override int GetHashCode()
        {
            return m_guid.GetHashCode();
        }

        private string m_friendlyName;
        private Guid m_guid;
    }
}
