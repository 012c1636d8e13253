using System;
using System.Collections;
using System.Net.Sockets;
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
            AddOutputStream("S");
        }

        public override void GetValues(DSOutputStream stream, DSFilter dsFilter, long nItemPosition, ArrayList arrValues)
        {
            arrValues[0] = "hello world";
        }

        public override void StartPush_GetValue(DSOutputStream stream, DSFilter dsFilter, NetworkResponse nr)
        {
            if (!stream.HasStructure())
            {
                stream.AddAttribute("Name", "", AttributeType.AT_string);
            }
            while (SendValueToConsumer(stream, nr, GetValueAsString(stream, dsFilter, nr.m_bEncode)))
            {
                Thread.Sleep(200);
            }
        }
    }

    public class RelayTests
    {
        private static string StartRelay(RelayDataSource relay)
        {
            relay.InitHTTPServer(0, "127.0.0.1");
            return relay.GetURL();
        }

        // Hands the relay records as its input stream's collector does.
        private static void Feed(RelayDataSource relay, int nFrom, int nTo)
        {
            StreamStructure structure = new StreamStructure("Src");
            structure.AddAttribute("ID", "", AttributeType.AT_int);
            structure.AddAttribute("Name", "", AttributeType.AT_string);
            for (int i = nFrom; i <= nTo; i++)
            {
                StreamValue value = new StreamValue();
                value.m_arrAttributeValues.Add((long)i);
                value.m_arrAttributeValues.Add("n " + i);
                relay.OnReceiveData(relay.GetInputStream("In"), structure, value);
            }
        }

        private static string Item(int nID, string strName)
        {
            return "ID:" + nID + "\r\nName:" + strName + "\r\n\r\n";
        }

        private static string Base64(string strText)
        {
            return Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(strText));
        }

        [Fact]
        public void OwnServerPrintsItsURL()
        {
            string strURL = StartRelay(new RelayDataSource("Relay"));
            Assert.Matches(@"^http://127\.0\.0\.1:[1-9]\d*/Relay$", strURL);
            Assert.Equal("Relay\r\n\tinputs\r\n\t\tIn\r\n\toutputs\r\n\t\tOut\r\n", Http.Get(strURL));
        }

        [Fact]
        public void InputStreamCollectsAnotherDataSource()
        {
            string strURL = StartRelay(new RelayDataSource("Relay"));
            string strSource = Http.Base + "/Time/output/Time";
            Assert.Equal("OK", Http.Get(strURL + "/input/In/connection/add?URL=" + Uri.EscapeDataString(strSource)));
            Assert.Equal("OK", Http.Get(strURL + "/command/Start"));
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
            Assert.Equal("OK", Http.Get(strURL + "/input/In/connection/removeAll"));
        }

        [Fact]
        public void StoppedCollectorStartsAgain()
        {
            string strURL = StartRelay(new RelayDataSource("Relay"));
            Http.Get(strURL + "/input/In/connection/add?URL=" + Http.Base + "/Time/output/Time");
            for (int i = 1; i <= 3; i++)
            {
                Http.Get(strURL + "/command/Start");
                Http.WaitFor(() => long.Parse(Http.Get(strURL + "/output/Out/count")) >= i);
                Assert.True(long.Parse(Http.Get(strURL + "/output/Out/count")) >= i);
                Http.Get(strURL + "/command/Stop");
                Thread.Sleep(1500);
            }
        }

        [Fact]
        public void EmptyLayoutIsFetchedAgainAndStringsAreDecoded()
        {
            string strURL = StartRelay(new RelayDataSource("Relay"));
            string strSource = Http.StartDaemon(new LateDataSource()).GetListeningPort() + "/Late/output/S";
            Http.Get(strURL + "/input/In/connection/add?URL=http://127.0.0.1:" + strSource);
            Http.Get(strURL + "/command/Start");
            Http.WaitFor(() => Http.Get(strURL + "/output/Out/count") != "0");
            Assert.Equal("Name:" + Base64("hello world") + "\r\n\r\n", Http.Get(strURL + "/output/Out/item/0"));
            Assert.StartsWith("Name:hello world\r\n\r\n", Http.Get(strURL + "/output/Out/items?encode=false"));
            Http.Get(strURL + "/input/In/connection/removeAll");
        }

        [Fact]
        public void BufferedValuesArePulledByPosition()
        {
            RelayDataSource relay = new RelayDataSource("Relay");
            string strURL = StartRelay(relay) + "/output/Out";
            Feed(relay, 10, 14);
            Assert.Equal("5", Http.Get(strURL + "/count"));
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
            Assert.Equal(Item(1, "biAx"), Http.Get(strURL + "/items"));
            Assert.Equal(Item(1, "n 1"), Http.Get(strURL + "/items?encode=false"));
        }

        [Fact]
        public void EventsArePushedToConsumers()
        {
            RelayDataSource relay = new RelayDataSource("Relay");
            string strURL = StartRelay(relay);
            using (TcpClient client = Http.Connect(strURL, "GET /Relay/output/Out/stream HTTP/1.1\r\n\r\n"))
            {
                Http.WaitFor(() => Http.Get(strURL + "/output/Out/connection") != "\r\n");
                Assert.Equal("System.Net.Sockets.NetworkStream\r\n\r\n", Http.Get(strURL + "/output/Out/connection"));
                Feed(relay, 7, 7);
                string strReceived = Http.ReadRecords(client, 1);
                Assert.EndsWith("\r\n\r\n" + Item(7, Base64("n 7")), strReceived);
            }
        }
    }
}
