using System;
using System.Text;
using System.Net.Sockets;
using System.Threading;

namespace DataSource
{
    public class DSDataStream
    {
        // Signals that a new value is ready to be pushed to the consumer
        public ManualResetEvent m_WaitPushData = new ManualResetEvent(false);

        // Filter for the data which was requested by the consumer
        public DSFilter m_dsFilter;

        // network stream
        public NetworkResponse m_networkResponse;

        // the data pushed to the consumer
        public string m_strPushValue;

        /// <summary>
        /// Returns false only when the network write throws. An empty value counts as sent and
        /// writes nothing. Text is encoded as ASCII, so characters outside ASCII go out replaced.
        /// </summary>
        public bool SendValueToConsumer(string strValue)
        {
            if (strValue.Length <= 0)
                return true;
            byte[] bSend = System.Text.Encoding.ASCII.GetBytes(strValue);
            try
            {
                m_networkResponse.m_ns.Write(bSend, 0, bSend.Length);
            }
            catch (System.Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Blocks the calling thread until a send fails. The dsFilter and nr arguments are not
        /// used; the fields set in AddStream are used instead.
        /// </summary>
        public virtual void StartPush_GetValue(DSFilter dsFilter, NetworkResponse nr)
        {
            // This thread waits for new data and pushes the data to the consumer
            m_WaitPushData.Reset();

            // The loop ends only when a write fails. No other signal stops it.
            bool bPushData = true;

            while (bPushData)
            {
                // WaitOne with no timeout blocks until PushDataToConsumers sets the event.
                if (m_WaitPushData.WaitOne())
                {
                    // Reset comes before the send, so a value pushed during the write sets the
                    // event again and is sent next. Only the latest m_strPushValue is ever sent.
                    m_WaitPushData.Reset();
                    // push a data item to the consumer
                    bPushData = SendValueToConsumer(this.m_strPushValue + DataSource.m_strEndLine);
                }
            }
        }
    }

}
