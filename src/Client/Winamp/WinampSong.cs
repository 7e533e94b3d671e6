/*
 * Holds one song's title and artist and turns them into text that can be sent as a search, either
 * joined as one string or stripped of punctuation.
 */
using System.Text;

namespace PortablePersonality.Client.Winamp
{
    public class WinampSong
    {
        public WinampSong( string title, string artist )
        {
            m_title = title;
            m_artist = artist;
        }

        public string TitleAndArtist
        {
            // A missing title or artist leaves only the other: title "" and artist "Moby" give "
            // Moby", which Trim turns into "Moby".
            get { return ( m_title + " " + m_artist ).Trim(); }
        }

        /// <summary>
        /// Keeps letters, digits and spaces, so the text can be sent as a search.
        /// </summary>
        public static string RemoveSpecialChars( string text )
        {
            // Text must not be null, since its Length is read first.
            StringBuilder result = new StringBuilder( text.Length );
            foreach ( char c in text )
            {
                // Punctuation is dropped, not turned into a space: "AC/DC" becomes "ACDC", while
                // letters such as "é" are kept.
                if ( char.IsLetterOrDigit( c ) || ' ' == c )
                    result.Append( c );
            }
            return result.ToString();
        }

        private string m_title;
        private string m_artist;
    }
}
