/*
 * Keeps the client's single connection to the P2 Service. Requests go out as encoded lines through
 * a shared writer, and a background thread reads the service's lines and raises the matching
 * events. ConnectP2 has to succeed before any request; until then, and after DisconnectP2 or a
 * dropped connection, every request returns PP_ERR_NOT_CONNECTED. m_lock guards the client and
 * writer, which ConnectP2, DisconnectP2, Send and the reader thread all touch. Events are raised
 * on the reader thread, not on the thread that made the request.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using PortablePersonality.Protocol;

namespace PortablePersonality.ClientApi
{
    public delegate void ReceiveEventHandler_ProfileUpdated( ProfileInfo profileInfo, ClientInfo clientInfo, MemoryProfile profile );
    public delegate void ReceiveEventHandler_ProfileDistributed( ClientInfo clientWhere, ProfileInfo profileInfo );
    public delegate void ReceiveEventHandler_Synchronized( ClientInfo clientWith, ProfileInfo[] recvProfileInfos, ProfileInfo[] sentProfileInfos );
    public delegate void ReceiveMessageHandler( string msg );
    public delegate void ReceiveProfileHandler( MemoryProfile profile );
    public delegate void ReceiveClientInfosHandler( string accountName, ClientInfo[] clientInfos );
    public delegate void ServiceEventHandler();

    /// <summary>
    /// Client of the P2 Service: one TCP connection that carries each request as a message
    /// (PpConverter), and a reader thread that raises the events from the service's messages.
    /// </summary>
    public class P2Api
    {
        public event ReceiveEventHandler_ProfileUpdated OnEvent_ProfileUpdated;
        public event ReceiveEventHandler_ProfileDistributed OnEvent_ProfileDistributed;
        public event ReceiveEventHandler_Synchronized OnEvent_Synchronized;
        public event ReceiveMessageHandler OnReceiveMessage;
        public event ReceiveProfileHandler OnReceiveCleanProfile;
        public event ReceiveClientInfosHandler OnReceiveClientInfos;
        public event ServiceEventHandler OnServiceOffline;

        /// <summary>
        /// Private, so Instance is the only P2Api and all callers share its connection and events.
        /// </summary>
        private P2Api()
        {
        }

        public static P2Api Instance
        {
            get { return m_instance; }
        }

        /// <summary>
        /// The connect runs before the lock is taken, so a slow connect does not hold up Send. A
        /// second call replaces the held client; the earlier reader thread, once its connection
        /// ends, finds it is no longer m_client and returns without raising OnServiceOffline.
        /// </summary>
        public PpErrorCodes ConnectP2( string host, int port )
        {
            TcpClient client = new TcpClient();
            try
            {
                client.Connect( host, port );
            }
            catch ( SocketException )
            {
                // The failed client never reaches m_client, where DisconnectP2 could close it, so
                // it is closed here.
                client.Close();
                return PpErrorCodes.PP_ERR_CONNECT_FAILED;
            }

            lock ( m_lock )
            {
                m_client = client;
                // UTF8Encoding(false) writes no byte order mark, so the first line begins with the
                // message kind itself.
                m_writer = new StreamWriter( client.GetStream(), new UTF8Encoding( false ) );
                // Each WriteLine is sent at once; without AutoFlush a request could wait in the
                // buffer while the service never sees it.
                m_writer.AutoFlush = true;
            }

            // The reader is handed this client rather than reading m_client, so it can later tell
            // whether it still owns the current connection.
            Thread reader = new Thread( ReadMessages );
            // A background thread blocked in ReadLine does not keep the process alive.
            reader.IsBackground = true;
            reader.Start( client );
            return PpErrorCodes.PP_ERR_OK;
        }

        /// <summary>
        /// The lock is held while closing and clearing, so when the reader thread then takes the
        /// lock it finds m_client null and raises no OnServiceOffline. When not connected, this
        /// only clears fields that are already null.
        /// </summary>
        public void DisconnectP2()
        {
            lock ( m_lock )
            {
                if ( null != m_client )
                    m_client.Close();
                m_client = null;
                m_writer = null;
            }
        }

        /// <summary>
        /// An empty account name asks for every account's clean profile.
        /// </summary>
        public PpErrorCodes RequestCleanProfiles( string[] accountNames )
        {
            // Each name becomes one field. The profiles arrive later as OnReceiveCleanProfile
            // events, one per CLEAN_PROFILE message; the return value only tells whether the line
            // was written.
            return Send( PpConverter.Encode( "REQUEST_CLEAN_PROFILES", accountNames ) );
        }

        /// <summary>
        /// The mask's bits: 1 profile updated, 2 profile distributed, 4 synchronized.
        /// </summary>
        public PpErrorCodes RegisterEventListener( int eventMask )
        {
            // The mask travels as its decimal text: 5, for updated and synchronized, is sent as
            // "5".
            return Send( PpConverter.Encode( "REGISTER_EVENT_LISTENER", eventMask.ToString() ) );
        }

        /// <summary>
        /// No account name asks for every account's devices.
        /// </summary>
        public PpErrorCodes RequestClientInfo( string[] accountNames )
        {
            // The answers come back as CLIENT_INFOS messages, raised through OnReceiveClientInfos.
            return Send( PpConverter.Encode( "REQUEST_CLIENT_INFO", accountNames ) );
        }

        public PpErrorCodes RelayServiceUri( Guid clientGuid, string name, string description, string publisher,
                                             Uri uri, string label, Stream icon )
        {
            // Without an icon the field is the empty string, whose Base64 form is also empty, and
            // the service decodes it to zero bytes.
            string iconData = "";
            if ( null != icon )
            {
                MemoryStream bytes = new MemoryStream();
                // The lock keeps out other code that also locks this stream while it is rewound
                // and copied. Rewinding sends the whole icon even if it was read before, so the
                // stream has to be seekable.
                lock ( icon )
                {
                    icon.Position = 0;
                    icon.CopyTo( bytes );
                }
                iconData = Convert.ToBase64String( bytes.ToArray() );
            }

            // uri must not be null. The GUID goes in its default hyphenated "D" form, and each
            // argument becomes one field.
            return Send( PpConverter.Encode( "RELAY_SERVICE_URI", clientGuid.ToString(), name, description, publisher,
                                             uri.ToString(), label, iconData ) );
        }

        /// <summary>
        /// The write happens inside m_lock, so lines from different threads never interleave and
        /// DisconnectP2 cannot clear the writer in the middle of a write. An IOException gives
        /// PP_ERR_SEND_FAILED but leaves the connection held.
        /// </summary>
        private PpErrorCodes Send( string message )
        {
            lock ( m_lock )
            {
                if ( null == m_writer )
                    return PpErrorCodes.PP_ERR_NOT_CONNECTED;
                try
                {
                    m_writer.WriteLine( message );
                }
                catch ( IOException )
                {
                    return PpErrorCodes.PP_ERR_SEND_FAILED;
                }
            }
            return PpErrorCodes.PP_ERR_OK;
        }

        /// <summary>
        /// A null line, meaning the service closed the connection, and an IO or disposed error both
        /// end the loop and then take the same path below.
        /// </summary>
        private void ReadMessages( object state )
        {
            TcpClient client = (TcpClient) state;
            try
            {
                StreamReader reader = new StreamReader( client.GetStream(), Encoding.UTF8 );
                string line;
                // Each line is one message; Decode turns it back into the kind followed by the
                // decoded fields.
                while ( null != ( line = reader.ReadLine() ) )
                    Dispatch( PpConverter.Decode( line ) );
            }
            catch ( IOException )
            {
            }
            catch ( ObjectDisposedException )
            {
            }

            lock ( m_lock )
            {
                // closed by DisconnectP2, which is no loss of the service
                if ( client != m_client )
                    return;
                // The connection dropped by itself, so it is closed and cleared and later requests
                // get PP_ERR_NOT_CONNECTED. OnServiceOffline is then raised outside the lock.
                m_client.Close();
                m_client = null;
                m_writer = null;
            }
            OnServiceOffline?.Invoke();
        }

        private void Dispatch( string[] message )
        {
            // A message kind not listed here is ignored.
            switch ( message[0] )
            {
                case "CLEAN_PROFILE":    // account, profile XML
                    OnReceiveCleanProfile?.Invoke( ToProfile( message[1], message[2] ) );
                    break;
                case "CLIENT_INFOS":     // account, then name and GUID of each device
                    // After the kind and account, the fields come in name/GUID pairs, so the count
                    // is (Length − 2) / 2: two devices make Length 6, which gives 2 infos.
                    ClientInfo[] clientInfos = new ClientInfo[( message.Length - 2 ) / 2];
                    for ( int i = 0; i < clientInfos.Length; i++ )
                        clientInfos[i] = new ClientInfo( message[2 + 2 * i], new Guid( message[3 + 2 * i] ) );
                    OnReceiveClientInfos?.Invoke( message[1], clientInfos );
                    break;
                case "MESSAGE":
                    OnReceiveMessage?.Invoke( message[1] );
                    break;
                case "EVENT_PROFILE_UPDATED":    // account, device name, device GUID, profile XML
                    // The account name fills both the ProfileInfo and the MemoryProfile.
                    OnEvent_ProfileUpdated?.Invoke( new ProfileInfo( message[1] ),
                        new ClientInfo( message[2], new Guid( message[3] ) ), ToProfile( message[1], message[4] ) );
                    break;
                case "EVENT_PROFILE_DISTRIBUTED":    // device name, device GUID, account
                    OnEvent_ProfileDistributed?.Invoke( new ClientInfo( message[1], new Guid( message[2] ) ),
                        new ProfileInfo( message[3] ) );
                    break;
                case "EVENT_SYNCHRONIZED":    // device name, device GUID, received accounts, sent accounts
                    OnEvent_Synchronized?.Invoke( new ClientInfo( message[1], new Guid( message[2] ) ),
                        ToProfileInfos( message[3] ), ToProfileInfos( message[4] ) );
                    break;
            }
        }

        private static MemoryProfile ToProfile( string accountName, string xml )
        {
            XmlDocument doc = new XmlDocument();
            // Text that is not well-formed XML makes LoadXml throw an XmlException.
            doc.LoadXml( xml );
            return new MemoryProfile( accountName, doc );
        }

        private static ProfileInfo[] ToProfileInfos( string accountNames )
        {
            // An empty field gives no names, so an empty list of accounts yields an empty array
            // rather than one ProfileInfo with an empty name; "a\nb" gives two.
            string[] names = PpConverter.SplitNames( accountNames );
            ProfileInfo[] infos = new ProfileInfo[names.Length];
            for ( int i = 0; i < names.Length; i++ )
                infos[i] = new ProfileInfo( names[i] );
            return infos;
        }

        /// <summary>
        /// Created once when the class is initialized.
        /// </summary>
        private static readonly P2Api m_instance = new P2Api();

        private readonly object m_lock = new object();
        /// <summary>
        /// Null whenever the client is not connected; m_writer is set and cleared together with it.
        /// </summary>
        private TcpClient m_client = null;
        private StreamWriter m_writer = null;
    }
}
