using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using System.Globalization;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AnalyticsHelper.Tests
{
    /// <summary>
    /// Each test plays the game: it opens the pipe, runs the helper's entry point with the pipe's
    /// name and reads what landed in the S3 stand-in (stubs/s3.sh) and in Data/.
    /// </summary>
    public class JobTests
    {
        const string m_sBucketName = "analytics";
        /// <summary>
        /// J4 swaps the bucket name inside this string so that uploads fail.
        /// </summary>
        const string m_sStart = "{\"Command\":\"Start\",\"AccessID\":\"test\",\"SecretKey\":\"test\",\"RegionEndpoint\":\"us-east-1\",\"BucketName\":\"analytics\"}";
        const string m_sStop = "{\"Command\":\"Stop\"}";

        static readonly string m_sDataPath = Path.Combine(AppContext.BaseDirectory, "Data");
        static readonly string m_sUserIDPath = Path.Combine(AppContext.BaseDirectory, "User ID");
        static readonly AmazonS3Client m_S3Client = new("test", "test", RegionEndpoint.USEast1);

        /// <summary>
        /// xUnit builds a new instance for each test, so this reset runs before every test and
        /// stops settings or files leaking between tests.
        /// </summary>
        public JobTests()
        {
            WriteConfig("");
            ClearDataAndBucket();
        }

        static void ClearDataAndBucket()
        {
            // The Exists check is needed because Directory.Delete throws on a missing folder; true
            // deletes the contents too.
            if (Directory.Exists(m_sDataPath)) Directory.Delete(m_sDataPath, true);
            foreach (string sKey in ReadBucket().Keys)
                m_S3Client.DeleteObjectAsync(m_sBucketName, sKey).Wait();
        }

        static void WriteConfig(string sTags)
        {
            // sTags is raw XML placed between the Settings tags; an empty string gives an empty
            // Settings element.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "config.xml"), $"<Settings>{sTags}</Settings>");
        }

        static void RunHelper(params string[] aLines)
        {
            // The "N" format gives 32 hex digits with no hyphens, so several runs in one test each
            // get a fresh pipe name.
            string sPipeName = Guid.NewGuid().ToString("N");
            using NamedPipeServerStream oPipeServer = new(sPipeName, PipeDirection.Out);
            // The helper runs on a worker task because it reads the pipe while this thread writes
            // to it. The outer array is Invoke's argument list, and the inner string array is the
            // entry point's args.
            Task oHelper = Task.Run(() => typeof(DataManager).Assembly.EntryPoint!.Invoke(null, [new[] { sPipeName }]));

            oPipeServer.WaitForConnection();
            // Disposing the writer also closes the pipe stream, which is the helper's end of
            // input. A test that sends no Stop relies on this to act as the host closing the pipe.
            using (StreamWriter oWriter = new(oPipeServer, Encoding.Unicode))
                foreach (string sLine in aLines)
                    oWriter.WriteLine(sLine);

            // The 30-second limit turns a hung helper into a failed assertion instead of a stuck
            // test run.
            Assert.True(oHelper.Wait(TimeSpan.FromSeconds(30)), "the helper did not return");
        }

        static Dictionary<string, JsonObject> ReadBucket()
        {
            Dictionary<string, JsonObject> oObjects = [];
            ListObjectsV2Response oList = m_S3Client.ListObjectsV2Async(new() { BucketName = m_sBucketName }).Result;
            // The null coalescing covers a response that carries no object list, as for an empty
            // bucket.
            foreach (S3Object oObject in oList.S3Objects ?? [])
                using (GetObjectResponse oResponse = m_S3Client.GetObjectAsync(m_sBucketName, oObject.Key).Result)
                    oObjects[oObject.Key] = JsonNode.Parse(oResponse.ResponseStream)!.AsObject();
            return oObjects;
        }

        static string[] DataFiles() => Directory.GetFiles(m_sDataPath);

        [Fact]
        public void J1_NoArgumentReturnsAtOnce()
        {
            File.Delete(m_sUserIDPath);
            // With no pipe name, the entry point runs on this thread; the test checks that neither
            // Data/ nor a User ID file appears.
            typeof(DataManager).Assembly.EntryPoint!.Invoke(null, [Array.Empty<string>()]);

            Assert.False(Directory.Exists(m_sDataPath));
            Assert.False(File.Exists(m_sUserIDPath));
        }

        [Fact]
        public void J2_EventsAreFlattenedIntoOneFileUntilSend()
        {
            // Keys are expected to be joined by dots with array indices: "n":[[1,2],[3],4] gives
            // n.0.0=1, n.0.1=2, n.1.0=3 and n.2=4. Both event lines end up in the one object, and
            // the "not json" line leaves no trace in it.
            RunHelper(m_sStart,
                "{\"event\":\"start\",\"level\":{\"id\":3},\"items\":[\"sword\",\"shield\"],\"n\":[[1,2],[3],4],\"loot\":[{\"id\":7}]}",
                "{\"kills\":2,\"time\":93.0,\"id\":12345678901234567891,\"far\":1.0e20}",
                "not json",
                "{\"Command\":\"Send\"}",
                m_sStop);

            JsonObject oSent = ReadBucket().Values.Single(o => o.ContainsKey("event"));
            Assert.Equal(3, (int)oSent["level.id"]!);
            Assert.Equal("sword", (string)oSent["items.0"]!);
            Assert.Equal("shield", (string)oSent["items.1"]!);
            // Numbers keep their text form: 93.0 stays 93.0, the 20-digit id beyond long's range
            // stays exact, and 1.0e20 is written out in full with ".0".
            Assert.Equal(["93.0", "12345678901234567891", "100000000000000000000.0"], new[] { "time", "id", "far" }.Select(k => oSent[k]!.ToJsonString()));
            Assert.Equal(7, (int)oSent["loot.0.id"]!);
            Assert.Equal([1, 2, 3, 4], new[] { "n.0.0", "n.0.1", "n.1.0", "n.2" }.Select(k => (int)oSent[k]!));
            Assert.Equal(2, (int)oSent["kills"]!);
            Assert.True(oSent.ContainsKey("session-start") && oSent.ContainsKey("session-id") && oSent.ContainsKey("user-id"));
            // No session-end is present because this object was uploaded at Send, before Stop.
            Assert.DoesNotContain("session-end", oSent.Select(p => p.Key));
        }

        [Fact]
        public void J3_StartSendsFilesLeftByAnEarlierRun()
        {
            RunHelper("{\"event\":\"early\"}", m_sStop);
            string sLeftOver = Path.GetFileName(Assert.Single(DataFiles()));
            Assert.Empty(ReadBucket());

            RunHelper(m_sStart, m_sStop);

            // The leftover file is uploaded under its own file name as the key, and Data/ is then
            // empty.
            Assert.Equal("early", (string)ReadBucket()[sLeftOver]["event"]!);
            Assert.Empty(DataFiles());
        }

        [Fact]
        public void J4_SendBeforeStartKeepsTheFileAndSizeOrUnknownCommandSends()
        {
            RunHelper("{\"Command\":\"Send\"}", m_sStop);
            // Send before Start leaves two files in Data/ and uploads nothing.
            Assert.Equal(2, DataFiles().Length);
            Assert.Empty(ReadBucket());
            // An S3 error fails each upload the same way, and the helper goes on to the Stop.
            RunHelper(m_sStart.Replace("analytics", "missing"), "{\"Command\":\"Send\"}", m_sStop);
            Assert.Equal(4, DataFiles().Length);
            Directory.Delete(m_sDataPath, true);

            // The value is 1,000,001 characters long. It is followed by an unknown command, and
            // the bucket is expected to hold three objects.
            RunHelper(m_sStart,
                "{\"big\":\"" + new string('x', 1000001) + "\"}",
                "{\"event\":\"before-jump\"}",
                "{\"Command\":\"Jump\"}",
                m_sStop);

            Dictionary<string, JsonObject> oSent = ReadBucket();
            Assert.Equal(3, oSent.Count);
            Assert.DoesNotContain("session-end", oSent.Values.Single(o => o.ContainsKey("big")).Select(p => p.Key));
            Assert.DoesNotContain("session-end", oSent.Values.Single(o => o.ContainsKey("event")).Select(p => p.Key));
        }

        [Fact]
        public void J5_StopEndsTheSession()
        {
            // A machine in another time zone and calendar still writes UTC times.
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            // ClearCachedData makes the TZ change visible to TimeZoneInfo; th-TH formats dates in
            // the Thai Buddhist calendar.
            TimeZoneInfo.ClearCachedData();
            CultureInfo.CurrentCulture = new("th-TH");
            RunHelper(m_sStart, "{\"event\":\"quit\"}", m_sStop);
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Environment.SetEnvironmentVariable("TZ", null);
            TimeZoneInfo.ClearCachedData();

            JsonObject oLast = Assert.Single(ReadBucket().Values);
            Assert.Equal("quit", (string)oLast["event"]!);
            Assert.False((bool)oLast["unexpected-termination"]!);
            Assert.True(oLast.ContainsKey("session-end") && oLast.ContainsKey("session-duration"));
            // AdjustToUniversal converts the parsed time to UTC, so it can be compared with UtcNow
            // within one minute.
            DateTime dtEnd = DateTime.Parse((string)oLast["session-end"]!, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            Assert.InRange(DateTime.UtcNow - dtEnd, TimeSpan.Zero, TimeSpan.FromMinutes(1));
            Assert.Empty(DataFiles());
        }

        [Fact]
        public void J5_HostClosingThePipeEndsTheSessionUnexpectedly()
        {
            // No Stop is sent, so the pipe simply closes and the last object is expected to be
            // flagged unexpected-termination.
            RunHelper(m_sStart, "{\"event\":\"crash\"}");

            JsonObject oLast = Assert.Single(ReadBucket().Values);
            Assert.Equal("crash", (string)oLast["event"]!);
            Assert.True((bool)oLast["unexpected-termination"]!);
        }

        [Fact]
        public void J6_SettingsKeepPlainFilesOrSendNothing()
        {
            WriteConfig("<DisableEnc>true</DisableEnc><HoldFiles>true</HoldFiles><OverrideUserID>player-7</OverrideUserID>");
            RunHelper(m_sStart, "{\"event\":\"held\"}", m_sStop);

            // With DisableEnc the kept file parses directly as JSON, and OverrideUserID replaces
            // the stored ID.
            JsonObject oKept = JsonNode.Parse(File.ReadAllText(Assert.Single(DataFiles())))!.AsObject();
            Assert.Equal("player-7", (string)oKept["user-id"]!);
            Assert.Equal("held", (string)oKept["event"]!);

            ClearDataAndBucket();
            // With DisconnectAWS, nothing reaches the bucket and nothing is left in Data/.
            WriteConfig("<DisconnectAWS>true</DisconnectAWS>");
            RunHelper(m_sStart, "{\"event\":\"dropped\"}", m_sStop);

            Assert.Empty(ReadBucket());
            Assert.Empty(DataFiles());
        }

        [Fact]
        public void J7_UserIDIsStoredAndReused()
        {
            // Deleting the file forces the first run to create an ID, which the second run must
            // read back as UTF-16 and reuse.
            File.Delete(m_sUserIDPath);
            RunHelper(m_sStart, m_sStop);
            RunHelper(m_sStart, m_sStop);

            string sUserID = File.ReadAllText(m_sUserIDPath, Encoding.Unicode);
            Assert.True(Guid.TryParse(sUserID, out _));
            Dictionary<string, JsonObject> oSent = ReadBucket();
            Assert.Equal(2, oSent.Count);
            Assert.All(oSent.Values, o => Assert.Equal(sUserID, (string)o["user-id"]!));
        }
    }
}
