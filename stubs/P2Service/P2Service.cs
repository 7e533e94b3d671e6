// Stand-in for the P2 Service, which can't be had here: it speaks P2Api's protocol (PpConverter)
// on localhost:8000, holds the accounts of accounts/*.xml (account = file name) and their devices
// (accounts/devices.txt: account|friendly name|GUID), answers the requests, prints each of them,
// and sends the events and messages that the real service sends by itself when its standard input
// tells it to (see Execute).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using PortablePersonality.Protocol;

namespace P2ServiceStandIn
{
    public class P2Service
    {
        public P2Service( string dataFolder, TextWriter output )
        {
            m_output = output;
            foreach ( string file in Directory.GetFiles( dataFolder, "*.xml" ) )
                m_profiles[Path.GetFileNameWithoutExtension( file )] = File.ReadAllText( file );
            foreach ( string line in File.ReadAllLines( Path.Combine( dataFolder, "devices.txt" ) ) )
            {
                if ( line.Split( '|' ).Length == 3 )
                    m_devices.Add( line.Split( '|' ) );
            }
        }

        static void Main()
        {
            P2Service service = new P2Service( Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "accounts" ), Console.Out );
            service.Start( 8000 );
            string line;
            while ( null != ( line = Console.ReadLine() ) )
                service.Execute( line );
        }

        public void Start( int port )
        {
            m_listener = new TcpListener( IPAddress.Loopback, port );
            m_listener.Server.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true );
            m_listener.Start();
            new Thread( Accept ) { IsBackground = true }.Start( m_listener );
            Print( "P2 Service stand-in listening on localhost:" + port );
        }

        /// <summary>
        /// One line of standard input:
        ///   updated ACCOUNT DEVICE, distributed ACCOUNT DEVICE,
        ///   synchronized DEVICE RECEIVED,ACCOUNTS [SENT,ACCOUNTS], message TEXT, offline, online.
        /// </summary>
        public void Execute( string command )
        {
            string[] words = command.Trim().Split( ' ' );
            string[] device;
            switch ( words[0] )
            {
                case "updated":
                    if ( words.Length == 3 && m_profiles.ContainsKey( words[1] ) && null != ( device = FindDevice( words[2] ) ) )
                        Broadcast( 1, PpConverter.Encode( "EVENT_PROFILE_UPDATED", words[1], device[1], device[2], m_profiles[words[1]] ) );
                    else
                        Print( "usage: updated ACCOUNT DEVICE (a known account and device)" );
                    break;
                case "distributed":
                    if ( words.Length == 3 && null != ( device = FindDevice( words[2] ) ) )
                        Broadcast( 2, PpConverter.Encode( "EVENT_PROFILE_DISTRIBUTED", device[1], device[2], words[1] ) );
                    else
                        Print( "usage: distributed ACCOUNT DEVICE (a known device)" );
                    break;
                case "synchronized":
                    if ( words.Length >= 3 && null != ( device = FindDevice( words[1] ) ) )
                        Broadcast( 4, PpConverter.Encode( "EVENT_SYNCHRONIZED", device[1], device[2], words[2].Replace( ',', '\n' ),
                                                          words.Length > 3 ? words[3].Replace( ',', '\n' ) : "" ) );
                    else
                        Print( "usage: synchronized DEVICE RECEIVED,ACCOUNTS [SENT,ACCOUNTS] (a known device)" );
                    break;
                case "message":
                    Broadcast( 0, PpConverter.Encode( "MESSAGE", command.Trim().Substring( "message".Length ).Trim() ) );
                    break;
                case "offline":
                    m_listener.Stop();
                    lock ( m_connections )
                    {
                        foreach ( Connection connection in m_connections )
                            connection.Client.Close();
                    }
                    Print( "offline: connections closed, new ones refused" );
                    break;
                case "online":
                    Start( ( (IPEndPoint) m_listener.LocalEndpoint ).Port );
                    break;
                default:
                    Print( "commands: updated ACCOUNT DEVICE | distributed ACCOUNT DEVICE | " +
                           "synchronized DEVICE RECEIVED,ACCOUNTS [SENT,ACCOUNTS] | message TEXT | offline | online" );
                    break;
            }
        }

        private void Accept( object state )
        {
            TcpListener listener = (TcpListener) state;
            try
            {
                while ( true )
                {
                    Connection connection = new Connection( listener.AcceptTcpClient() );
                    lock ( m_connections )
                        m_connections.Add( connection );
                    new Thread( Serve ) { IsBackground = true }.Start( connection );
                }
            }
            catch ( SocketException )
            {
                // the listener was stopped
            }
            catch ( ObjectDisposedException )
            {
            }
        }

        private void Serve( object state )
        {
            Connection connection = (Connection) state;
            Print( "client connected" );
            try
            {
                StreamReader reader = new StreamReader( connection.Client.GetStream(), Encoding.UTF8 );
                string line;
                while ( null != ( line = reader.ReadLine() ) )
                    Handle( connection, PpConverter.Decode( line ) );
            }
            catch ( IOException )
            {
            }
            catch ( ObjectDisposedException )
            {
            }
            lock ( m_connections )
                m_connections.Remove( connection );
            connection.Client.Close();
            Print( "client disconnected" );
        }

        private void Handle( Connection connection, string[] request )
        {
            string[] fields = new string[request.Length - 1];
            Array.Copy( request, 1, fields, 0, fields.Length );
            switch ( request[0] )
            {
                case "REQUEST_CLEAN_PROFILES":
                    Print( "RequestCleanProfiles: \"" + string.Join( "\", \"", fields ) + "\"" );
                    foreach ( KeyValuePair<string, string> profile in m_profiles )
                    {
                        if ( Array.IndexOf( fields, "" ) >= 0 || Array.IndexOf( fields, profile.Key ) >= 0 )
                            connection.Send( PpConverter.Encode( "CLEAN_PROFILE", profile.Key, profile.Value ) );
                    }
                    break;
                case "REQUEST_CLIENT_INFO":
                    Print( "RequestClientInfo: " + string.Join( ", ", fields ) );
                    foreach ( string accountName in fields.Length == 0 ? new List<string>( m_profiles.Keys ).ToArray() : fields )
                    {
                        List<string> message = new List<string>();
                        message.Add( accountName );
                        foreach ( string[] device in m_devices )
                        {
                            if ( device[0] == accountName )
                                message.AddRange( new string[] { device[1], device[2] } );
                        }
                        connection.Send( PpConverter.Encode( "CLIENT_INFOS", message.ToArray() ) );
                    }
                    break;
                case "REGISTER_EVENT_LISTENER":
                    connection.EventMask = int.Parse( fields[0] );
                    Print( "RegisterEventListener: mask " + connection.EventMask );
                    break;
                case "RELAY_SERVICE_URI":
                    Print( "RelayServiceUri: client " + fields[0] + ", name \"" + fields[1] + "\", description \"" + fields[2] +
                           "\", publisher \"" + fields[3] + "\", URI " + fields[4] + ", label \"" + fields[5] +
                           "\", icon " + Convert.FromBase64String( fields[6] ).Length + " bytes" );
                    break;
                default:
                    Print( "unknown request " + request[0] );
                    break;
            }
        }

        /// <summary>
        /// Sends the message to each client whose listener mask holds the event; 0 goes to all.
        /// </summary>
        private void Broadcast( int eventBit, string message )
        {
            lock ( m_connections )
            {
                foreach ( Connection connection in m_connections )
                {
                    if ( 0 == eventBit || 0 != ( connection.EventMask & eventBit ) )
                        connection.Send( message );
                }
            }
        }

        private string[] FindDevice( string friendlyName )
        {
            return m_devices.Find( delegate( string[] device ) { return device[1] == friendlyName; } );
        }

        private void Print( string line )
        {
            lock ( m_output )
                m_output.WriteLine( line );
        }

        private class Connection
        {
            public Connection( TcpClient client )
            {
                Client = client;
                m_writer = new StreamWriter( client.GetStream(), new UTF8Encoding( false ) );
                m_writer.AutoFlush = true;
            }

            public void Send( string message )
            {
                try
                {
                    lock ( m_writer )
                        m_writer.WriteLine( message );
                }
                catch ( IOException )
                {
                }
                catch ( ObjectDisposedException )
                {
                }
            }

            public TcpClient Client;
            public int EventMask;
            private StreamWriter m_writer;
        }

        private TextWriter m_output;
        private TcpListener m_listener;
        private Dictionary<string, string> m_profiles = new Dictionary<string, string>();
        private List<string[]> m_devices = new List<string[]>();
        private List<Connection> m_connections = new List<Connection>();
    }
}
