/*
 * Shared fixtures for the tests. ProbeDataSource is a Time datasource that records the properties
 * and commands it receives and answers one service. The static Http class starts one daemon on a
 * free loopback port on first use and offers GET, POST, raw TCP and record-reading helpers. Its
 * static fields are built in order, Probe before Daemon before Base, because each one uses the one
 * before it.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DataSource;
using TemplateDataSource;

namespace TemplateDataSource.Tests
{
    // The Time data source with what the tests need to see: the properties and commands it was
    // handed, and one service.
    public class ProbeDataSource : DataSource_Time
    {
        /// <summary>
        /// Null until setProperties is called; it then holds the table that was passed in.
        /// </summary>
        public Hashtable m_htProperties;
        /// <summary>
        /// One entry per command, in call order, so a test can compare the whole sequence.
        /// </summary>
        public ArrayList m_arrCalls = new ArrayList();

        public ProbeDataSource(string strName)
            : base(strName)
        {
            DSService service = new DSService();
            service.m_strName = "Echo";
            service.m_strDescription = "Answers its argument";
            service.AddInputParameter("a", AttributeType.AT_int, "1", "0", "9", "1");
            service.AddOutputParameter("b", AttributeType.AT_string, "", "", "", "");
            AddService(service);
        }

        public override void SetProperties(Hashtable hashTable) { m_htProperties = hashTable; }
        public override void OnStart(NetworkResponse nr) { m_arrCalls.Add("Start"); }
        public override void OnStop(NetworkResponse nr) { m_arrCalls.Add("Stop"); }
        public override void OnPause(NetworkResponse nr) { m_arrCalls.Add("Pause"); }
        public override void OnDelete() { m_arrCalls.Add("Delete"); }

        public override string ExecuteService(DSService service, Hashtable htParams)
        {
            // E.g. "Echo:5" for a=5; a missing parameter yields "Echo:", since the Hashtable gives
            // null.
            return service.m_strName + ":" + htParams["a"];
        }
    }

    public static class Http
    {
        // The program's daemon on a free port, with Time joined as Program joins it, and a probe.
        public static readonly ProbeDataSource Probe = new ProbeDataSource("Probe");
        /// <summary>
        /// Time and the probe share this one daemon, so tests in every class talk to the same
        /// server and see each other's state, such as the probe's call list.
        /// </summary>
        public static readonly DataSourceHTTPDaemon Daemon = StartDaemon(new DataSource_Time("Time"), Probe);
        /// <summary>
        /// The port is read only after StartDaemon has started the daemon, so this is the bound
        /// port and not 0.
        /// </summary>
        public static readonly string Base = "http://127.0.0.1:" + Daemon.GetListeningPort();
        // One record of the Time stream; the groups are the hour, minutes and seconds.
        public const string TimeRecord = @"ID:\d+\r\nHour:(\d+)\r\nMinutes:(\d+)\r\nSeconds:(\d+)\r\n\r\n";

        public static DataSourceHTTPDaemon StartDaemon(params DataSource.DataSource[] arrDataSources)
        {
            // Port 0 on loopback gives each call its own free port, so several daemons can run
            // side by side.
            DataSourceHTTPDaemon daemon = new DataSourceHTTPDaemon(0, "127.0.0.1");
            foreach (DataSource.DataSource ds in arrDataSources)
            {
                daemon.AddDataSource(ds);
            }
            daemon.Start();
            return daemon;
        }

        public static string Get(string strURL)
        {
            using (WebClient client = new WebClient())
            {
                // A new WebClient per call; a status outside the success range makes it throw, so
                // the tests that expect "Unknown request!" also show that text comes with a
                // success status.
                return client.DownloadString(strURL);
            }
        }

        public static string Post(string strURL, string strBody)
        {
            using (WebClient client = new WebClient())
            {
                return client.UploadString(strURL, strBody);
            }
        }

        // Sends the bytes as they are and reads the answer until the server closes.
        public static string Raw(string strURL, string strRequest)
        {
            using (TcpClient client = Connect(strURL, strRequest))
            {
                byte[] buffer = new byte[65536];
                StringBuilder sb = new StringBuilder();
                int n;
                // Ends only when Read returns 0, which depends on the server closing the
                // connection, as it does after each non-push response.
                while ((n = client.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                {
                    sb.Append(Encoding.ASCII.GetString(buffer, 0, n));
                }
                return sb.ToString();
            }
        }

        // A receive buffer size above 0 is set before the client connects.
        public static TcpClient Connect(string strURL, string strRequest, int nReceiveBufferSize = 0)
        {
            TcpClient client = new TcpClient();
            if (nReceiveBufferSize > 0)
            {
                client.ReceiveBufferSize = nReceiveBufferSize;
            }
            client.Connect("127.0.0.1", new Uri(strURL).Port);
            // Reads time out after ten seconds, so a test waiting on a silent server fails instead
            // of hanging.
            client.ReceiveTimeout = 10000;
            byte[] bRequest = Encoding.ASCII.GetBytes(strRequest);
            client.GetStream().Write(bRequest, 0, bRequest.Length);
            return client;
        }

        // Reads until the text holds the wanted number of blank-line separated records.
        public static string ReadRecords(TcpClient client, int nRecords)
        {
            string strReceived = "";
            byte[] buffer = new byte[4096];
            // The HTTP header also ends in a blank line, so one more separator than records is
            // needed; for 2 records it waits for three "\r\n\r\n".
            while (CountOf(strReceived, "\r\n\r\n") < nRecords + 1)
            {
                int n = client.GetStream().Read(buffer, 0, buffer.Length);
                // A closed connection ends the wait early with what has arrived so far.
                if (n <= 0)
                {
                    break;
                }
                strReceived += Encoding.ASCII.GetString(buffer, 0, n);
            }
            return strReceived;
        }

        public static int CountOf(string strText, string strPart)
        {
            int nCount = 0;
            // Searches again from one past each hit, so overlapping hits count: "\r\n\r\n\r\n"
            // holds two.
            for (int i = strText.IndexOf(strPart); i >= 0; i = strText.IndexOf(strPart, i + 1))
            {
                nCount++;
            }
            return nCount;
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Polls at most 100 times with 100 ms between, about ten seconds, and returns either
            // way, so callers assert the condition again afterwards.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
        }
    }
}
