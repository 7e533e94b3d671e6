// Stand-in for YouTube's video-search feed, which can't be had here: an HTTP server on
// localhost:8001/feeds/api/videos, where the GData stand-in asks. It answers ?q=WORDS&max-results=N
// with an Atom feed of the entries of catalog.txt (title|description|player URL|thumbnail URL)
// whose title or description holds every word of q, case aside, at most N of them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;

namespace YouTubeFeedStandIn
{
    public class VideoFeed
    {
        public VideoFeed( string catalogFile )
        {
            foreach ( string line in File.ReadAllLines( catalogFile ) )
            {
                if ( line.Split( '|' ).Length == 4 )
                    m_catalog.Add( line.Split( '|' ) );
            }
        }

        static void Main()
        {
            new VideoFeed( Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "catalog.txt" ) ).Start();
            Console.WriteLine( "YouTube feed stand-in listening on http://localhost:8001/feeds/api/videos" );
            Thread.Sleep( Timeout.Infinite );
        }

        public void Start()
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add( "http://localhost:8001/feeds/api/videos/" );
            listener.Start();
            new Thread( delegate()
            {
                while ( true )
                    Answer( listener.GetContext() );
            } ) { IsBackground = true }.Start();
        }

        private void Answer( HttpListenerContext context )
        {
            string query = context.Request.QueryString["q"] ?? "";
            // Only q and max-results are read. alt and format have no effect here, unlike
            // YouTube's feed, where alt chooses the response format and format=6 keeps only videos
            // playable on mobile devices.
            int maxResults = int.Parse( context.Request.QueryString["max-results"] ?? "25" );
            Console.WriteLine( "search \"" + query + "\", max-results " + maxResults );

            string[] words = query.ToLowerInvariant().Split( new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries );
            StringBuilder feed = new StringBuilder( "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
                "<feed xmlns=\"http://www.w3.org/2005/Atom\" xmlns:media=\"http://search.yahoo.com/mrss/\">\n" );
            int count = 0;
            foreach ( string[] clip in m_catalog )
            {
                if ( count == maxResults || !( HoldsAll( clip[0], words ) || HoldsAll( clip[1], words ) ) )
                    continue;
                count++;
                // Each entry holds only a media:group, without the id, title and other Atom
                // elements that YouTube's feed entries carry.
                feed.Append( "<entry><media:group>" +
                             "<media:title>" + SecurityElement.Escape( clip[0] ) + "</media:title>" +
                             "<media:description>" + SecurityElement.Escape( clip[1] ) + "</media:description>" +
                             "<media:player url=\"" + SecurityElement.Escape( clip[2] ) + "\" />" +
                             ( clip[3].Length > 0 ? "<media:thumbnail url=\"" + SecurityElement.Escape( clip[3] ) + "\" />" : "" ) +
                             "</media:group></entry>\n" );
            }
            feed.Append( "</feed>\n" );

            byte[] body = Encoding.UTF8.GetBytes( feed.ToString() );
            context.Response.ContentType = "application/atom+xml; charset=utf-8";
            context.Response.OutputStream.Write( body, 0, body.Length );
            context.Response.Close();
        }

        private static bool HoldsAll( string text, string[] words )
        {
            foreach ( string word in words )
            {
                if ( !text.ToLowerInvariant().Contains( word ) )
                    return false;
            }
            return true;
        }

        private List<string[]> m_catalog = new List<string[]>();
    }
}
