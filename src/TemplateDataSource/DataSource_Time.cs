/*
 * Serves one output stream, Time, whose rows hold the whole seconds since construction and the
 * current hour, minute and second. GetValues fills a row in that attribute order. Push delivery
 * sends a freshly formatted row to the client once per second until a send fails.
 */
using System;
using System.Collections;
using DataSource;

namespace TemplateDataSource
{
    // Datasource providing the time 
    public class DataSource_Time : DataSource.DataSource
    {
        protected DateTime m_startTime;

        public DataSource_Time(string strName)
            : base(strName)
        {
            // The order these attributes are added in fixes the indexes 0 to 3 that GetValues
            // writes.
            DSOutputStream measureStream = AddOutputStream("Time");
            measureStream.AddAttribute("ID", "", AttributeType.AT_int);
            measureStream.AddAttribute("Hour", "", AttributeType.AT_int);
            measureStream.AddAttribute("Minutes", "", AttributeType.AT_int);
            measureStream.AddAttribute("Seconds", "", AttributeType.AT_int);
            SetDescription("This datasource provides the time.");
            m_startTime = DateTime.Now;
        }

        public override long GetCount(DSOutputStream stream)
        {
            return 1;
        }

        public override void GetValues(DSOutputStream stream, DSFilter dsFilter, long nItemPosition, ArrayList arrValues)
        {
            // Now is read once, so the hour, minute and second come from the same moment.
            DateTime now = DateTime.Now;
            TimeSpan ts = now - m_startTime;
            // Truncated to whole seconds: 75.9 seconds after construction gives ID 75.
            long nCurrentTimestamp = (long)ts.TotalSeconds;
            arrValues[0] = (int)nCurrentTimestamp;
            arrValues[1] = now.Hour;
            arrValues[2] = now.Minute;
            arrValues[3] = now.Second;
        }

        public override void StartPush_GetValue(DSOutputStream stream, DSFilter dsFilter, NetworkResponse nr)
        {
            // The loop holds the calling thread until SendValueToConsumer returns false; because
            // it does not call the base method, OnStart and AddStream are not run for this client.
            bool bReturn = true;
            while (bReturn)
            {
                string strValue = GetValueAsString(stream, dsFilter, nr.m_bEncode);
                bReturn = SendValueToConsumer(stream, nr, strValue);
                System.Threading.Thread.Sleep(1000);
            }
        }

    }
}
