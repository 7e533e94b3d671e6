/*
 * Runs one YouTube video search through the Google Data client and returns the resulting Atom
 * feed. The caller sets the search text, the result count and whether to return only mobile
 * content; each call builds a new YouTubeService.
 */
using Google.GData.YouTube;

namespace PortablePersonality.Client
{
    static class YouTube
    {
        public static YouTubeFeed QueryVideoFeed( string searchString, int numberToRetrieve, bool bMobileContentOnly )
        {
            YouTubeFeedQuery feedQuery = new YouTubeFeedQuery( YouTubeFeedType.Videos );
            feedQuery.FeedFormat = Google.GData.Client.AlternativeFormat.Atom;
            feedQuery.SearchString = searchString;
            feedQuery.NumberToRetrieve = numberToRetrieve;
            feedQuery.MobileContentOnly = bMobileContentOnly;

            YouTubeService ys = new YouTubeService( "P2 YouTube Service" );
            YouTubeFeed ytFeed = ys.Query( feedQuery );

            return ytFeed;
        }
    }

}
