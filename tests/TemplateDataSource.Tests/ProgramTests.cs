/*
 * End-to-end tests of the program. One test runs the built assembly as a child process and checks
 * what it prints on the console. The others send HTTP requests to the shared daemon in Http and
 * compare the exact text of listings, descriptions, command results, pulled and pushed records,
 * served files and refused requests. The expected strings fix the wire format: records are
 * name:value lines closed by a blank line, and listings nest with tabs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace TemplateDataSource.Tests
{
    public class ProgramTests
    {
        private static readonly string Time = Http.Base + "/Time";

        // Runs the program with the input, which ends after it, and returns what it printed. It runs in
        // a network namespace of its own, so that its port 80 is free whatever else runs on the machine.
        private static string RunProgram(string strInput)
        {
            // The assembly that holds DataSource_Time is the program itself, run under mono.
            ProcessStartInfo info = new ProcessStartInfo("unshare", "-n mono \"" + typeof(DataSource_Time).Assembly.Location + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (Process process = Process.Start(info))
            {
                process.StandardInput.Write(strInput);
                // Closing the input makes the program see its end right after the given lines.
                process.StandardInput.Close();
                // All output is read before waiting for the exit, so a full pipe cannot stall the
                // child.
                string strOutput = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(10000));
                // Standard error becomes the failure message when the exit code is not 0.
                Assert.True(process.ExitCode == 0, process.StandardError.ReadToEnd());
                return strOutput.Replace("\r", "");
            }
        }

        [Fact]
        public void ConsoleAnswersUnknownCommandsAndEndsOnExit()
        {
            // Each read shows a '>' prompt: "hello" is unknown, the empty line prints nothing but
            // gets the next prompt, and exit stops the program.
            Assert.Equal(">Unknown command.\n>>datasource stopped.\n", RunProgram("hello\n\nexit\n"));
            // The end of the input ends the console as exit does.
            Assert.Equal(">Unknown command.\n>datasource stopped.\n", RunProgram("hello\n"));
        }

        [Fact]
        public void HelpListsTheCommands()
        {
            Assert.Contains("<H1>Index of commands</H1>", Http.Get(Http.Base + "/"));
        }

        [Fact]
        public void DataSourcesAreListed()
        {
            // StartsWith, because the probe is listed after Time.
            Assert.StartsWith("datasources\r\n\tTime\r\n", Http.Get(Http.Base + "/datasource"));
        }

        [Fact]
        public void DataSourceIsDescribed()
        {
            // Time has no input streams and one output stream, also named Time; the bare URL and
            // /struct give the same text.
            string strLayout = "Time\r\n\tinputs\r\n\toutputs\r\n\t\tTime\r\n";
            Assert.Equal(strLayout, Http.Get(Time));
            Assert.Equal(strLayout, Http.Get(Time + "/struct"));
            Assert.Equal("This datasource provides the time.", Http.Get(Time + "/desc"));
            Assert.Equal("input\r\n", Http.Get(Time + "/input"));
            Assert.Equal("output\r\n\tTime\r\n", Http.Get(Time + "/output"));
            // Each command line reads name/display/call/description; only the first two commands
            // are checked.
            Assert.StartsWith("Start/display:withoutDisplay/call:sync/Start the activity in this datasource\r\n"
                + "Stop/display:withoutDisplay/call:sync/Stop the activity in this datasource\r\n", Http.Get(Time + "/command"));
        }

        [Fact]
        public void PropertiesPageAndSetProperties()
        {
            ProbeDataSource probe = Http.Probe;
            Assert.Equal("<html><body>This datasource provides the time.</body></html>", Http.Get(Http.Base + "/Probe/properties"));
            // The body is unescaped, split at '&', and each pair at its first '='; pairs with no name are left out.
            Assert.Equal("OK", Http.Post(Http.Base + "/Probe/setProperties", "a=1&b=x%3Dy&=z&c"));
            // Of the four pairs, "=z" has no name and "c" has no '=', so neither is kept and two
            // entries remain.
            Assert.Equal(2, probe.m_htProperties.Count);
            Assert.Equal("1", probe.m_htProperties["a"]);
            Assert.Equal("x=y", probe.m_htProperties["b"]);
        }

        [Fact]
        public void CommandsRunAndDescribeThemselves()
        {
            // Each command answers OK and reaches the probe's handler; the list then shows that
            // all four ran once, in order.
            foreach (string strCommand in new string[] { "Start", "Stop", "Pause", "Delete" })
            {
                Assert.Equal("OK", Http.Get(Http.Base + "/Probe/command/" + strCommand));
            }
            Assert.Equal(new object[] { "Start", "Stop", "Pause", "Delete" }, Http.Probe.m_arrCalls.ToArray());
            Assert.Equal("Start the activity in this datasource", Http.Get(Time + "/command/Start/desc"));
            Assert.Equal("Pause the activity in this datasource", Http.Get(Time + "/command/Pause/desc"));
            // An unknown command gets the general "Unknown request!" text with a success status,
            // since Get would throw otherwise.
            Assert.Equal("Unknown request!", Http.Get(Time + "/command/Jump/desc"));
        }

        [Fact]
        public void OutputStreamMetadata()
        {
            Assert.Equal("Time\r\n\tID:int\r\n\tHour:int\r\n\tMinutes:int\r\n\tSeconds:int\r\n", Http.Get(Time + "/output/Time/struct"));
            // Time keeps a single current record, so its count is 1.
            Assert.Equal("1", Http.Get(Time + "/output/Time/count"));
            // With no consumer connected, the listing holds only its closing line end.
            Assert.Equal("\r\n", Http.Get(Time + "/output/Time/connection"));
            Http.Probe.GetOutputStream("Time").SetDescription("The clock");
            // A description set on the stream object is served at once from its desc URL.
            Assert.Equal("The clock", Http.Get(Http.Base + "/Probe/output/Time/desc"));
        }

        [Fact]
        public void ValuesArePulled()
        {
            // Every pull form, single or multiple, gives exactly one record, because Time holds
            // only one.
            foreach (string strPath in new string[] { "/item", "/items", "/items?encode=false", "/item/0", "/items/3" })
            {
                Match match = Regex.Match(Http.Get(Time + "/output/Time" + strPath), "^" + Http.TimeRecord + "$");
                Assert.True(match.Success, strPath);
                DateTime now = DateTime.Now;
                TimeSpan received = new TimeSpan(int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value), int.Parse(match.Groups[3].Value));
                // The received time must lie within five seconds of now; the second clause lets
                // the clock pass midnight between the request and the check.
                Assert.True(Math.Abs((now.TimeOfDay - received).TotalSeconds) < 5 || now.TimeOfDay.TotalSeconds < 5, strPath);
            }
        }

        [Fact]
        public void ValuesArePushedWhileTheServerGoesOn()
        {
            using (TcpClient client = Http.Connect(Time, "GET /Time/output/Time/stream HTTP/1.1\r\nHost: x\r\n\r\n"))
            {
                // Two records means three blank lines: the header's and one after each record.
                string strReceived = Http.ReadRecords(client, 2);
                // The header carries no length and no body comes before the records.
                Assert.Matches("^HTTP/1.1 200 OK\r\n(?:(?!Content-Length)[^\r\n]*\r\n)*\r\n" + Http.TimeRecord + Http.TimeRecord + "$", strReceived);
                // A push consumer does not change the count, neither while it is connected nor
                // after it leaves.
                Assert.Equal("1", Http.Get(Time + "/output/Time/count"));
            }
            Assert.Equal("1", Http.Get(Time + "/output/Time/count"));
        }

        [Fact]
        public void FilesAreSentWholeFromTheirFolderOnly()
        {
            Directory.CreateDirectory("files");
            // 300000 random bytes from a fixed seed, larger than one buffer, show that the body
            // arrives whole and unchanged.
            byte[] bData = new byte[300000];
            new Random(1).NextBytes(bData);
            File.WriteAllBytes(Path.Combine("files", "sample.bin"), bData);
            File.WriteAllText("stored.txt", "stored");
            // Files that another reader holds open are served too.
            using (File.Open(Path.Combine("files", "sample.bin"), FileMode.Open, FileAccess.Read, FileShare.Read))
            using (File.Open("stored.txt", FileMode.Open, FileAccess.Read, FileShare.Read))
            using (System.Net.WebClient client = new System.Net.WebClient())
            {
                // "/file/" on the daemon root serves from the files folder, while "/Time/files/"
                // serves stored.txt from the working directory.
                Assert.Equal(bData, client.DownloadData(Http.Base + "/file/sample.bin"));
                Assert.Equal("stored", Http.Get(Time + "/files/stored.txt"));
            }
            Assert.Equal("Unknown request!", Http.Get(Http.Base + "/file/missing.txt"));
            // Raw sends the path as typed, so the "..\" reaches the server, which answers with the
            // same general text as for a missing file.
            Assert.EndsWith("\r\n\r\nUnknown request!", Http.Raw(Http.Base, "GET /file/..\\stored.txt HTTP/1.0\r\n\r\n"));
        }

        [Fact]
        public void BadRequestsAreRefusedAndTheServerGoesOn()
        {
            Assert.Equal("Unknown request!", Http.Get(Http.Base + "/Time/nothing/here"));
            // The first request line ends before any version; the second has a version that does
            // not start with HTTP/.
            Assert.StartsWith("HTTP/1.1 400 ", Http.Raw(Http.Base, "hello there\r\n\r\n"));
            Assert.StartsWith("HTTP/1.1 400 ", Http.Raw(Http.Base, "GET / FTP/1.0\r\n\r\n"));
            // After the refused requests, the server still answers new ones.
            Assert.StartsWith("datasources", Http.Get(Http.Base + "/datasource"));
        }
    }
}
