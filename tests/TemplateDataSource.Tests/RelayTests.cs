/*
 * Tests of the relay datasource. The relay runs its own HTTP server, collects records from another
 * datasource over its input connection, stores them, and serves them by position or pushes them to
 * stream consumers. Two small sources act as peers: one whose layout appears only when pushing
 * begins, and one that writes fixed text once. Feed calls OnReceiveData directly, so the relay
 * fills without any network source, while CollectRaw wires a relay to a raw source through the add
 * and Start URLs.
 */
using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DataSource;
using Relay;
using Xunit;

namespace TemplateDataSource.Tests
{
    // A source whose output stream gets its string attribute only once a consumer is pushed to.
    public class LateDataSource : DataSource.DataSource
    {
        public LateDataSource()
            : base("Late")
        {
            // The stream starts with no attributes, so its layout stays empty until a push adds
            // Name.
            AddOutputStream("S");
        }

        public override void GetValues(DSOutputStream stream, DSFilter dsFilter, long nItemPosition, ArrayList arrValues)
        {
            // Fills only the first slot, which is Name once that attribute exists.
            arrValues[0] = "hello world";
        }

        public override void StartPush_GetValue(DSOutputStream stream, DSFilter dsFilter, NetworkResponse nr)
        {
            // Added on the first push only, so later pushes reuse the same layout.
            if (!stream.HasStructure())
            {
                stream.AddAttribute("Name", "", AttributeType.AT_string);
            }
            // Sends the current value every 200 ms for as long as SendValueToConsumer returns
            // true.
            while (SendValueToConsumer(stream, nr, GetValueAsString(stream, dsFilter, nr.m_bEncode)))
            {
                Thread.Sleep(200);
            }
        }
    }

    // A source that sends its text once on the stream S, as it is, and ends.
    public class RawDataSource : DataSource.DataSource
    {
        /// <summary>
        /// Written to the consumer exactly as given, including leading blank lines and bare-LF
        /// separators.
        /// </summary>
        private string m_strRecords;

        public RawDataSource(string strRecords)
            : base("Raw")
        {
            m_strRecords = strRecords;
            DSOutputStream stream = AddOutputStream("S");
            stream.AddAttribute("ID", "", AttributeType.AT_int);
            stream.AddAttribute("Name", "", AttributeType.AT_string);
        }

        /// <summary>
        /// Leaves the values as passed in; only pushing is used.
        /// </summary>
        public override void GetValues(DSOutputStream stream, DSFilter dsFilter, long nItemPosition, ArrayList arrValues)
        {
        }

        public override void StartPush_GetValue(DSOutputStream stream, DSFilter dsFilter, NetworkResponse nr)
        {
            // Sends once and returns, so the server closes the push connection right after this
            // text.
            SendValueToConsumer(stream, nr, m_strRecords);
        }
    }

    public class RelayTests
    {
        private static string StartRelay(RelayDataSource relay)
        {
            // Port 0 on loopback; GetURL then gives the address with the bound port and the
            // datasource name.
            relay.InitHTTPServer(0, "127.0.0.1");
            return relay.GetURL();
        }

        // Hands the relay records as its input stream's collector does.
        private static void Feed(RelayDataSource relay, int nFrom, int nTo)
        {
            for (int i = nFrom; i <= nTo; i++)
            {
                // Each name is "n " plus its ID, so record i is expected as Item(i, Base64("n
                // i")).
                Feed(relay, i, "n " + i);
            }
        }

        private static void Feed(RelayDataSource relay, int nID, string strName)
        {
            StreamStructure structure = new StreamStructure("Src");
            structure.AddAttribute("ID", "", AttributeType.AT_int);
            structure.AddAttribute("Name", "", AttributeType.AT_string);
            StreamValue value = new StreamValue();
            value.m_arrAttributeValues.Add((long)nID);
            value.m_arrAttributeValues.Add(strName);
            // Calls the receive hook with a two-attribute layout; the relay copies that layout to
            // Out only with the first record.
            relay.OnReceiveData(relay.GetInputStream("In"), structure, value);
        }

        // Starts a relay that collects the text that a raw source sends, and returns the relay's URL.
        private static string CollectRaw(string strRecords)
        {
            string strURL = StartRelay(new RelayDataSource("Relay"));
            // Each call starts one more daemon on a free port, holding a new raw source.
            string strSource = "http://127.0.0.1:" + Http.StartDaemon(new RawDataSource(strRecords)).GetListeningPort() + "/Raw/output/S";
            Http.Get(strURL + "/input/In/connection/add?URL=" + strSource);
            // Start makes the relay's input open the source's stream and parse what arrives.
            Http.Get(strURL + "/command/Start");
            return strURL;
        }

        private static string Item(int nID, string strName)
        {
            // One record as the server writes it: two name:value lines and a blank line.
            return "ID:" + nID + "\r\nName:" + strName + "\r\n\r\n";
        }

        private static string Base64(string strText)
        {
            // Strings go out Base64-encoded unless encode=false, so the expected names are encoded
            // the same way.
            return Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(strText));
        }

        [Fact]
        public void OwnServerPrintsItsURL()
        {
            string strURL = StartRelay(new RelayDataSource("Relay"));
            // A port of 1 or more shows that the bound port replaced the requested 0.
            Assert.Matches(@"^http://127\.0\.0\.1:[1-9]\d*/Relay$", strURL);
            Assert.Equal("Relay\r\n\tinputs\r\n\t\tIn\r\n\toutputs\r\n\t\tOut\r\n", Http.Get(strURL));
        }

        [Fact]
        public void InputStreamCollectsAnotherDataSource()
        {
            string strURL = StartRelay(new RelayDataSource("Relay"));
            string strSource = Http.Base + "/Time/output/Time";
            // After Start, the input takes its layout from the source, so its struct then lists
            // Time's attributes under the input's own name.
            Assert.Equal("OK", Http.Get(strURL + "/input/In/connection/add?URL=" + Uri.EscapeDataString(strSource)));
            Assert.Equal("OK", Http.Get(strURL + "/command/Start"));
            // Count 2 takes a second pushed record, which Time sends about a second after the
            // first.
            Http.WaitFor(() => Http.Get(strURL + "/output/Out/count") == "2");
            Assert.Equal("In\r\n\tID:int\r\n\tHour:int\r\n\tMinutes:int\r\n\tSeconds:int\r\n", Http.Get(strURL + "/input/In/struct"));
            Assert.Equal(strSource + "\r\n\r\n", Http.Get(strURL + "/input/In/connection"));
            Assert.Matches("^" + Http.TimeRecord + "$", Http.Get(strURL + "/output/Out/item"));
            Assert.Equal("OK", Http.Get(strURL + "/input/In/connection/check"));
            Assert.Equal("OK", Http.Get(strURL + "/command/Pause"));
            Assert.Equal("OK", Http.Get(strURL + "/command/Stop"));
            // Once the last source is removed the input forgets its layout.
            Assert.Equal("OK", Http.Get(strURL + "/input/In/connection/remove?URL=" + strSource));
            Assert.Equal("In\r\n", Http.Get(strURL + "/input/In/struct"));
            Assert.Equal("\r\n", Http.Get(strURL + "/input/In/connection"));
            // removeAll on an input that is already empty still answers OK.
            Assert.Equal("OK", Http.Get(strURL + "/input/In/connection/removeAll"));
        }

        [Fact]
        public void StoppedCollectorStartsAgain()
        {
            string strURL = StartRelay(new RelayDataSource("Relay"));
            Http.Get(strURL + "/input/In/connection/add?URL=" + Http.Base + "/Time/output/Time");
            // Three start and stop rounds, each of which must bring at least one more record, so a
            // stopped collector starts again.
            for (int i = 1; i <= 3; i++)
            {
                Http.Get(strURL + "/command/Start");
                Http.WaitFor(() => long.Parse(Http.Get(strURL + "/output/Out/count")) >= i);
                Assert.True(long.Parse(Http.Get(strURL + "/output/Out/count")) >= i);
                Http.Get(strURL + "/command/Stop");
                // Gives the stop time to take effect before the next Start.
                Thread.Sleep(1500);
            }
        }

        [Fact]
        public void PausedCollectorStartsAgainWithOneReader()
        {
            string strURL = StartRelay(new RelayDataSource("Relay"));
            Http.Get(strURL + "/input/In/connection/add?URL=" + Http.Base + "/Time/output/Time");
            Http.Get(strURL + "/command/Start");
            Http.WaitFor(() => Http.Get(strURL + "/output/Out/count") != "0");
            Http.Get(strURL + "/command/Pause");
            Http.Get(strURL + "/command/Start");
            Thread.Sleep(1500);
            long nBefore = long.Parse(Http.Get(strURL + "/output/Out/count"));
            Thread.Sleep(3000);
            // Time sends one record a second, so two readers would bring about six.
            Assert.InRange(long.Parse(Http.Get(strURL + "/output/Out/count")) - nBefore, 1, 4);
            Http.Get(strURL + "/input/In/connection/removeAll");
        }

        [Fact]
        public void RecordsAreCutAtEitherBlankLineAndLeadingBlankLinesSkipped()
        {
            // Two leading CRLF pairs are skipped, and the records end at a bare "\n\n"; a record
            // with only an ID still counts.
            string strURL = CollectRaw("\r\n\r\nID:1\n\nID:2\n\n");
            Http.WaitFor(() => Http.Get(strURL + "/output/Out/count") == "2");
            Assert.Equal("2", Http.Get(strURL + "/output/Out/count"));
            // Position 1 is the second record stored; positions count from the oldest.
            Assert.StartsWith("ID:2\r\n", Http.Get(strURL + "/output/Out/item/1"));
        }

        [Fact]
        public void FailingCollectorIsReported()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // The Name value cannot be read as Base64, the form strings take on the wire, so
                // the collector's run fails and it prints the source URL with "failed: ".
                string strURL = CollectRaw("ID:1\r\nName:%%%\r\n\r\n");
                Http.WaitFor(() => output.ToString().Contains("/Raw/output/S failed: "));
                Assert.Contains("/Raw/output/S failed: ", output.ToString());
                // A failed run lets its connection go and can be started again.
                for (int i = 2; i <= 3; i++)
                {
                    Http.Get(strURL + "/command/Start");
                    // Each new Start runs and fails once more, so the failure lines grow by one
                    // per Start.
                    Http.WaitFor(() => Http.CountOf(output.ToString(), "/Raw/output/S failed: ") == i);
                    Assert.Equal(i, Http.CountOf(output.ToString(), "/Raw/output/S failed: "));
                }
            }
            finally
            {
                // Restored in finally, so that a failed assert does not leave other tests writing
                // into this buffer.
                Console.SetOut(console);
            }
        }

        [Fact]
        public void EmptyLayoutIsFetchedAgainAndStringsAreDecoded()
        {
            string strURL = StartRelay(new RelayDataSource("Relay"));
            // Late's layout is still empty when the relay first asks for it, so the relay has to
            // fetch it again once records arrive.
            string strSource = Http.StartDaemon(new LateDataSource()).GetListeningPort() + "/Late/output/S";
            Http.Get(strURL + "/input/In/connection/add?URL=http://127.0.0.1:" + strSource);
            Http.Get(strURL + "/command/Start");
            Http.WaitFor(() => Http.Get(strURL + "/output/Out/count") != "0");
            // The relay stores the decoded text and encodes it again for the default output.
            Assert.Equal("Name:" + Base64("hello world") + "\r\n\r\n", Http.Get(strURL + "/output/Out/item/0"));
            // StartsWith, because Late keeps pushing every 200 ms and more records may be stored
            // by now.
            Assert.StartsWith("Name:hello world\r\n\r\n", Http.Get(strURL + "/output/Out/items?encode=false"));
            Http.Get(strURL + "/input/In/connection/removeAll");
        }

        [Fact]
        public void BufferedValuesArePulledByPosition()
        {
            RelayDataSource relay = new RelayDataSource("Relay");
            string strURL = StartRelay(relay) + "/output/Out";
            // Five records, IDs 10 to 14.
            Feed(relay, 10, 14);
            Assert.Equal("5", Http.Get(strURL + "/count"));
            // /item gives the newest record, /item/n counts from the oldest, /items/3 gives the
            // newest three with the newest first, and /items with no count gives all five.
            Assert.Equal(Item(14, Base64("n 14")), Http.Get(strURL + "/item"));
            Assert.Equal(Item(10, Base64("n 10")), Http.Get(strURL + "/item/0"));
            Assert.Equal(Item(11, Base64("n 11")), Http.Get(strURL + "/item/1"));
            Assert.Equal(Item(14, Base64("n 14")) + Item(13, Base64("n 13")) + Item(12, Base64("n 12")), Http.Get(strURL + "/items/3"));
            Assert.Equal(Http.Get(strURL + "/items/5"), Http.Get(strURL + "/items"));
        }

        [Fact]
        public void StringsAreBase64UnlessEncodeIsFalse()
        {
            RelayDataSource relay = new RelayDataSource("Relay");
            string strURL = StartRelay(relay) + "/output/Out";
            Feed(relay, 1, 1);
            // "biAx" is the encoded form of "n 1", the name Feed gives ID 1.
            Assert.Equal(Item(1, "biAx"), Http.Get(strURL + "/items"));
            Assert.Equal(Item(1, "n 1"), Http.Get(strURL + "/items?encode=false"));
        }

        [Fact]
        public void EventsArePushedToConsumers()
        {
            RelayDataSource relay = new RelayDataSource("Relay");
            string strURL = StartRelay(relay);
            // The request has no Host header, and the server does not ask for one.
            using (TcpClient client = Http.Connect(strURL, "GET /Relay/output/Out/stream HTTP/1.1\r\n\r\n"))
            {
                // Waits until the push connection is listed as a consumer; the listing shows the
                // stream's type name.
                Http.WaitFor(() => Http.Get(strURL + "/output/Out/connection") != "\r\n");
                Assert.Equal("System.Net.Sockets.NetworkStream\r\n\r\n", Http.Get(strURL + "/output/Out/connection"));
                Feed(relay, 7, 7);
                string strReceived = Http.ReadRecords(client, 1);
                // EndsWith, because the response header comes before the record.
                Assert.EndsWith("\r\n\r\n" + Item(7, Base64("n 7")), strReceived);
            }
        }

        [Fact]
        public void ValuePushedWhileAnotherIsWrittenIsSentNext()
        {
            RelayDataSource relay = new RelayDataSource("Relay");
            string strURL = StartRelay(relay);
            // A small window keeps the server in the write of a large record until it is read.
            using (TcpClient client = Http.Connect(strURL, "GET /Relay/output/Out/stream HTTP/1.1\r\n\r\n", 4096))
            {
                Http.WaitFor(() => Http.Get(strURL + "/output/Out/connection") != "\r\n");
                // A name of 6,000,000 characters, about 8,000,000 in Base64, keeps the first push
                // writing while the second record is fed.
                Feed(relay, 1, new string('x', 6000000));
                string strTail = "";
                byte[] buffer = new byte[65536];
                // Reads until "Name:" arrives, so the server is known to be inside the large
                // write.
                for (int n; !strTail.Contains("Name:") && (n = client.GetStream().Read(buffer, 0, buffer.Length)) > 0; )
                {
                    strTail += Encoding.ASCII.GetString(buffer, 0, n);
                }
                // Fed while the large write is still going; it must reach the client after it.
                Feed(relay, 2, "n 2");
                string strLast = Item(2, Base64("n 2"));
                for (int n; !strTail.EndsWith(strLast) && (n = client.GetStream().Read(buffer, 0, buffer.Length)) > 0; )
                {
                    strTail += Encoding.ASCII.GetString(buffer, 0, n);
                    // Keeps only the last 200 characters, enough to hold the expected record
                    // without holding the whole large value.
                    strTail = strTail.Substring(Math.Max(0, strTail.Length - 200));
                }
                // The small record arrives last, after all of the large one.
                Assert.EndsWith(strLast, strTail);
            }
        }
    }
}
