/*
 * Drives the shared service started by Host. The tests check what it asks of P2Service at start,
 * how it saves clean profiles and writes their pages, how it reacts to events sent with
 * P2.Execute, and that it reconnects after going offline. A last test checks that installutil can
 * install and uninstall it. The effects appear only after a delay, so the tests poll with
 * Host.WaitFor rather than asserting at once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using PortablePersonality.Client;
using PortablePersonality.ClientApi;
using PortablePersonality.Protocol;
using Xunit;

namespace PortablePersonality.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// The device the tests expect the service to list for bob and for carol; List.Contains
        /// compares it using ClientInfo's own equality.
        /// </summary>
        private static readonly ClientInfo s_bobTablet = new ClientInfo( "BobTablet", new Guid( "0b0b0000-0000-4000-8000-000000000003" ) );

        [Fact]
        public void Start_ConnectsAsksEveryCleanProfileListensAndAsksStoredProfilesDevices()
        {
            // bob is the only profile stored before the start, so this wait checks that devices
            // are requested for stored profiles.
            Host.WaitFor( () => Host.Service.Devices( "bob" ).Contains( s_bobTablet ) );
            Assert.True( Host.Printed( "RequestCleanProfiles: \"\"" ) );
            Assert.True( Host.Printed( "RegisterEventListener: mask 7" ) );
            Assert.True( Host.Printed( "RequestClientInfo: bob" ) );
            Assert.True( Directory.Exists( Config.Instance.HtmlFolder.FullName ) );
        }

        [Fact]
        public void CleanProfile_IsSavedIntactAndItsPageWritten_UnlessItsNameLeavesTheFolder()
        {
            // The page name is the configured P2Guid, an underscore and the account name. Its
            // existence shows that alice's clean profile has been handled.
            string page = Path.Combine( Config.Instance.HtmlFolder.FullName, Config.Instance.P2Guid + "_alice.html" );
            Host.WaitFor( () => File.Exists( page ) );
            XmlDocument saved = new XmlDocument();
            saved.Load( "youTubeService/profiles/alice.xml" );
            XmlDocument sent = new XmlDocument();
            sent.Load( "accounts/alice.xml" );
            // Comparing OuterXml of the two loads shows the profile was saved unchanged.
            Assert.Equal( sent.OuterXml, saved.OuterXml );

            // The backslash and two dots would place the file outside the profiles folder, so the
            // name must be logged and refused, and no file may appear one level up.
            Host.Service.Callback_OnReceiveCleanProfile( new MemoryProfile( @"..\escaped", sent ) );
            Assert.True( Host.Logged( "Ignoring profile with invalid account name \"..\\escaped\"" ) );
            Assert.False( File.Exists( "youTubeService/escaped.xml" ) );
        }

        [Fact]
        public void Synchronized_RemembersTheDeviceAndRequestsTheProfile_WhosePageIsRelayedToIt()
        {
            // The synchronized event should make the service ask for alice's profile by name and
            // relay her page to the device's client.
            Host.P2.Execute( "synchronized AliceLaptop alice" );
            Host.WaitFor( () => Host.Printed( "RequestCleanProfiles: \"alice\"" ) );
            Host.WaitFor( () => Host.Printed( "RelayServiceUri: client 0a11ce00-0000-4000-8000-000000000002, name \"YouTube Music\", " +
                "description \"Check out video clips of your favorite songs \", publisher \"Sample Labs\", " +
                "URI http://localhost:8080/yt/" + Config.Instance.P2Guid + "_alice.html, label \"MusicClips\", icon " +
                Config.Instance.Icon.Length + " bytes" ) );
        }

        [Fact]
        public void Events_AreLogged_AndDistributedRemembersTheDevice()
        {
            // All three events are sent first, and the log checks run only after carol's device
            // has appeared.
            Host.P2.Execute( "updated bob BobTablet" );
            Host.P2.Execute( "message hello there" );
            Host.P2.Execute( "distributed carol BobTablet" );
            Host.WaitFor( () => Host.Service.Devices( "carol" ).Contains( s_bobTablet ) );
            Assert.True( Host.Logged( "Profile bob was updated by \"BobTablet\"" ) );
            Assert.True( Host.Logged( "Received message: hello there" ) );
        }

        [Fact]
        public void Offline_IsLogged_AndTheTimerConnectsAgainOnceTheServiceIsBack()
        {
            // Waits for a first connection, so the offline event below interrupts a live link.
            Host.WaitFor( () => Host.Logged( "Connected with P2 Service" ) );
            Host.P2.Execute( "offline" );
            Host.WaitFor( () => Host.Logged( "Disconnect from P2 Service" ) );
            // While offline, the client API reports not connected instead of sending.
            Assert.Equal( PpErrorCodes.PP_ERR_NOT_CONNECTED, P2Api.Instance.RequestCleanProfiles( new string[] { "" } ) );
            Host.WaitFor( () => Host.Logged( "Not connected with a P2 Service" ) );

            Host.P2.Execute( "online" );
            // Earlier connects remain in the shared log, so this compares last positions: a
            // Connected after the last Not connected proves a new connection. The check is
            // case-sensitive, so "Not connected" never matches "Connected".
            Host.WaitFor( () => Host.Log.ToString().LastIndexOf( "Connected with P2 Service" ) > Host.Log.ToString().LastIndexOf( "Not connected" ) );
        }

        [Fact]
        public void Installutil_InstallsAndUninstallsTheService()
        {
            // An empty option installs, then /u uninstalls, so both directions are checked in one
            // run.
            foreach ( string option in new string[] { "", "/u " } )
            {
                ProcessStartInfo start = new ProcessStartInfo( "mono", "/usr/lib/mono/4.5/installutil.exe " + option + "YTService.exe" );
                start.UseShellExecute = false;
                start.RedirectStandardOutput = true;
                Process installutil = Process.Start( start );
                // Output is read to its end before WaitForExit, so a full output pipe cannot stall
                // the child process.
                string output = installutil.StandardOutput.ReadToEnd();
                installutil.WaitForExit();
                Assert.Equal( 0, installutil.ExitCode );
                // Leaving off the first letter catches both Exception and exception.
                Assert.DoesNotContain( "xception", output );
            }
        }
    }
}
