using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DVDIDInfoStandIn;
using elnoTo.Agents;
using elnoTo.Common;
using elnoTo.Tagging;
using elnoTo.WCF;
using TagChimpStandIn;
using TagServicesListStandIn;
using TheTVDBStandIn;
using TMDbStandIn;
using Xunit;

namespace elnoTo.Tests
{
    /// <summary>
    /// The tag service stand-ins on this machine, and the shipped TagServices.xml, pointed at them, served by the list
    /// stand-in; the program's TagWriterAgent loads it.
    /// </summary>
    public class TagServicesFixture : IDisposable
    {
        /// <summary>
        /// A new GUID per fixture keeps each run's TagServices.xml and test videos apart from those
        /// of earlier runs.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "elnoTo.Tagging." + Guid.NewGuid().ToString("N"));
        private readonly List<IDisposable> servers = new List<IDisposable>();

        public TagServicesFixture()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            string tmdb = Prefix("3/"), tagChimp = Prefix("ape/"), tvdb = Prefix(""), dvdid = Prefix(""), list = Prefix("KeyValue/");
            servers.Add(new TMDbServer(tmdb, Path.Combine(bin, "TMDb.records.json"), "tmdbkey"));
            servers.Add(new TheTVDBServer(tvdb, Path.Combine(bin, "TheTVDB.records.xml"), "tvdbkey"));
            servers.Add(new TagChimpServer(tagChimp, Path.Combine(bin, "TagChimp.records.xml"), "chimpkey"));
            servers.Add(new DVDIDInfoServer(dvdid, Path.Combine(bin, "DVDIDInfo.records.xml"), "dvdkey"));
            Directory.CreateDirectory(Folder);
            string xml = File.ReadAllText(Path.Combine(bin, "Settings", "TagServices.xml"))
                .Replace("Token=\"\" Priority=\"1\"", "Token=\"tmdbkey\" Priority=\"1\"").Replace("https://api.themoviedb.org/3/", tmdb)
                .Replace("Token=\"\" Priority=\"2\"", "Token=\"chimpkey\" Priority=\"2\"").Replace("https://www.tagchimp.com/ape/", tagChimp)
                .Replace("Token=\"\" Priority=\"3\"", "Token=\"tvdbkey\" Priority=\"3\"").Replace("https://thetvdb.com/", tvdb)
                .Replace("Token=\"\" Priority=\"4\"", "Token=\"dvdkey\" Priority=\"4\"").Replace("http://www.dvdid.info/", dvdid);
            File.WriteAllText(Path.Combine(Folder, "TagServices.xml"), xml);
            servers.Add(new TagServicesListServer(list, Folder));
            // The program finds the list through this variable; Dispose clears it.
            Environment.SetEnvironmentVariable("ELNOTO_TAGSERVICES_URL", list);
        }

        private static string Prefix(string path)
        {
            return "http://127.0.0.1:" + Utils.GetRandomUnusedPort() + "/" + path;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("ELNOTO_TAGSERVICES_URL", null);
            servers.ForEach(s => s.Dispose());
        }
    }

    /// <summary>
    /// xUnit runs the classes of one collection one after another and gives them the same
    /// ProgramFixture, so changes to ServerState here never overlap another test.
    /// </summary>
    [Collection("Program")]
    public class TaggingTests : IClassFixture<TagServicesFixture>
    {
        private readonly ProgramFixture program;
        private readonly TagServicesFixture services;

        /// <summary>
        /// xUnit builds the class again for every test, so the list is refreshed before each one.
        /// </summary>
        public TaggingTests(ProgramFixture program, TagServicesFixture services)
        {
            this.program = program;
            this.services = services;
            // the daily refresh of the tag services agent
            PastLicence.PerformTask<TagWriterAgent>();
        }

        [Fact]
        public void TheServicesAndLanguagesAreThoseOfTheDownloadedListWhichIsKeptForWhenTheServerIsAway()
        {
            WCFConnector connector = program.Connect(false);
            List<TagService> list = connector.wcfClient.GetTaggingServices();
            // This is the order of Priority 1 to 4 given in the fixture.
            Assert.Equal(new[] { "TMDb3", "TagChimp", "TTVDb", "DVDIDInfo" }, list.Select(s => s.ServiceName));
            Assert.All(list, s => Assert.True(s.Active));
            Assert.Equal("The Movie Database", list[0].Name);
            Assert.Equal(new[] { "Dutch", "English", "French", "German", "Spanish" }, connector.wcfClient.GetTaggingLanguages().Select(l => l.EnglishName));
            connector.Close();
            // This is checked after the connection is closed: the downloaded list stays on disk in
            // the data folder.
            Assert.True(File.Exists(Path.Combine(program.DataFolder, "Settings", "TagServices.xml")));
        }

        [Fact]
        public void AMovieIsFoundByATitleWordAndATitleThatMatchesNothingFindsNothingWithoutError()
        {
            WCFConnector connector = program.Connect(false);
            SearchMetadataResponse found = connector.wcfClient.SearchMovieMetadata("matrix", "en");
            Assert.Equal("", found.ErrorMessage);
            // Single fails unless TMDb3 gives exactly one film for this word.
            MovieMetadata movie = (MovieMetadata)found.Tracks.Single(t => t.Source == "TMDb3");
            Assert.Equal("The Matrix", movie.Title);
            Assert.Equal("Action", movie.Genre);
            Assert.Equal("Lana Wachowski", movie.Directors);
            Assert.Equal("R", movie.Rating);
            Assert.Equal("Action & Adventure", ((MovieMetadata)found.Tracks.Single(t => t.Source == "TagChimp")).Genre);
            // TagChimp answers the two films in one document: each of them is found
            Assert.Equal(new[] { "Alien", "Alien Resurrection" }, connector.wcfClient.SearchMovieMetadata("alien", "en").Tracks.Select(t => t.Title));

            // No record holds this title: the result is an empty track list and an empty error
            // message, not an error.
            SearchMetadataResponse none = connector.wcfClient.SearchMovieMetadata("Zyzzyva", "en");
            Assert.Empty(none.Tracks);
            Assert.Equal("", none.ErrorMessage);
            connector.Close();
        }

        [Fact]
        public void AnEpisodeIsFoundBySeriesSeasonAndEpisode()
        {
            WCFConnector connector = program.Connect(false);
            // These arguments come back as Season "1" and Episode "2", so the episode number comes
            // before the season.
            SearchMetadataResponse found = connector.wcfClient.SearchTVMetadata("Friends", "", 2, 1, "en", 0);
            MovieMetadata episode = (MovieMetadata)found.Tracks.Single(t => t.Source == "TTVDb");
            Assert.Equal("The One with the Sonogram at the End", episode.Title);
            Assert.Equal("Friends", episode.Show);
            Assert.Equal("1", episode.Season);
            Assert.Equal("2", episode.Episode);
            Assert.Equal("Comedy", episode.Genre);
            connector.Close();
        }

        [Fact]
        public void AServiceThatDoesNotAnswerIsReportedAndTheOthersStillAnswer()
        {
            // TheTVDB's address answers nothing
            WCFConnector connector = program.Connect(false);
            // This is the live service object shared by all tests, so the finally block puts the
            // address back.
            TagService tvdb = ServerState.Tagger.TagServices.Single(s => s.ServiceName == "TTVDb");
            string root = tvdb.RootURL;
            tvdb.RootURL = "http://127.0.0.1:9/";
            try
            {
                SearchMetadataResponse found = connector.wcfClient.SearchTVMetadata("Friends", "", 1, 1, "en", 0);
                // A failing service is named in the error message as its ServiceName followed by
                // ": ".
                Assert.Contains("TTVDb: ", found.ErrorMessage);
                Assert.True(ServerState.Tagger.TagServices.Single(s => s.ServiceName == "TTVDb").Faulted);
                Assert.Equal("The One Where Monica Gets a Roommate", found.Tracks.Single(t => t.Source == "TagChimp").Title);
            }
            finally
            {
                tvdb.RootURL = root;
                // This runs after the address is restored, so the Faulted flag set above is
                // cleared for later tests.
                connector.wcfClient.ResetTaggingServices();
                connector.Close();
            }
        }

        [Fact]
        public void AutoTagMovieWritesTheFoundTagsAndArtworkIntoTheFile()
        {
            string file = MakeVideo("The.Matrix.1999.720p.mp4");
            WCFConnector connector = program.Connect(false);
            // The name is given in file style with the year and "720p"; the test expects the
            // title, year and HD flag read back from the file.
            CachedFile tagged = connector.wcfClient.AutoTagMovie(new CachedFile { Filename = file, Name = "The.Matrix.1999.720p", VideoKind = VideoKinds.Movie }, "", "en");
            Assert.Equal("TMDb3", tagged.TaggedBy);

            CachedFile read = connector.wcfClient.GetTagsFromFile(new CachedFile { Filename = file });
            Assert.Equal("The Matrix", read.Name);
            Assert.Equal("Action", read.Genre);
            Assert.StartsWith("A computer hacker learns", read.Description);
            Assert.Equal(1999, read.Year);
            Assert.True(read.HD);
            Assert.Equal("R", read.ContentRating);
            Assert.Equal("Lana Wachowski", read.Directors);
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, read.Artwork.Take(2));
            connector.Close();
        }

        [Fact]
        public void AutoTagTVWritesTheFoundEpisodeAlsoWhenItsSeasonOrEpisodeIsNoNumber()
        {
            // TagChimp's episodes: The Stakeout of season UNKNOWN, and the Pilot of The Office without an episode number
            string stakeout = MakeVideo("Seinfeld.mp4"), pilot = MakeVideo("The.Office.mp4");
            WCFConnector connector = program.Connect(false);
            CachedFile tagged = connector.wcfClient.AutoTagTV(new CachedFile { Filename = stakeout, Name = "Seinfeld", Programme = "Seinfeld", EpisodeNumber = 2, VideoKind = VideoKinds.TV }, "", 0, "en");
            Assert.Equal("TagChimp", tagged.TaggedBy);
            CachedFile read = connector.wcfClient.GetTagsFromFile(new CachedFile { Filename = stakeout });
            Assert.Equal("The Stakeout", read.Name);
            Assert.Equal("Comedy", read.Genre);

            tagged = connector.wcfClient.AutoTagTV(new CachedFile { Filename = pilot, Name = "The Office", Programme = "The Office", SeriesNumber = 1, VideoKind = VideoKinds.TV }, "", 0, "en");
            Assert.Equal("TagChimp", tagged.TaggedBy);
            Assert.Equal("Pilot", connector.wcfClient.GetTagsFromFile(new CachedFile { Filename = pilot }).Name);
            connector.Close();
        }

        /// <summary>A second of 720p video, made by ffmpeg in the services' folder.</summary>
        private string MakeVideo(string name)
        {
            string file = Path.Combine(services.Folder, name);
            // -y overwrites a file left by an earlier run. The path is quoted because the temp
            // folder may contain spaces. ffmpeg must be on the PATH. The output is 10 frames: 10
            // per second for 1 second.
            using (Process ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", "-loglevel error -y -f lavfi -i testsrc=size=1280x720:rate=10 -t 1 -c:v mpeg4 \"" + file + "\"") { UseShellExecute = false }))
            {
                // There is no timeout, so this blocks as long as ffmpeg runs.
                ffmpeg.WaitForExit();
            }
            return file;
        }

        [Fact]
        public void ADiscIsFoundByItsDvdId()
        {
            // This is called on the tagger in this process, with no WCF connection. The all-zero
            // id must find nothing rather than fail.
            SearchMetadataResponse found = ServerState.Tagger.SearchByDvdId("8A2F3C1D|0B7E5D42", 1);
            Assert.Equal("The Matrix", found.Tracks.Single().Title);
            Assert.Empty(ServerState.Tagger.SearchByDvdId("00000000|00000000", 1).Tracks);
        }
    }
}
