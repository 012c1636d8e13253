/*
 * Unit tests of the datasource library. They cover services reached over HTTP on the shared probe,
 * filters and record formatting on the Time output stream, the handling of doubles under a comma
 * culture, and the daemon's pattern and object listings. Only the service test goes through the
 * shared daemon in Http; the others build Time datasources and streams directly.
 */
using System.Collections;
using System.Globalization;
using System.Threading;
using DataSource;
using Xunit;

namespace TemplateDataSource.Tests
{
    public class DataSourceTests
    {
        [Fact]
        public void ServicesAreListedDescribedAndCalled()
        {
            string strProbe = Http.Base + "/Probe/service";
            // The service listing gives each name followed by a blank line. A call answers
            // whatever the probe's ExecuteService returns, here the name and the argument joined
            // by ':'.
            Assert.Equal("Echo\r\n\r\n", Http.Get(strProbe));
            Assert.Equal("Answers its argument", Http.Get(strProbe + "/Echo/desc"));
            Assert.Equal("Echo\r\n\tinputs\r\n\t\ta:int:0:9:1\r\n\toutputs\r\n\t\tb:string::\r\n\r\n", Http.Get(strProbe + "/Echo/struct"));
            Assert.Equal("Echo:5", Http.Get(strProbe + "/Echo/call?a=5"));
        }

        [Fact]
        public void FilterKeepsEachSelectedAttributeWithItsOwnValue()
        {
            DSOutputStream stream = new DataSource_Time("Time").GetOutputStream("Time");
            // Selects Hour and Seconds. With the values 7, 8, 9, 10 for ID, Hour, Minutes and
            // Seconds, only the second and fourth are written, each with its own value.
            DSFilter filter = stream.BuildFilter(null, new string[] { "Hour", "Seconds" });
            Assert.Equal("Hour:8\r\nSeconds:10\r\n", stream.GetValueAsString(filter, new ArrayList { 7, 8, 9, 10 }, true));
            Assert.False(filter.AttributeSelected("Day"));
        }

        // Reads a record as a stream connector does.
        private class Parser : StreamConnector
        {
            /// <summary>
            /// Only the protected parsing helper of the base class is used, so the name and the
            /// second argument play no part.
            /// </summary>
            public Parser() : base("", null) { }

            public StreamValue Parse(StreamStructure dsStructure, string strItem)
            {
                return GetItemValueFromString(dsStructure, strItem);
            }
        }

        [Fact]
        public void DoublesAreWrittenAndReadWithAPointInAnyCulture()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // German culture writes a comma as the decimal separator, so the asserts show that
            // output, parsing and filter rules all use a point anyway.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                DSOutputStream measure = new DSOutputStream("Measure", new DataSource_Time("Time"));
                measure.AddAttribute("Level", "", AttributeType.AT_double);
                Assert.Equal("Level:1.5\r\n", measure.GetValueAsString(null, new ArrayList { 1.5 }, true));
                Assert.Equal(1.5, new Parser().Parse(measure.m_streamStructure, "Level:1.5\r\n").m_arrAttributeValues[0]);
                // 1.5 is not below 1.4, so the record fails the rule.
                Assert.False(measure.BuildFilter(new string[] { "Level<1.4" }, null).CheckValues(new ArrayList { 1.5 }));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void FilterRulesDecideWhichValuesPass()
        {
            DataSource_Time time = new DataSource_Time("Time");
            DSOutputStream stream = time.GetOutputStream("Time");
            // "Hour<24" holds for any current hour, so position 0 is written as a record;
            // "Hour>24" never holds, which gives an empty string.
            Assert.StartsWith("ID:", time.GetValueAsString(stream, stream.BuildFilter(new string[] { "Hour<24" }, new string[] { "*" }), 0, true));
            Assert.Equal("", time.GetValueAsString(stream, stream.BuildFilter(new string[] { "Hour>24" }, new string[] { "*" }), 0, true));

            // All rules must hold: ID 6 with Hour 9 passes, ID 5 fails the strict "ID>5", and Hour
            // 10 fails "Hour=9".
            DSFilter filter = stream.BuildFilter(new string[] { "ID>5", "Hour=9" }, null);
            Assert.True(filter.CheckValues(new ArrayList { 6, 9, 0, 0 }));
            Assert.False(filter.CheckValues(new ArrayList { 5, 9, 0, 0 }));
            Assert.False(filter.CheckValues(new ArrayList { 6, 10, 0, 0 }));

            DSOutputStream measure = new DSOutputStream("Measure", time);
            measure.AddAttribute("Level", "", AttributeType.AT_double);
            // '<' is strict: 1.25 passes and 1.5 does not.
            DSFilter below = measure.BuildFilter(new string[] { "Level<1.5" }, null);
            Assert.True(below.CheckValues(new ArrayList { 1.25 }));
            Assert.False(below.CheckValues(new ArrayList { 1.5 }));
        }

        [Fact]
        public void DaemonListsPatternsAndObjects()
        {
            // Never started; each listing shows only the names, each with a leading slash, under a
            // heading, and not the values.
            DataSourceHTTPDaemon daemon = new DataSourceHTTPDaemon(0, "127.0.0.1");
            daemon.AddPattern("p1", "/a");
            daemon.AddObject("o1", "http://127.0.0.1/Time");
            Assert.Equal("/patterns\r\n\t/p1\r\n", daemon.GetPatterns());
            Assert.Equal("/objects\r\n\t/o1\r\n", daemon.GetObjects());
        }
    }
}
