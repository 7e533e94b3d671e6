/*
 * A Windows service that watches a local P2 service for music profiles and publishes a YouTube
 * page for each one. A four-second timer keeps retrying the connection; once connected, it
 * requests clean profiles, registers for events and asks which clients hold each locally stored
 * account. Received profiles are saved as XML in the profile folder and handed to WebsiteCreator.
 * When the page is built, Callback_OnCreateWebsite writes it to the HTML folder and relays its URL
 * to the clients recorded for that account. The client dictionary is shared between P2 callbacks
 * and the thread-pool completion, and it is locked on every access.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.ServiceProcess;
using System.IO;
using System.Timers;
using System.Diagnostics;

using PortablePersonality.Protocol;
using PortablePersonality.ClientApi;

namespace PortablePersonality.Client
{
    class YTService : ServiceBase
    {
        /// <summary>
        /// Handlers are attached before any connection is made, so events that follow a successful
        /// TryConnect have somewhere to go. The try covers both registration and profile loading:
        /// an exception is logged by its message and the service is still constructed, with the
        /// later registrations and the loading skipped.
        /// </summary>
        protected YTService()
        {
            m_dictLocalProfiles = new Dictionary<string, FileInfo>();
            m_dictClientInfos = new Dictionary<string, List<ClientInfo>>();
            m_websiteCreator = new WebsiteCreator();

            // With AutoReset, the timer fires every 4 seconds until OnStop. Each tick calls
            // TryConnect, which does nothing while connected, so the timer also handles
            // reconnection after Callback_OnServiceOffline.
            m_timer = new System.Timers.Timer( 4000 );  // msecs -> 4 secs
            m_timer.AutoReset = true;
            m_timer.Elapsed += new ElapsedEventHandler( Callback_timer_Elapsed );
            

            ServiceName = Config.ServiceNameInternal;
            try
            {
                // registering events
                P2Api.Instance.OnEvent_ProfileUpdated += new ReceiveEventHandler_ProfileUpdated( Callback_OnEvent_ProfileUpdated );
                P2Api.Instance.OnEvent_ProfileDistributed += new ReceiveEventHandler_ProfileDistributed( Callback_OnEvent_ProfileDistributed );
                P2Api.Instance.OnEvent_Synchronized += new ReceiveEventHandler_Synchronized( Callback_OnEvent_Synchronized );

                // registering callbacks
                P2Api.Instance.OnReceiveMessage += new ReceiveMessageHandler( Callback_OnReceiveMessage );
                P2Api.Instance.OnReceiveCleanProfile += new ReceiveProfileHandler( Callback_OnReceiveCleanProfile );
                P2Api.Instance.OnReceiveClientInfos += new ReceiveClientInfosHandler( Callback_OnReceiveClientInfos );
                P2Api.Instance.OnServiceOffline += new ServiceEventHandler( Callback_OnServiceOffline );

                LoadLocalProfiles();
            }
            catch ( Exception ex )
            {
                Config.Instance.Log( ex.Message );
            }
        }

        ~YTService()
        {
            if ( m_bConnected )
            {
                P2Api.Instance.DisconnectP2();
            }
        }


        // The main entry point for the process
        static void Main()
        {
            ServiceBase[] servicesToRun;
            servicesToRun = new ServiceBase[] { new YTService() };
            Run( servicesToRun );
        }

        // Start Service
        protected override void OnStart( string[] args )
        {
            string test = Config.Instance.ServiceURL;
            // Makes the first connection attempt at once instead of waiting for the first tick.
            TryConnect();

            m_timer.Start();
        }

        protected override void OnStop()
        {
            m_timer.Stop();
        }


        #region Callbacks

        public void Callback_OnServiceOffline()
        {
            Config.Instance.Log( "Disconnect from P2 Service" );
            // Clearing the flag lets the next timer tick reconnect.
            m_bConnected = false;
        }

        public void Callback_OnReceiveClientInfos( string accountName, ClientInfo[] clientInfos )
        {
            string result = "Received Client Info for Account \"" + accountName + "\"\n";
            foreach ( ClientInfo aclient in clientInfos )
                result += "Account name[ " + accountName +
                          "] Client Name[ " + aclient.FriendlyName +
                          " ] Client Guid[ " + aclient.GUID.ToString() + " ]\n";

            Config.Instance.Log( result );

            // An empty reply leaves any earlier list for the account in place; otherwise the list
            // is replaced wholesale by a copy of the array.
            if ( clientInfos.Length > 0 )
            {
                // write down informations regarding "clientInfo"
                lock ( m_dictClientInfos )
                {
                    m_dictClientInfos[accountName] = new List<ClientInfo>( clientInfos );
                }
            }
        }

        public void Callback_OnReceiveCleanProfile( MemoryProfile profile )
        {
            Config.Instance.Log( "Received Clean Profile \"" + profile.AccountName + "\"" );

            // The account name comes from the received profile, so the resolved path must stay
            // inside the profile folder. A name such as ..\x resolves outside it, and that profile
            // is dropped without being saved.
            FileInfo outputFile = new FileInfo( Config.Instance.ProfileDirectory.FullName + @"\" + profile.AccountName + ".xml" );
            if ( !IsInsideFolder( Config.Instance.ProfileDirectory, outputFile.FullName ) )
            {
                Config.Instance.LogWarning( "Ignoring profile with invalid account name \"" + profile.AccountName + "\"" );
                return;
            }
            profile.Xml.Save( outputFile.FullName );
            // Only new account names are added. A repeated profile overwrites its file but keeps
            // its existing entry.
            lock ( m_dictLocalProfiles )
            {
                if ( !m_dictLocalProfiles.ContainsKey( profile.AccountName ) )
                {
                    m_dictLocalProfiles.Add( profile.AccountName, outputFile );
                }
            }

            // Passes the account name as the async state; Callback_OnCreateWebsite reads it back
            // to name the HTML file and to look up clients.
            m_websiteCreator.BeginCreateWebsite( profile, new AsyncCallback( Callback_OnCreateWebsite ), profile.AccountName );
        }

        public void Callback_OnReceiveMessage( string msg )
        {
            Config.Instance.Log( "Received message: " + msg );
        }

        public void Callback_OnEvent_ProfileUpdated( ProfileInfo profileInfo, ClientInfo clientInfo, MemoryProfile profile )
        {
            string msg = "Profile " + profileInfo.AccountName + " was updated by \"" + clientInfo.FriendlyName + "\"";
            Config.Instance.LogInfo( msg );
        }

        public void Callback_OnEvent_ProfileDistributed( ClientInfo clientWhere, ProfileInfo profileInfo )
        {
            string msg = "Profile " + profileInfo.AccountName + " was distributed to \"" + clientWhere.FriendlyName + "\"";
            Config.Instance.LogInfo( msg );

            List<ClientInfo> clients = null;
            lock ( m_dictClientInfos )
            {
                // A client is added to an existing list only if List.Contains, which uses
                // ClientInfo's Equals, does not already find it. An unknown account gets a new
                // one-element list.
                if ( m_dictClientInfos.TryGetValue( profileInfo.AccountName, out clients ) )
                {
                    if ( !clients.Contains( clientWhere ) )
                        clients.Add( clientWhere );
                }
                else
                {
                    m_dictClientInfos[profileInfo.AccountName] = new List<ClientInfo>( new ClientInfo[] { clientWhere } );
                }
            }
        }

        public void Callback_OnEvent_Synchronized( ClientInfo clientWith, ProfileInfo[] recvProfileInfos, ProfileInfo[] sentProfileInfos )
        {
            // clientWith now holds both the received and the sent profiles, so it is recorded for
            // each of their accounts with the same add-if-missing rule as in
            // Callback_OnEvent_ProfileDistributed.
            lock ( m_dictClientInfos )
            {
                // write down informations regarding "clientInfo" for all "recvProfileInfos"
                List<ClientInfo> tmpClientInfos = null;
                foreach ( ProfileInfo profileInfo in recvProfileInfos )
                {
                    if ( m_dictClientInfos.TryGetValue( profileInfo.AccountName, out tmpClientInfos ) )
                    {
                        if ( !tmpClientInfos.Contains( clientWith ) )
                            tmpClientInfos.Add( clientWith );
                    }
                    else
                    {
                        m_dictClientInfos[profileInfo.AccountName] = new List<ClientInfo>( new ClientInfo[] { clientWith } );
                    }
                }

                // write down informations regarding "clientInfo" for all "sentProfileInfos"
                foreach ( ProfileInfo profileInfo in sentProfileInfos )
                {
                    if ( m_dictClientInfos.TryGetValue( profileInfo.AccountName, out tmpClientInfos ) )
                    {
                        if ( !tmpClientInfos.Contains( clientWith ) )
                            tmpClientInfos.Add( clientWith );
                    }
                    else
                    {
                        m_dictClientInfos[profileInfo.AccountName] = new List<ClientInfo>( new ClientInfo[] { clientWith } );
                    }
                }
            }

            string msg = "P2 Service synchronized with " + clientWith.FriendlyName +
              ".\nReceived Profiles[to do] Sent Profiles[to do]";
            Config.Instance.LogInfo( msg );

            // get out first clean profiles
            string[] pNames = new string[recvProfileInfos.Length];
            // Clean profiles are requested only for accounts received from the other side; if none
            // arrived, an empty array is still passed on.
            for ( int i = 0; i < recvProfileInfos.Length; i++ )
                pNames[i] = recvProfileInfos[i].AccountName;

            RequestCleanProfiles( pNames );
        }
        #endregion


        #region Sender
        private void RequestCleanProfiles( string[] accountNames )
        {
            PpErrorCodes returnCode;
            // A failure is logged as a FailureAudit event entry and is not retried here.
            if ( PpErrorCodes.PP_ERR_OK != ( returnCode = P2Api.Instance.RequestCleanProfiles( accountNames ) ) )
            {
                Config.Instance.Log( "Requesting Clean Profile failed. Error Code: " + returnCode.ToString(),
                    EventLogEntryType.FailureAudit );
            }
            else
            {
                Config.Instance.Log( "Requesting Clean Profiles for account names: " + string.Join( ", ", accountNames ) );
            }
        }

        private void RefreshClientInfo()
        {
            RefreshClientInfo( new string[] { } );
        }

        private void RefreshClientInfo( string accountName )
        {
            RefreshClientInfo( new string[] { accountName } );
        }

        private void RefreshClientInfo( string[] arrAccountNames )
        {
            // Without a connection nothing is sent, and the request is not kept for later.
            if ( false == m_bConnected )
            {
                Config.Instance.LogWarning( "Requesting Client Info failed because no active connection to the P2 Service detected" );
                return;
            }

            PpErrorCodes returnCode;
            if ( PpErrorCodes.PP_ERR_OK != ( returnCode = P2Api.Instance.RequestClientInfo( arrAccountNames ) ) )
            {
                Config.Instance.Log( "Requesting Client Info failed. Error Code: " +
                    returnCode.ToString(), EventLogEntryType.FailureAudit );
            }
            else
            {
                Config.Instance.Log( "Requesting Client Info for account names: " +
                    string.Join( ", ", arrAccountNames ) );
            }
        }
        #endregion


        #region Misc func
        /// <summary>
        /// A trailing separator is added before the prefix test, so a sibling folder whose name
        /// starts the same way, such as Profiles2 next to Profiles, does not pass. GetFullPath
        /// resolves .. segments first, and the comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder( DirectoryInfo folder, string path )
        {
            string basePath = folder.FullName;
            if ( !basePath.EndsWith( Path.DirectorySeparatorChar.ToString() ) )
                basePath += Path.DirectorySeparatorChar;
            return Path.GetFullPath( path ).StartsWith( basePath, StringComparison.OrdinalIgnoreCase );
        }

        protected void LoadLocalProfiles()
        {
            FileInfo[] files = Config.Instance.ProfileDirectory.GetFiles( "*.xml" );
            foreach ( FileInfo file in files )
            {
                // Removes only the final extension, so a.b.xml gives the key a.b. Only names
                // accepted by PpConverter.IsValidUsernameFormat become keys, each mapped to its
                // file.
                string fileName = file.Name.Substring( 0, file.Name.Length - file.Extension.Length );
                if ( PpConverter.IsValidUsernameFormat( fileName ) )
                {
                    m_dictLocalProfiles.Add( fileName, file );
                }
            }
        }

        protected void TryConnect()
        {
            // Returns at once when already connected. On success the order is: set the flag,
            // request clean profiles, register for events, then ask for client info on every
            // locally stored account. RefreshClientInfo refuses to send unless the flag is set, so
            // the flag must come first.
            if ( !m_bConnected )
            {
                PpErrorCodes returnCode;
                if ( PpErrorCodes.PP_ERR_OK != ( returnCode = P2Api.Instance.ConnectP2( "localhost", 8000 ) ) )
                {
                    Config.Instance.Log( "Not connected with a P2 Service", EventLogEntryType.FailureAudit );
                }
                else
                {
                    Config.Instance.Log( "Connected with P2 Service \"localhost:8000\"",
                        EventLogEntryType.SuccessAudit );
                    m_bConnected = true;

                    // get clean profiles
                    RequestCleanProfiles( new string[] { "" } );

                    // A failed registration is logged, but the service stays marked as connected.
                    if ( PpErrorCodes.PP_ERR_OK != ( returnCode = P2Api.Instance.RegisterEventListener( 7 ) ) )
                    {
                        Config.Instance.Log( "Registering Listener to Profile Events failed. ErrorCode: " +
                            returnCode.ToString(), EventLogEntryType.FailureAudit );
                    }


                    // get client infos //
                    lock ( m_dictLocalProfiles )
                    {
                        // With no local profiles, no client-info request is sent.
                        if ( m_dictLocalProfiles.Count > 0 )
                        {
                            List<string> accountNames = new List<string>( m_dictLocalProfiles.Count );
                            accountNames.AddRange( m_dictLocalProfiles.Keys );
                            RefreshClientInfo( accountNames.ToArray() );
                        }
                    }
                }
            }
        }
        #endregion

        #region Connection reset handling
        /// <summary>
        /// System.Timers raises Elapsed on a thread-pool thread, so this runs alongside the P2
        /// callbacks.
        /// </summary>
        protected void Callback_timer_Elapsed( object sender, ElapsedEventArgs e )
        {
            TryConnect();
        }
        #endregion

        #region HTML handling

        public void Callback_OnCreateWebsite( IAsyncResult result )
        {
            // Called on the worker thread from AsyncResult.Complete, which swallows any exception
            // that escapes from here. The state is the account name set in
            // Callback_OnReceiveCleanProfile.
            string username = result.AsyncState as string;

            // The event is already set, so this returns without waiting and disposes the result. A
            // failed build yields an empty page, and that page is still written.
            string output = m_websiteCreator.EndCreateWebsite( result );

            // The file name is the P2 GUID, an underscore, the account name and .html. Account
            // user1 gives <guid>_user1.html under HtmlFolder, and <ServiceURL>/<guid>_user1.html
            // becomes the offered URI.
            string fileName = Config.Instance.P2Guid.ToString() + "_" + username + ".html";
            string fullPath = Config.Instance.HtmlFolder.FullName + @"\" + fileName;
            // The account name comes from received data, so this path is checked the same way as
            // in Callback_OnReceiveCleanProfile.
            if ( !IsInsideFolder( Config.Instance.HtmlFolder, fullPath ) )
            {
                Config.Instance.LogWarning( "Ignoring website for invalid account name \"" + username + "\"" );
                return;
            }
            m_websiteCreator.StoreFile( output, fullPath );

            string fullServicePath = Config.Instance.ServiceURL + @"/" + fileName;

            try
            {
                List<ClientInfo> clients = null;
                lock ( m_dictClientInfos )
                {
                    // Accounts with no recorded clients get the page written but no offer relayed.
                    // The relay loop runs under the dictionary lock, so callbacks that update
                    // client lists wait until it finishes.
                    if ( m_dictClientInfos.TryGetValue( username, out clients ) )
                    {
                        // recipient has received music information already
                        // --> relay service offer
                        foreach ( ClientInfo client in clients )
                        {
                            P2Api.Instance.RelayServiceUri( client.GUID,
                                                            Config.SERVICE_NAME_FOR_P2,
                                                            Config.SERVICE_DESCRIPTION_FOR_P2,
                                                            Config.PUBLISHER_FOR_P2,
                                                            new System.Uri( fullServicePath ),
                                                            Config.LABEL_FOR_P2,
                                                            Config.Instance.Icon );
                        }
                    }
                }
            }
            catch ( Exception ex )
            {
                // ignore ...
                Config.Instance.LogError( "Relaying Service offer failed. Exception: " + ex.ToString() );
            }
        }
        #endregion

        #region Properties
        /// <summary>
        /// Maps each account name to its saved profile file; filled at startup and by
        /// Callback_OnReceiveCleanProfile.
        /// </summary>
        protected Dictionary<string, FileInfo> m_dictLocalProfiles = null;
        /// <summary>
        /// Maps each account name to the clients known to hold that profile. Three P2 callbacks
        /// write it and the website completion reads it, each under a lock on the dictionary.
        /// </summary>
        protected Dictionary<string, List<ClientInfo>> m_dictClientInfos = null;
        /// <summary>
        /// Set only by a successful TryConnect and cleared only by Callback_OnServiceOffline.
        /// </summary>
        protected bool m_bConnected = false;

        protected System.Timers.Timer m_timer = null;

        protected WebsiteCreator m_websiteCreator = null;
        #endregion
    }

}
