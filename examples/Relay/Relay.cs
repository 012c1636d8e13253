using System;
using System.Collections;
using DataSource;

namespace Relay
{
    // Datasource collecting the records of another datasource's output stream on its input "In";
    // it keeps them and serves them again on its output "Out", pulled by position or pushed.
    public class RelayDataSource : DataSource.DataSource
    {
        protected ArrayList m_arrItems = new ArrayList();

        public RelayDataSource(string strName)
            : base(strName)
        {
            AddInputStream("In");
            AddOutputStream("Out");
            SetDescription("This datasource relays the records of another datasource.");
        }

        public override void OnReceiveData(DSInputStream dsStream, StreamStructure dsStructure, StreamValue dsValue)
        {
            DSOutputStream outputStream = GetOutputStream("Out");
            lock (m_arrItems)
            {
                if (!outputStream.HasStructure())
                {
                    outputStream.AddStructure(dsStructure);
                }
                m_arrItems.Add(dsValue.m_arrAttributeValues);
            }
            PushDataToConsumers("Out", GetValueAsString(outputStream, null, dsValue.m_arrAttributeValues, true));
        }

        public override long GetCount(DSOutputStream stream)
        {
            lock (m_arrItems)
            {
                return m_arrItems.Count;
            }
        }

        public override void GetValues(DSOutputStream stream, DSFilter dsFilter, long nItemPosition, ArrayList arrValues)
        {
            lock (m_arrItems)
            {
                // A position past the last item leaves the values empty.
                if (nItemPosition < m_arrItems.Count)
                {
                    ArrayList arrItem = (ArrayList)m_arrItems[(int)nItemPosition];
                    for (int i = 0; i < arrValues.Count && i < arrItem.Count; i++)
                    {
                        arrValues[i] = arrItem[i];
                    }
                }
            }
        }

        static void Main(string[] args)
        {
            RelayDataSource ds = new RelayDataSource("Relay");
            // The server listens on a free port of the loopback address and prints its URL.
            ds.InitHTTPServer(0, "127.0.0.1");
            string strCommand;
            do
            {
                strCommand = Console.ReadLine();
            }
            while (strCommand != null && strCommand.Trim() != "exit");
            Console.WriteLine("datasource stopped.");
        }
    }
}
