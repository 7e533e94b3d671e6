// Stand-in for the GData YouTube client library, which no registry serves: only the members that
// YouTube.cs calls. It asks the video-search feed at localhost:8001 (stubs/YouTubeFeed stands in
// for YouTube's) over HTTP and parses each Atom entry's media:group.
using System;
using System.Collections.Generic;
using System.Net;
using System.Xml;
using Google.GData.Client;

namespace Google.GData.Client
{
    public enum AlternativeFormat
    {
        Atom
    }
}

namespace Google.GData.YouTube
{
    public enum YouTubeFeedType
    {
        Videos
    }

    public class YouTubeFeedQuery
    {
        public YouTubeFeedQuery( YouTubeFeedType feedType )
        {
            m_baseUri = "http://localhost:8001/feeds/api/" + feedType.ToString().ToLowerInvariant();
        }

        public AlternativeFormat FeedFormat { get; set; }
        public string SearchString { get; set; }
        public int NumberToRetrieve { get; set; }
        public bool MobileContentOnly { get; set; }

        public Uri Uri
        {
            get
            {
                return new Uri( m_baseUri + "?q=" + Uri.EscapeDataString( SearchString ) +
                                "&max-results=" + NumberToRetrieve + "&alt=" + FeedFormat.ToString().ToLowerInvariant() +
                                ( MobileContentOnly ? "&format=6" : "" ) );
            }
        }

        private string m_baseUri;
    }

    public class YouTubeService
    {
        /// <summary>
        /// This stub ignores the application name, unlike the GData library, whose services send it
        /// to identify the client in their requests.
        /// </summary>
        public YouTubeService( string applicationName )
        {
        }

        public YouTubeFeed Query( YouTubeFeedQuery query )
        {
            WebClient client = new WebClient();
            client.Encoding = System.Text.Encoding.UTF8;
            XmlDocument feed = new XmlDocument();
            feed.LoadXml( client.DownloadString( query.Uri ) );
            return new YouTubeFeed( feed );
        }
    }

    public class YouTubeFeed
    {
        internal YouTubeFeed( XmlDocument feed )
        {
            XmlNamespaceManager ns = new XmlNamespaceManager( feed.NameTable );
            ns.AddNamespace( "atom", "http://www.w3.org/2005/Atom" );
            ns.AddNamespace( "media", "http://search.yahoo.com/mrss/" );
            foreach ( XmlNode group in feed.SelectNodes( "/atom:feed/atom:entry/media:group", ns ) )
            {
                MediaGroup mediaGroup = new MediaGroup();
                mediaGroup.MediaRssTitle = new MediaText( group.SelectSingleNode( "media:title", ns ) );
                mediaGroup.MediaRssDescription = new MediaText( group.SelectSingleNode( "media:description", ns ) );
                mediaGroup.MediaRssPlayer = new MediaLink( (XmlElement) group.SelectSingleNode( "media:player", ns ) );
                foreach ( XmlElement thumbnail in group.SelectNodes( "media:thumbnail", ns ) )
                    mediaGroup.MediaRssThumbnails.Add( new MediaLink( thumbnail ) );
                Entries.Add( new YouTubeEntry( mediaGroup ) );
            }
        }

        public List<YouTubeEntry> Entries = new List<YouTubeEntry>();
    }

    public class YouTubeEntry
    {
        internal YouTubeEntry( MediaGroup mediaGroup )
        {
            MediaRssGroup = mediaGroup;
        }

        public MediaGroup MediaRssGroup { get; private set; }
    }

    public class MediaGroup
    {
        public MediaText MediaRssTitle { get; internal set; }
        public MediaText MediaRssDescription { get; internal set; }
        public MediaLink MediaRssPlayer { get; internal set; }
        public List<MediaLink> MediaRssThumbnails = new List<MediaLink>();
    }

    public class MediaText
    {
        internal MediaText( XmlNode node )
        {
            Value = null == node ? "" : node.InnerText;
        }

        public string Value { get; private set; }
    }

    public class MediaLink
    {
        internal MediaLink( XmlElement element )
        {
            Url = null == element ? "" : element.GetAttribute( "url" );
        }

        public string Url { get; private set; }
    }
}
