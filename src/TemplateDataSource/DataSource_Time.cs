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
            DSOutputStream measureStream = AddOutputStream("Time");
            // Attribute order fixes the value positions 0 to 3 that GetValues fills.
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
            // Seconds since start are truncated toward zero: 90.7 seconds gives 90.
            TimeSpan ts = DateTime.Now - m_startTime;
            long nCurrentTimestamp = (long)ts.TotalSeconds;
            arrValues[0] = (int)nCurrentTimestamp;
            // Now is read separately for each field, so near a boundary the hour, minute and
            // second can come from different moments.
            arrValues[1] = DateTime.Now.Hour;
            arrValues[2] = DateTime.Now.Minute;
            arrValues[3] = DateTime.Now.Second;
        }

        /// <summary>
        /// Blocks the calling thread and sends one value about every second until a send fails.
        /// </summary>
        public override void StartPush_GetValue(DSOutputStream stream, DSFilter dsFilter, NetworkResponse nr)
        {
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
