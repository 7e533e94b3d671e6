using System.Collections.Generic;
using System.Xml;

namespace PortablePersonality.Client.Winamp
{
    /// <summary>
    /// The songs of a Winamp profile, in the profile's order:
    /// &lt;winamp&gt;&lt;song title="..." artist="..." /&gt;...&lt;/winamp&gt;
    /// </summary>
    public class WinampProfile
    {
        public static WinampProfile Parse( XmlDocument xml )
        {
            WinampProfile profile = new WinampProfile();
            foreach ( XmlElement song in xml.SelectNodes( "/winamp/song" ) )
                profile.m_songs.Add( new WinampSong( song.GetAttribute( "title" ), song.GetAttribute( "artist" ) ) );
            return profile;
        }

        public List<WinampSong> Songs
        {
            get { return m_songs; }
        }

        private List<WinampSong> m_songs = new List<WinampSong>();
    }
}
