/*
 * Starts the service once for the whole test run, in this process, through its own start handler.
 * Before that it writes the registry values, empties the profiles folder and copies bob's profile
 * into it, and adds a trace listener so the service's log is recorded. All tests share the static
 * Log, P2Output, P2 and Service, so parallel test runs are switched off for the assembly. The
 * static constructor ends by waiting until P2Service has printed the listener registration, so no
 * test begins before the service has started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using P2ServiceStandIn;
using PortablePersonality.Client;
using PortablePersonality.Protocol;
using Xunit;
using YouTubeFeedStandIn;

[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace PortablePersonality.Tests
{
    /// <summary>
    /// The service as its Main starts it, once for all tests, with the stand-ins on their ports, a
    /// profile of bob's stored before the start, and the log and the stand-in's prints recorded.
    /// </summary>
    static class Host
    {
        /// <summary>
        /// Added to Trace.Listeners before the service starts, so lines the service logs during
        /// startup are captured as well.
        /// </summary>
        public static readonly Recorder Log = new Recorder();
        /// <summary>
        /// P2Service writes here only through a synchronized wrapper; Printed searches this text.
        /// </summary>
        public static readonly StringWriter P2Output = new StringWriter();
        public static readonly P2Service P2;
        public static readonly StartedService Service;

        static Host()
        {
            // The relative paths below (htdocs, youTubeService, accounts, catalog.txt) resolve
            // against the test output folder, not the runner's start folder.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // CreateSubKey also opens the key if it already exists, so repeated runs overwrite the
            // same two values.
            RegistryKey key = Registry.LocalMachine.CreateSubKey( @"System\CurrentControlSet\Services\P2YouTubeMusic" );
            key.SetValue( "localHtdocsFolder", Path.GetFullPath( "htdocs" ) );
            key.SetValue( "serviceURL", "http://localhost:8080/yt" );
            Trace.Listeners.Add( Log );
            // The folder is emptied on every run so that bob's profile is the only one stored;
            // File.Copy would throw if a bob.xml were left over.
            if ( Directory.Exists( "youTubeService/profiles" ) )
                Directory.Delete( "youTubeService/profiles", true );
            Directory.CreateDirectory( "youTubeService/profiles" );
            File.Copy( "accounts/bob.xml", "youTubeService/profiles/bob.xml" );

            // The feed and P2Service on port 8000 are both started before the service.
            new VideoFeed( "catalog.txt" ).Start();
            P2 = new P2Service( "accounts", TextWriter.Synchronized( P2Output ) );
            P2.Start( 8000 );
            Service = new StartedService();
            Service.Start();
            WaitFor( () => Printed( "RegisterEventListener: mask 7" ) );
        }

        /// <summary>
        /// Polls up to 150 times, 100 ms apart (about 15 s), and stops early once the condition
        /// holds. The final Assert checks one more time, so the test fails only if the condition is
        /// still false after that check.
        /// </summary>
        public static void WaitFor( Func<bool> condition )
        {
            for ( int i = 0; i < 150 && !condition(); i++ )
                Thread.Sleep( 100 );
            Assert.True( condition() );
        }

        public static bool Logged( string text )
        {
            return Log.ToString().Contains( text );
        }

        public static bool Printed( string text )
        {
            return P2Output.ToString().Contains( text );
        }

        /// <summary>
        /// Touches nothing static of Host, whose initializer may still be running when the service logs.
        /// </summary>
        public class Recorder : TraceListener
        {
            public override void Write( string message )
            {
                // The builder doubles as the lock, so a write never interleaves with another write
                // or with ToString.
                lock ( m_text )
                    m_text.Append( message );
            }

            public override void WriteLine( string message )
            {
                Write( message + "\n" );
            }

            public override string ToString()
            {
                lock ( m_text )
                    return m_text.ToString();
            }

            /// <summary>
            /// An instance field, so Recorder uses nothing static of Host while Host's initializer
            /// runs.
            /// </summary>
            private StringBuilder m_text = new StringBuilder();
        }
    }

    /// <summary>
    /// Subclass through which tests can call OnStart and read m_dictClientInfos.
    /// </summary>
    class StartedService : YTService
    {
        public void Start()
        {
            OnStart( new string[0] );
        }

        /// <summary>
        /// Copies the list under the dictionary's lock, so later changes to the dictionary never
        /// alter what a test checks. An unknown account gives an empty list, not null.
        /// </summary>
        public List<ClientInfo> Devices( string accountName )
        {
            List<ClientInfo> devices;
            lock ( m_dictClientInfos )
                return m_dictClientInfos.TryGetValue( accountName, out devices ) ? new List<ClientInfo>( devices ) : new List<ClientInfo>();
        }
    }
}
