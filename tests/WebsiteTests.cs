/*
 * Builds pages directly with WebsiteCreator from the profiles in accounts, apart from the
 * service's own flow. The tests then check the HTML: which clips are linked, in what order, how
 * descriptions are shortened, and how many list items there are.
 */
using System.Text.RegularExpressions;
using System.Xml;
using PortablePersonality.Client;
using PortablePersonality.Protocol;
using Xunit;

namespace PortablePersonality.Tests
{
    public class WebsiteTests
    {
        private static string CreateWebsite( string accountName )
        {
            // Touching Host.Service runs Host's setup, so everything it starts, including the
            // VideoFeed, is running before a page is built.
            Assert.NotNull( Host.Service );
            XmlDocument xml = new XmlDocument();
            xml.Load( "accounts/" + accountName + ".xml" );
            WebsiteCreator creator = new WebsiteCreator();
            // Begin and End are called back to back, so EndCreateWebsite waits for the page text
            // and returns it.
            return creator.EndCreateWebsite( creator.BeginCreateWebsite( new MemoryProfile( accountName, xml ), null, accountName ) );
        }

        [Fact]
        public void Page_HoldsTheFirstClipOfEachSongFound_InTheProfilesOrder()
        {
            string page = CreateWebsite( "alice" );
            // Groups: 1 is the link, 2 the thumbnail, 3 the link text, 4 the title attribute, and
            // 5 the shown description.
            MatchCollection links = Regex.Matches( page, "<a href=\"([^\"]*)\"><img src=\"([^\"]*)\"[^>]*> ([^<]*)</a>\\s*<p title=\"([^\"]*)\">([^<]*)</p>" );
            Assert.Equal( 2, links.Count );
            Assert.Equal( "https://www.youtube.com/watch?v=nightowls01", links[0].Groups[1].Value );
            Assert.Equal( "https://i.ytimg.com/vi/nightowls01/default.jpg", links[0].Groups[2].Value );
            Assert.Equal( "The Night Owls - Paper Lanterns (Official Video)", links[0].Groups[3].Value );
            // Here the shown description is its first 48 characters followed by three dots.
            Assert.Equal( "The Night Owls play Paper Lanterns, the first si...", links[0].Groups[5].Value );
            Assert.Equal( "https://www.youtube.com/watch?v=maraquinn03", links[1].Groups[1].Value );
            // The second clip has an empty thumbnail src, and its short description is shown
            // whole.
            Assert.Equal( "", links[1].Groups[2].Value );
            Assert.Equal( "Live at the Harbour Hall.", links[1].Groups[5].Value );
        }

        [Fact]
        public void Page_HoldsFiveClipsAtMost_AndNoneForNoSongs()
        {
            // Five list items for bob's profile and none for carol's.
            Assert.Equal( 5, Regex.Matches( CreateWebsite( "bob" ), "<li>" ).Count );
            Assert.DoesNotContain( "<li>", CreateWebsite( "carol" ) );
        }
    }
}
