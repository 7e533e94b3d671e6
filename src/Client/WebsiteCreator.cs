/*
 * Builds an HTML page of YouTube videos for a music profile, either directly or on a thread-pool
 * thread. CreateWebsite parses the profile as a Winamp song list, runs a YouTube search per song
 * and feeds the collected videos into a template. BeginCreateWebsite wraps that call in a
 * CreateWebsiteAsyncResult that carries the profile in and the page out. EndCreateWebsite blocks
 * on the result's event, takes the page and disposes the result, so it can be called only once for
 * each Begin call. StoreFile writes a page or a stream to disk.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Google.GData.YouTube;
using PortablePersonality.Client.Winamp;
using PortablePersonality.Protocol;
using XTemplate;

namespace PortablePersonality.Client
{
    public class WebsiteCreator
    {
        public string CreateWebsite( MemoryProfile profile )
        {
            // Any failure, whether in parsing, the YouTube query or the template, is logged and
            // turns into an empty string, so callers get no exception from this method.
            try
            {



                WinampProfile wp = WinampProfile.Parse( profile.Xml );
                // Caps the page at five videos; the list's capacity matches that cap.
                int count = 5;
                List<YouTubeEntry> videoEntries = new List<YouTubeEntry>( count );


                // matching ...
                bool onlyMobile = false;
                WinampSong song = null;
                const int numRetrieve = 10;
                // Stops at whichever limit comes first: the songs run out or five videos are
                // collected. The break below keeps at most one video per song, so a list of 3
                // songs yields at most 3 entries.
                for ( int i = 0; wp.Songs.Count > i && videoEntries.Count < count; i++ )
                {
                    song = wp.Songs[i];
                    // send query & add first match
                    YouTubeFeed feed = YouTube.QueryVideoFeed( WinampSong.RemoveSpecialChars( song.TitleAndArtist ), numRetrieve, onlyMobile );
                    foreach ( YouTubeEntry youtube in feed.Entries )
                    {
                        if ( IsMatch( youtube, song, wp.Songs.ToArray() ) )
                        {
                            videoEntries.Add( youtube );
                            break;
                        }
                    }
                }

                // Page-wide values are set once; per-video values go into the "movies" loop, with
                // rows keyed by the index strings "0", "1" and so on.
                TemplateParser parser = new TemplateParser( Config.Instance.TemplateFile );
                parser.AddObject( "title", "P2 YouTube Service" );
                parser.AddObject( "service_title", "YouTube Music Service" );
                parser.AddObject( "img_height", "48" );
                parser.AddObject( "img_width", "65" );

                // fill fields
                int movieIndex = 0;
                foreach ( YouTubeEntry youtube in videoEntries )
                {
                    parser.AddFieldToLoop( "movies", movieIndex.ToString(), "link_src", youtube.MediaRssGroup.MediaRssPlayer.Url );
                    // A video without thumbnails simply gets no img_src field in its row.
                    if ( 0 < youtube.MediaRssGroup.MediaRssThumbnails.Count )
                    {
                        parser.AddFieldToLoop( "movies", movieIndex.ToString(), "img_src", youtube.MediaRssGroup.MediaRssThumbnails[0].Url );
                    }

                    parser.AddFieldToLoop( "movies", movieIndex.ToString(), "movie_title", youtube.MediaRssGroup.MediaRssTitle.Value );
                    parser.AddFieldToLoop( "movies", movieIndex.ToString(), "description", youtube.MediaRssGroup.MediaRssDescription.Value );
                    string shortDesc = youtube.MediaRssGroup.MediaRssDescription.Value;
                    // The short field cuts descriptions longer than 48 characters. A 60-character
                    // text becomes its first 48 characters plus "...", 51 in all; 48 or fewer
                    // characters pass unchanged.
                    if ( shortDesc.Length > 48 )
                    {
                        shortDesc = shortDesc.Substring( 0, 48 ) + "...";
                    }
                    parser.AddFieldToLoop( "movies", movieIndex.ToString(), "short_description", shortDesc );

                    movieIndex++;
                }

                string output = parser.Parse();

                return output;
            }
            catch ( Exception ex )
            {
                Config.Instance.LogError( ex.ToString() );
            }

            return "";
        }


        /// <summary>
        /// Returns at once; the work runs on a thread-pool thread, and the callback, if any, fires
        /// after the page is stored on the result.
        /// </summary>
        public IAsyncResult BeginCreateWebsite( MemoryProfile profile, AsyncCallback callback, object state )
        {
            CreateWebsiteAsyncResult result = new CreateWebsiteAsyncResult( profile, callback, state );
            ThreadPool.QueueUserWorkItem( new WaitCallback( CreateWebsiteThread ), result );
            return result;
        }

        public string EndCreateWebsite( IAsyncResult result )
        {
            if ( null == result )
                throw new ArgumentNullException( "result" );

            CreateWebsiteAsyncResult ar = result as CreateWebsiteAsyncResult;
            if ( null == ar )
                throw new ArgumentException( "", "result" );

            // Throws InvalidOperationException if this result was already ended, because Dispose
            // nulls its wait handle.
            ar.Validate();

            // Blocks until CreateWebsiteThread calls Complete; when called from the completion
            // callback, the event is already set, so it returns at once.
            ar.AsyncWaitHandle.WaitOne();

            string website = ar.Website;

            ar.Dispose();

            return website;
        }

        private void CreateWebsiteThread( Object state )
        {
            CreateWebsiteAsyncResult ar = state as CreateWebsiteAsyncResult;
            if ( null == ar )
                return;// fail silently ...

            try
            {
                // CreateWebsite catches its own errors, so Website ends up as either the page or
                // an empty string.
                ar.Website = CreateWebsite( ar.Profile );
            }
            finally
            {
                // Placed in finally so that a waiter in EndCreateWebsite is released even if the
                // work throws.
                ar.Complete();
            }
        }

        private bool IsMatch( YouTubeEntry youtube, WinampSong winamp, WinampSong[] otherSongs )
        {
            return true;
        }

        public void StoreFile( System.IO.Stream fileContent, string path )
        {
            // FileMode.Create replaces any existing file. The copy goes byte by byte from the
            // stream's current position to its end and tests Position against Length, so the
            // stream must support seeking.
            using ( System.IO.FileStream fileStream = new System.IO.FileStream( path, System.IO.FileMode.Create ) )
            {
                while ( fileContent.Position != fileContent.Length )
                    fileStream.WriteByte( (byte) fileContent.ReadByte() );
            }
        }

        public void StoreFile( string fileContent, string path )
        {
            // StreamWriter opened on a path replaces any existing file and writes UTF-8 by
            // default.
            using ( System.IO.StreamWriter sr = new System.IO.StreamWriter( path ) )
            {
                sr.Write( fileContent );
            }
        }
    }

    /// <summary>
    /// IAsyncResult whose completion is a manual-reset event. Complete signals it, Validate checks
    /// that it has not been disposed, and Dispose closes it and drops the state and callback.
    /// </summary>
    internal class AsyncResult : IDisposable, IAsyncResult
    {
        #region Constructors

        public AsyncResult( AsyncCallback callback, object state )
        {
            this.callback = callback;
            this.state = state;
            waitHandle = new System.Threading.ManualResetEvent( false );
        }

        #endregion

        #region Public Methods

        public void Complete()
        {
            try
            {
                // The event is set before the callback runs, so a callback that calls
                // EndCreateWebsite does not block. Exceptions from the callback are swallowed and
                // do not escape onto the worker thread.
                waitHandle.Set();

                if ( null != callback )
                    callback( this );
            }
            catch
            {
            }
        }

        /// <summary>
        /// The null check makes repeated Dispose calls harmless.
        /// </summary>
        public void Dispose()
        {
            if ( null != waitHandle )
            {
                waitHandle.Close();
                waitHandle = null;
                state = null;
                callback = null;
            }
        }

        public void Validate()
        {
            if ( null == waitHandle )
                throw new InvalidOperationException();
        }

        #endregion

        #region Properties

        public object AsyncState
        {
            get { return state; }
        }

        public ManualResetEvent AsyncWaitHandle
        {
            get { return waitHandle; }
        }

        #endregion

        #region IAsyncResult Members

        System.Threading.WaitHandle IAsyncResult.AsyncWaitHandle
        {
            get { return AsyncWaitHandle; }
        }

        /// <summary>
        /// The work is always queued to the thread pool and never run inline.
        /// </summary>
        public bool CompletedSynchronously
        {
            get { return false; }
        }

        public bool IsCompleted
        {
            // A zero-timeout wait tests the event without blocking.
            get { return waitHandle.WaitOne( 0, false ); }
        }

        #endregion

        #region Private Data Members

        private AsyncCallback callback = null;
        private object state = null;
        private ManualResetEvent waitHandle = null;

        #endregion
    }

    internal class CreateWebsiteAsyncResult : AsyncResult
    {
        #region Constructors

        internal CreateWebsiteAsyncResult( MemoryProfile profile, AsyncCallback callback, object state)
            : base( callback, state )
        {
            m_profile = profile;
        }

        #endregion

        #region Properties

        internal MemoryProfile Profile
        {
            get { return m_profile; }
        }

        internal string Website
        {
            get { return m_website; }
            set { m_website = value; }
        }

        #endregion

        #region Private Members

        private MemoryProfile m_profile = null;
        private string m_website = "";
        #endregion
    }
}
