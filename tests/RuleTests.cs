/*
 * Tests rules that need no running service: reading songs from a Winamp profile, stripping
 * characters from song text, the account-name rule, the one-line message encoding, and the error
 * code for a port where nothing listens.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using PortablePersonality.Client.Winamp;
using PortablePersonality.ClientApi;
using PortablePersonality.Protocol;
using Xunit;

namespace PortablePersonality.Tests
{
    public class RuleTests
    {
        [Fact]
        public void WinampProfile_ReadsTheSongsInOrder()
        {
            XmlDocument xml = new XmlDocument();
            // The other element is skipped, and the second song has no artist, so its
            // TitleAndArtist is the title alone. The &amp; arrives as a plain &.
            xml.LoadXml( "<winamp><song title='Rust &amp; Gold' artist='Harbor Lights'/><other/><song title='Intro'/></winamp>" );
            WinampProfile profile = WinampProfile.Parse( xml );
            Assert.Equal( 2, profile.Songs.Count );
            Assert.Equal( "Rust & Gold Harbor Lights", profile.Songs[0].TitleAndArtist );
            Assert.Equal( "Intro", profile.Songs[1].TitleAndArtist );
            // The &, the apostrophe and the # are dropped, but the spaces around the & remain,
            // hence the double space.
            Assert.Equal( "Rust  Gold Nobodys Tune 2", WinampSong.RemoveSpecialChars( "Rust & Gold Nobody's Tune #2" ) );
        }

        [Fact]
        public void UsernameFormat_RefusesNamesThatAreNoPlainFileName()
        {
            Assert.True( PpConverter.IsValidUsernameFormat( "bob.smith_2-x" ) );
            // Null, empty, parent paths, slashes, a leading dot, a space and a 65-character name
            // are each refused.
            foreach ( string name in new string[] { null, "", "..", @"..\bob", "a/b", ".bob", "bob smith", new string( 'a', 65 ) } )
                Assert.False( PpConverter.IsValidUsernameFormat( name ) );
        }

        [Fact]
        public void Encoding_CarriesProfileXmlAndIconBytesIntact()
        {
            string xml = "<winamp>\n  <song title=\"Café Noir\" artist=\"A B\" />\r\n</winamp>";
            // All 256 byte values, so any byte changed by the encoding breaks the equality below.
            byte[] icon = new byte[256];
            for ( int i = 0; i < icon.Length; i++ )
                icon[i] = (byte) i;
            // The profile holds both \n and \r\n, yet the line must contain no line feed, and
            // decoding must give back all four fields exactly, including the empty one.
            string line = PpConverter.Encode( "X", "", xml, Convert.ToBase64String( icon ) );
            Assert.DoesNotContain( "\n", line );
            string[] message = PpConverter.Decode( line );
            Assert.Equal( new string[] { "X", "", xml, Convert.ToBase64String( icon ) }, message );
            Assert.Equal( icon, Convert.FromBase64String( message[3] ) );
        }

        [Fact]
        public void ConnectP2_ReturnsAnErrorCodeWhenNothingListens()
        {
            // Port 0 makes the OS pick a free port. Stopping the listener at once leaves a port on
            // which nothing listens.
            TcpListener unused = new TcpListener( IPAddress.Loopback, 0 );
            unused.Start();
            int port = ( (IPEndPoint) unused.LocalEndpoint ).Port;
            unused.Stop();
            Assert.Equal( PpErrorCodes.PP_ERR_CONNECT_FAILED, P2Api.Instance.ConnectP2( "localhost", port ) );
        }
    }
}
