/*
 * Pulls records from HTTP data sources and republishes them to network consumers. A
 * StreamConnector first reads the source's layout from URL/struct. It then reads URL/stream/ on a
 * worker thread, cuts the text into records at blank lines and parses each record into values
 * placed by attribute position. Records pass to a StreamCollector, which hands them one at a time,
 * under a lock, to its StreamConsumer. DSInputStream owns a collector and a private consumer that
 * forwards structure and data to itself and then to DataSource. DSOutputStream keeps one
 * DSDataStream per connected consumer, formats stored items as name:value lines and wakes their
 * push threads.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO;
using System.ComponentModel;
using System.Net;
using System.Collections;

namespace DataSource
{
    /// <summary>
    /// One column of a stream: its name, free-text description and value type.
    /// </summary>
    public class DSAttribute
    {
        public string m_strName;
        public string m_strDescription;
        public AttributeType m_atType;
    }

    /// <summary>
    /// An ordered list of attributes. An attribute's index in m_arrAttributes is also the index of
    /// its value in StreamValue.m_arrAttributeValues and in the lists made by GetArrayForValues.
    /// </summary>
    public class StreamStructure
    {
        public List<DSAttribute> m_arrAttributes = new List<DSAttribute>();

        protected string m_strName = "";

        public StreamStructure(string strName)
        {
            m_strName = strName;
        }

        public string GetName()
        {
            return m_strName;
        }

        public void SetName(string strName)
        {
            m_strName = strName;
        }

        public void AddAttribute(string strName, string strDescription, AttributeType atType)
        {
            DSAttribute a = new DSAttribute();
            a.m_atType = atType;
            a.m_strDescription = strDescription;
            a.m_strName = strName;

            m_arrAttributes.Add(a);
        }

        /// <summary>
        /// Searches the list in order with an exact, case-sensitive name match, so with duplicate
        /// names the first one wins. With attributes a, b, c, FindAttribute("c") returns c with
        /// position 2. A missing name gives null and position -1.
        /// </summary>
        public DSAttribute FindAttribute(string strName, out int nAttributePos)
        {
            nAttributePos = 0;
            foreach (DSAttribute att in m_arrAttributes)
            {
                if (att.m_strName == strName)
                {
                    return att;
                }
                nAttributePos++;
            }
            nAttributePos = -1;
            return null;
        }

        /// <summary>
        /// Produces "(name:type, name:type, )". Every attribute, the last included, is followed by
        /// ", ", and an empty structure gives "()".
        /// </summary>
        public string GetAsString()
        {
            string strStructure = "";
            strStructure += "(";
            foreach (DSAttribute att in m_arrAttributes)
            {
                strStructure += att.m_strName + ":" + DSUtils.AttributeType2String(att.m_atType) + ", ";          
            }

            strStructure += ")";

            return strStructure;
        }
    }

    /// <summary>
    /// One parsed record, with values parallel to the attributes of the structure it was parsed
    /// with. The connector and URL record where it came from.
    /// </summary>
    public class StreamValue
    {
        public ArrayList m_arrAttributeValues = new ArrayList();
        public StreamConnector m_dsConnector;
        public string m_strURL;
    }

    /// <summary>
    /// One HTTP source. Start, Stop and Pause are called from different threads and talk to each
    /// other only through m_state and m_nRun.
    /// </summary>
    public class StreamConnector
    {
        protected enum DSC_State
        {
            Started,
            Stopped,
            Paused,
            Unknown
        }
        protected StreamCollector m_DSCollector;

        public StreamConnector(string strURL, StreamCollector dsCollector)
        {
            m_strURL = strURL;
            m_DSCollector = dsCollector;
        }

        public string GetURL()
        {
            return m_strURL;
        }

        public string GetName()
        {
            string[] split = m_strURL.Split(new Char[] { '/' });
            return split[split.Length - 1];
        }

        protected string m_strURL = "";

        protected DSC_State m_state = DSC_State.Unknown;

        // Counts the runs of Start; a reader whose run is no longer the last one ends.
        protected int m_nRun = 0;

        /// <summary>
        /// Runs on the caller's thread until the stream ends, Stop is called, a later Start
        /// begins another run, or an exception escapes. Fetches the structure first so the
        /// consumer knows the layout before any data arrives.
        /// </summary>
        public void Start()
        {
            // A connector that is already Started returns at once. Unknown, Stopped and Paused all
            // start a new run.
            if (m_state != DSC_State.Started)
            {

                StreamStructure dsStructure = null;

                // GetStructure throws on an HTTP failure. That happens before the state changes,
                // and the exception reaches the caller.
                this.GetStructure(ref dsStructure);
                this.m_DSCollector.SetInputStructure(dsStructure);

                m_state = DSC_State.Started;
                // The run number is taken before the stream request, so any earlier reader loop
                // still waiting sees it changed and ends.
                int nRun = ++m_nRun;
                // Create the web request  
                HttpWebRequest request = WebRequest.Create(m_strURL + "/stream/") as HttpWebRequest;
                HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                try
                {
                    Stream s = response.GetResponseStream();

                    string strReceived = "";

                    int count = 0;
                    do
                    {
                        // Each read takes up to 8192 bytes. Bytes are decoded as ASCII, and a
                        // record split across two reads is joined in strReceived before it is cut.
                        byte[] buf1 = new byte[8192];
                        count = s.Read(buf1, 0, buf1.Length);

                        if (count > 0)
                        {
                            strReceived += System.Text.Encoding.ASCII.GetString(buf1, 0, count);

                            // Records are separated by a blank line. The "\n\n" form is tried only
                            // when no "\r\n\r\n" is found.
                            int pos = strReceived.IndexOf("\r\n\r\n");
                            if (pos < 0)
                                pos = strReceived.IndexOf("\n\n");

                            string strDataItem = "";

                            // No separator leaves the rest in the buffer. The cut skips the separator
                            // that was found, and an empty item (extra blank lines) is dropped.
                            while (pos >= 0)
                            {
                                strDataItem = strReceived.Substring(0, pos);
                                // The skip length depends on which separator was found. For
                                // "a:1\r\n\r\nb:2", pos is 3, the char there is '\r', 4 characters
                                // are skipped and "b:2" stays in the buffer. At a "\n\n" match the
                                // char is '\n', so 2 are skipped.
                                strReceived = strReceived.Substring(pos + (strReceived[pos] == '\r' ? 4 : 2));

                                pos = strReceived.IndexOf("\r\n\r\n");
                                if (pos < 0)
                                    pos = strReceived.IndexOf("\n\n");

                                if (strDataItem.Trim() == "")
                                    continue;

                                // When the first structure came back with no attributes, every
                                // record asks URL/struct again until one has attributes, and each
                                // new structure is passed to the collector.
                                if (dsStructure.m_arrAttributes.Count == 0)
                                {
                                    GetStructure(ref dsStructure);
                                    this.m_DSCollector.SetInputStructure(dsStructure);
                                }

                                // Records are parsed against the current structure, so a name that
                                // is not in it is ignored.
                                StreamValue dsValue = GetItemValueFromString(dsStructure, strDataItem);
                                dsValue.m_strURL = m_strURL;
                                // Delivery happens on this reader's worker thread. The collector's
                                // lock keeps it from overlapping deliveries from other connectors.
                                m_DSCollector.OnReceiveData(dsStructure, dsValue);
                            }
                        }
                        // Pause holds the reader here, polling once a second. Stop, or a later Start,
                        // ends both this wait and the outer loop.
                        while (m_state == DSC_State.Paused)
                        {
                            System.Threading.Thread.Sleep(1000);
                        }
                    } while (count > 0 && m_state != DSC_State.Stopped && nRun == m_nRun); // any more data to read?  
                }
                finally
                {
                    // The response is closed however the loop ends: end of stream, Stop, a newer
                    // run, or an exception from parsing or delivery.
                    response.Close();
                    // A run that ended by itself leaves the connector stopped, so Start runs again.
                    if (nRun == m_nRun)
                        m_state = DSC_State.Stopped;
                }
                // This line is reached only when no exception escaped the loop.
                Console.WriteLine("Connection to datasource closed");
            }
        }

        public void Stop()
        {
            m_state = DSC_State.Stopped;
        }

        public void Pause()
        {
            m_state = DSC_State.Paused;
        }   

        /// <summary>
        /// Reads the whole URL/struct body until Read returns 0, decodes it as ASCII and replaces
        /// the caller's reference with the parsed structure. It returns true on every path where it
        /// returns at all, and HTTP or read failures throw.
        /// </summary>
        public bool GetStructure(ref StreamStructure dsStructure)
        {
            // Create the web request  
            HttpWebRequest request = WebRequest.Create(m_strURL + "/struct") as HttpWebRequest;
            HttpWebResponse response = request.GetResponse() as HttpWebResponse;
            string strReceived = "";
            try
            {
                // Get response stream  
                Stream s = response.GetResponseStream();

                int count = 0;
                do
                {
                    byte[] buf1 = new byte[8192];

                    count = s.Read(buf1, 0, buf1.Length);

                    if (count != 0)
                    {
                        strReceived += System.Text.Encoding.ASCII.GetString(buf1, 0, count);
                    }
                } while (count > 0); // any more data to read?  
            }
            finally
            {
                response.Close();
            }

            dsStructure = GetStructureFromString(strReceived);

            return true;
        }

        /// <summary>
        /// The first token is the stream name, and the tokens after it are taken as name/type
        /// pairs. "temp\r\nt:int\r\nv:double" splits into temp, t, int, v, double, giving name temp
        /// and (5-1)/2 = 2 attributes. A trailing unpaired token is dropped, and empty text gives
        /// an unnamed structure with no attributes.
        /// </summary>
        protected StreamStructure GetStructureFromString(string strStructure)
        {
            // Space, '/', '\\' and ':' all split tokens, so no attribute name or type can contain
            // them.
            char[] separators = { ',', ' ', '\t', '/', '\\', ':', '\r', '\n' };
            string[] split = strStructure.Split(separators, StringSplitOptions.RemoveEmptyEntries);

            string strName = "";
            if (split.Length > 0)
                strName = split[0];

            StreamStructure dsStructure = new StreamStructure(strName);

            int nAttributes = (split.Length - 1) / 2;

            for (int i = 0; i < nAttributes; i++)
            {
                string strAttributeName = split[i * 2 + 1];
                string strAttributeType = split[i * 2 + 2];

                AttributeType atType = DSUtils.String2AttributeType(strAttributeType);

                dsStructure.AddAttribute(strAttributeName, "", atType);
            }

            return dsStructure;
        }

        /// <summary>
        /// Treats the record as name/value token pairs. Each value is converted by its attribute's
        /// type and stored at that attribute's index. "t:5\r\nv:2.5" with structure (t:int,
        /// v:double) gives [5L, 2.5].
        /// </summary>
        protected StreamValue GetItemValueFromString(StreamStructure dsStructure, string strItem)
        {
            StreamValue dsValue = new StreamValue();
            dsValue.m_dsConnector = this;

            char[] separators = { ',', ' ', '\t', ':', '\r', '\n' };
            string[] split = strItem.Split(separators, StringSplitOptions.RemoveEmptyEntries);

            dsValue.m_arrAttributeValues.Clear();

            for (int i = 0; i < dsStructure.m_arrAttributes.Count; i++)
            {
                // Every slot starts as "". An attribute missing from the record, or of a type none
                // of the branches handle, keeps that empty string.
                dsValue.m_arrAttributeValues.Add("");
            }

            // A leftover odd token is ignored. If a name occurs twice, the later value overwrites
            // the earlier one.
            int count = split.Length / 2;
            for (int i = 0; i < count; i++)
            {
                int nAttributePos = 0;
                DSAttribute att = dsStructure.FindAttribute(split[i * 2], out nAttributePos);
                if (att != null)
                {
                    string strValue = split[i * 2 + 1];
                    if (att.m_atType == AttributeType.AT_int)
                    {
                        long nValue = 0;
                        // TryParse sets nValue to 0 on failure, so an unparsable integer is stored
                        // as 0L. The value is stored boxed as a long.
                        long.TryParse(strValue, out nValue);
                        dsValue.m_arrAttributeValues[nAttributePos] = nValue;
                    }
                    else if (att.m_atType == AttributeType.AT_double)
                    {
                        double dblValue = 0;
                        // Parsing uses the invariant culture, as the values are written, so the
                        // decimal separator is always '.'.
                        double.TryParse(strValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out dblValue);
                        // An unparsable number is stored as 0.0.
                        dsValue.m_arrAttributeValues[nAttributePos] = dblValue;
                    }
                    else if (DSUtils.IsBLOB(att.m_atType))
                    {
                        // BLOB and string values arrive base64-encoded. Bad input makes
                        // FromBase64String throw, and that ends the Start loop with a report.
                        byte[] bData = Convert.FromBase64String(strValue);
                        dsValue.m_arrAttributeValues[nAttributePos] = bData;                        
                    }
                    else if (DSUtils.IsString(att.m_atType))
                    {
                        byte[] bData = Convert.FromBase64String(strValue);

                        // The decoded bytes are read as ASCII, so the string that was
                        // base64-encoded by GetValueAsString comes back unchanged for ASCII text.
                        dsValue.m_arrAttributeValues[nAttributePos] = System.Text.Encoding.ASCII.GetString(bData);
                    }
                    else if (att.m_atType == AttributeType.AT_array)
                    {
                        char[] separators_arr = { ' ', '\t', '\r', '\n' };
                        string[] split_arr = strValue.Split(separators_arr, StringSplitOptions.RemoveEmptyEntries);
                        // The value is stored as a string array.
                        dsValue.m_arrAttributeValues[nAttributePos] = split_arr;
                    }
                }
            }

            return dsValue;
        }

        public void GetData()
        {
        }

        public void PutData()
        {
        }
    }

    /// <summary>
    /// Gathers several connectors into one consumer. It owns the connector list and starts one
    /// background reader per connector.
    /// </summary>
    public class StreamCollector
    {
        private StreamConsumer m_DSConsumer;

        protected List<StreamConnector> m_arrStreams = new List<StreamConnector>();

        public StreamCollector(StreamConsumer dsConsumer)
        {
            m_DSConsumer = dsConsumer;
        }

        public List<StreamConnector> GetConnectors()
        {
            return m_arrStreams;
        }

        public int GetCount()
        {
            return m_arrStreams.Count;
        }

        /// <summary>
        /// The URL is not checked for duplicates, and the new connector stays idle until Start is
        /// called.
        /// </summary>
        public StreamConnector AddSourceStream(string strURL)
        {
            StreamConnector dsStream = new StreamConnector(strURL, this);
            m_arrStreams.Add(dsStream);
            return dsStream;
        }

        /// <summary>
        /// Only the first connector with this URL is removed. Stop only sets a flag, so its reader
        /// ends after its current read returns.
        /// </summary>
        public void RemoveSourceStream(string strURL)
        {
            StreamConnector connector = this.FindConnector(strURL);
            if (connector != null)
            {
                connector.Stop();
                m_arrStreams.Remove(connector);
            }
        }

        /// <summary>
        /// The list is cleared right away, without waiting for the readers to end.
        /// </summary>
        public void RemoveAllSourceStreams()
        {
            foreach (StreamConnector connector in m_arrStreams)
            {
                connector.Stop();
            }

            m_arrStreams.Clear();
        }

        protected StreamConnector FindConnector(string strURL)
        {
            foreach (StreamConnector connector in m_arrStreams)
            {
                if (connector.GetURL() == strURL)
                {
                    return connector;
                }
            }
            return null;
        }

        public String GetInputsAsString()
        {
            String strInputs = "";

            foreach (StreamConnector s in m_arrStreams)
            {
                strInputs += s.GetURL() + DataSource.m_strEndLine;
            }

            return strInputs;
        }

        /// <summary>
        /// The lock makes deliveries from several reader threads reach the consumer one at a time.
        /// </summary>
        public virtual void OnReceiveData(StreamStructure dsStructure, StreamValue dsValue)
        {
            lock (this)
            {
                if (m_DSConsumer != null)
                {
                    m_DSConsumer.OnReceiveData(dsStructure, dsValue);
                }
            }
        }

        /// <summary>
        /// Each connector's Start blocks for the life of its stream, so each one runs on its own
        /// BackgroundWorker. A connector that is still Started returns at once if Start is called
        /// again.
        /// </summary>
        public void Start()
        {
            foreach (StreamConnector dsConnector in m_arrStreams)
            {
                BackgroundWorker backgroundWorker = new BackgroundWorker();
                backgroundWorker.DoWork += new DoWorkEventHandler(this.backgroundWorker_CollectData);
                backgroundWorker.RunWorkerAsync(dsConnector);
            }
        }

        public void Stop()
        {
            foreach (StreamConnector dsConnector in m_arrStreams)
            {
                dsConnector.Stop();
            }
        }

        public void Pause()
        {
            foreach (StreamConnector dsConnector in m_arrStreams)
            {
                dsConnector.Pause();
            }
        }

        /// <summary>
        /// Errors from a reader, such as a failed request or a bad base64 value, are printed here
        /// and end only that reader.
        /// </summary>
        private void backgroundWorker_CollectData(object sender, DoWorkEventArgs args)
        {
            StreamConnector dsConnector = (StreamConnector)args.Argument;
            try
            {
                dsConnector.Start();
            }
            catch (Exception e)
            {
                Console.WriteLine("Connection to datasource " + dsConnector.GetURL() + " failed: " + e.Message);
            }
        }

        /// <summary>
        /// Only the first connector is asked, over HTTP on every call. With no connectors the
        /// result is null, and a failed request throws.
        /// </summary>
        public StreamStructure GetInputStructure()
        {
            StreamStructure dsStructure = null;

            foreach (StreamConnector dsConnector in m_arrStreams)
            {
                dsConnector.GetStructure(ref dsStructure);
                break;
            }

            return dsStructure;
        }
    
        /// <summary>
        /// Structure reaches the consumer directly, outside the lock that data deliveries take.
        /// </summary>
        public void SetInputStructure(StreamStructure dsStructure)
        {
            m_DSConsumer.OnReceiveStructure(dsStructure);
        }

        /// <summary>
        /// Makes an HTTP request on each call, through GetInputStructure.
        /// </summary>
        public bool HasStructure()
        {
            StreamStructure dsStructure = GetInputStructure();

            return dsStructure != null && dsStructure.m_arrAttributes.Count > 0;
        }
    }



    /// <summary>
    /// Default consumer that prints each attribute with its value. It expects the value list to be
    /// at least as long as the structure.
    /// </summary>
    public class StreamConsumer
    {
        public virtual void OnReceiveData(StreamStructure dsStructure, StreamValue dsValue)
        {
            Console.WriteLine();

            for (int i = 0; i < dsStructure.m_arrAttributes.Count; i++)
            {
                Console.WriteLine(dsStructure.m_arrAttributes[i].m_strName + "(" + dsStructure.m_arrAttributes[i].m_atType + "):" + dsValue.m_arrAttributeValues[i].ToString());
            }

            Console.WriteLine();
        }

        public virtual void OnReceiveStructure(StreamStructure dsStructure)
        {
            // do nothing
        }

    }

    /// <summary>
    /// Shared base of input and output streams: a name, a description and the attribute structure
    /// that both sides index values by.
    /// </summary>
    public class DSStream
    {
        protected string m_strName;

        public String m_strDescription;

        public StreamStructure m_streamStructure = new StreamStructure("");

        public DataSource m_dataSource;

        public DSStream(string strName, DataSource dataSource)
        {
            m_dataSource = dataSource;
            m_strName = strName;
        }

        public string GetName()
        {
            return m_strName;
        }

        public void SetName(string strName)
        {
            m_strName = strName;
        }

        /// <summary>
        /// Produces a name line and then one tab-indented name:type line per attribute, each
        /// starting with DataSource.m_strPrefixSeparator and ending with DataSource.m_strEndLine.
        /// </summary>
        public virtual string GetStructureAsString()
        {
            string strStructure = "";

            strStructure += DataSource.m_strPrefixSeparator + this.GetName() + DataSource.m_strEndLine;

            foreach (DSAttribute att in m_streamStructure.m_arrAttributes)
            {
                strStructure += "\t" + DataSource.m_strPrefixSeparator + att.m_strName + ":" + DSUtils.AttributeType2String(att.m_atType) + DataSource.m_strEndLine;
            }

            return strStructure;
        }

        public virtual int GetAttributeCount()
        {
            return m_streamStructure.m_arrAttributes.Count;
        }

        /// <summary>
        /// Appends without clearing first, so calling it on a filled structure duplicates the
        /// attributes. Callers use it only while HasStructure is false.
        /// </summary>
        public virtual void AddStructure(StreamStructure dsStructure)
        {
            foreach (DSAttribute att in dsStructure.m_arrAttributes)
            {
                m_streamStructure.AddAttribute(att.m_strName, att.m_strDescription, att.m_atType);
            }
            m_streamStructure.SetName(dsStructure.GetName());
        }

        public bool HasStructure()
        {
            return m_streamStructure.m_arrAttributes.Count > 0;
        }

        public String GetDescription()
        {
            return m_strDescription;
        }

        public void SetDescription(String strDescription)
        {
            m_strDescription = strDescription;
        }

        public virtual void ClearStructure()
        {
            m_streamStructure.m_arrAttributes.Clear();
        }

        public virtual void AddAttribute(string strAttributeName, string strDescription, AttributeType atType)
        {
            m_streamStructure.AddAttribute(strAttributeName, strDescription, atType);
        }

        /// <summary>
        /// Only attributes the filter selects are listed. Each block ends with an extra end line in
        /// addition to the one the single-attribute overload already adds.
        /// </summary>
        public virtual String GetAttributeDescriptionAsString(DSFilter dsFilter)
        {
            String strDescription = "";

            foreach (DSAttribute att in m_streamStructure.m_arrAttributes)
            {
                if (dsFilter.AttributeSelected(att.m_strName))
                {
                    strDescription += GetAttributeDescriptionAsString(att) + DataSource.m_strEndLine;
                }
            }

            return strDescription;
        }

        public virtual String GetAttributeDescriptionAsString(DSAttribute attribute)
        {
            // A null attribute yields empty text rather than an exception.
            if (attribute == null)
                return "";

            String strDescription = "";

            strDescription += "Name: " + attribute.m_strName + DataSource.m_strEndLine;
            strDescription += "Type: " + DSUtils.AttributeType2String(attribute.m_atType) + DataSource.m_strEndLine;
            strDescription += "Description: " + attribute.m_strDescription + DataSource.m_strEndLine;
            strDescription += DataSource.m_strEndLine;

            return strDescription;
        }

        /// <summary>
        /// The filter is built over this stream's structure. Null arrays are skipped, and rules and
        /// attribute selections are added in array order.
        /// </summary>
        public DSFilter BuildFilter(string[] arrFilterWords, String[] arrAttributes)
        {
            DSFilter dsFilter = new DSFilter(m_streamStructure);

            if (arrFilterWords != null)
            {
                foreach (string strWord in arrFilterWords)
                {
                    dsFilter.AddRule(strWord);
                }
            }

            if (arrAttributes != null)
            {
                foreach (string strWord in arrAttributes)
                {
                    dsFilter.AddAttributePresence(strWord);
                }
            }

            return dsFilter;
        }
    }

    /// <summary>
    /// Input side of a stream: it collects records from HTTP sources and passes them, with this
    /// stream, to DataSource.
    /// </summary>
    public class DSInputStream : DSStream
    {
        private StreamCollector m_dsCollector;

        // helper class that forwards streaming data and structure to the input stream
        protected class DSStreamConsumer : StreamConsumer
        {
            private DSInputStream m_dsStream;

            public override void OnReceiveData(StreamStructure dsStructure, StreamValue dsValue)
            {
                this.m_dsStream.OnReceiveData(dsStructure, dsValue);
            }

            public DSStreamConsumer(DSInputStream dsStream)
            {
                m_dsStream = dsStream;
            }

            public override void OnReceiveStructure(StreamStructure dsStructure)
            {
                this.m_dsStream.OnReceiveStructure(dsStructure);
            }
        }

        /// <summary>
        /// The consumer links the collector back to this stream. It is created before the collector
        /// so it can be passed in.
        /// </summary>
        DSStreamConsumer m_dsConsumer;

        private int m_nReceivedItems;

        public DSInputStream(string strName, DataSource dataSource)
            : base(strName, dataSource)
        {
            // OnReceiveData forwards through this field, which is set to the same DataSource as
            // the base field.
            m_datasource = dataSource;

            m_dsConsumer = new DSStreamConsumer(this);

            m_dsCollector = new StreamCollector(m_dsConsumer);
        }

        public StreamCollector GetCollector()
        {
            return m_dsCollector;
        }

        public void AddSourceStream(string strURL)
        {
            m_dsCollector.AddSourceStream(strURL);
        }

        /// <summary>
        /// The structure is cleared only when the last source is gone, so the next source added can
        /// supply a new one.
        /// </summary>
        public void RemoveSourceStream(string strURL)
        {
            m_dsCollector.RemoveSourceStream(strURL);
            if (m_dsCollector.GetCount() == 0)
            {
                this.ClearStructure();
            }
        }

        public void RemoveAllSourceStreams()
        {
            m_dsCollector.RemoveAllSourceStreams();
            this.ClearStructure();
        }

        /// <summary>
        /// Starts a reader per source through the collector. Readers already running keep their
        /// current run.
        /// </summary>
        public virtual void OnStart(NetworkResponse networkResponse)
        {
            m_dsCollector.Start();
        }

        public virtual void OnStop(NetworkResponse networkResponse)
        {
            m_dsCollector.Stop();
        }

        public virtual void OnPause(NetworkResponse networkResponse)
        {
            m_dsCollector.Pause();
        }

        public String GetInputsAsString()
        {
            return m_dsCollector.GetInputsAsString();
        }

        public StreamStructure GetInputStructure()
        {
            return m_dsCollector.GetInputStructure();
        }

        /// <summary>
        /// Fills an empty structure from the first source. This costs an HTTP request and throws if
        /// it fails.
        /// </summary>
        protected void UpdateStructure()
        {
            if (m_streamStructure.m_arrAttributes.Count == 0)
            {
                StreamStructure dsStructure = this.GetInputStructure();
                if (dsStructure != null)
                    this.OnReceiveStructure(dsStructure);
            }
        }

        /// <summary>
        /// The first structure with attributes wins, and later ones are ignored until
        /// ClearStructure. Incoming descriptions are dropped. An empty incoming structure leaves
        /// this one empty, so a later call can still fill it.
        /// </summary>
        public virtual void OnReceiveStructure(StreamStructure dsStructure)
        {
            if (this.m_streamStructure.m_arrAttributes.Count > 0)
                return;

            ClearStructure();
            for (int i = 0; i < dsStructure.m_arrAttributes.Count; i++)
            {
                this.AddAttribute(dsStructure.m_arrAttributes[i].m_strName, "", dsStructure.m_arrAttributes[i].m_atType);
            }
            this.m_streamStructure.SetName(dsStructure.GetName());
        }

        public override string GetStructureAsString()
        {
            UpdateStructure();

            return base.GetStructureAsString();
        }


        DataSource m_datasource;

        /// <summary>
        /// OnReceiveData is called by the stream collector to store new data in the storage
        /// </summary>
        public virtual void OnReceiveData(StreamStructure dsStructure, StreamValue dsValue)
        {
            m_nReceivedItems++;
            // Covers records that arrive before any structure was set. AddStructure appends, so it
            // runs only while the structure is empty.
            if (this.HasStructure() == false)
            {
                this.AddStructure(dsStructure);
            }

            // DataSource receives the stream along with the data, so it can tell which input the
            // record belongs to.
            m_datasource.OnReceiveData(this, dsStructure, dsValue);
        }

        public String GetConnectionsAsString()
        {
            String strConnections = "";
            List<StreamConnector> arrStreams = this.m_dsCollector.GetConnectors();

            foreach (StreamConnector s in arrStreams)
            {
                // Each URL ends with a fixed "\r\n" rather than DataSource.m_strEndLine.
                strConnections += s.GetURL() + "\r\n";
            }

            strConnections += "\r\n";

            return strConnections;
        }

        public void StartCollector()
        {
            m_dsCollector.Start();
        }
    }

    // holds all network connections to consumers
    public class DSOutputStream : DSStream
    {
        /// <summary>
        /// Holds the DSDataStream objects that PushDataToConsumers wakes.
        /// </summary>
        protected ArrayList m_arrDataStreams = new ArrayList();

        public DSOutputStream(string strName, DataSource dataSource)
            : base(strName, dataSource)
        {
        }

        /// <summary>
        /// Registers a consumer but sends nothing yet. The caller has to run StartPush_GetValue on
        /// the returned object, and that call blocks until a send fails.
        /// </summary>
        public DSDataStream AddStream(DSFilter dsFilter, NetworkResponse nr)
        {
            DSDataStream dataStream = new DSDataStream();
            dataStream.m_networkResponse = nr;
            dataStream.m_dsFilter = dsFilter;

            m_arrDataStreams.Add(dataStream);

            return dataStream;
        }

        public virtual long GetCount()
        {
            // Stored items live in DataSource. Positions run from 0 to GetCount() - 1.
            return m_dataSource.GetCount(this);
        }

        protected int m_nPushedDataSteps = 0;
        
        public virtual void GetValues(DSFilter dsFilter, long nItemPosition, ArrayList arrValues)
        {
            m_dataSource.GetValues(this, dsFilter, nItemPosition, arrValues);
        }

        // Triggers the network streams to send the value to the consumers
        public void PushDataToConsumers(string strValue)
        {
            // Each stream's value is stored before its event is set, so the woken push thread
            // reads the new value and not the previous one.
            m_nPushedDataSteps++;
            foreach (DSDataStream dataStream in m_arrDataStreams)
            {
                dataStream.m_strPushValue = strValue;
                dataStream.m_WaitPushData.Set();
            }
        }

        protected int m_nSentItems = 0;

        public String GetConnectionsAsString()
        {
            String strConnections = "";
            foreach (DSDataStream dataStream in m_arrDataStreams)
            {
                // Lists each consumer by the ToString text of its network stream.
                strConnections += dataStream.m_networkResponse.m_ns.ToString() + "\r\n";
            }

            strConnections += "\r\n";

            return strConnections;
        }

        public bool SendValueToConsumer(NetworkResponse nr, string strValue)
        {
            // Every call is counted, including empty values and failed writes. An empty value
            // writes nothing and reports success, and a failed write returns false.
            m_nSentItems++;
            if (strValue.Length <= 0)
                return true;
            byte[] bSend = System.Text.Encoding.ASCII.GetBytes(strValue);
            try
            {
                nr.m_ns.Write(bSend, 0, bSend.Length);
            }
            catch (System.Exception)
            {
                return false;
            }

            return true;
        }

        public virtual string GetValueAsString(DSFilter dsFilter, long nItemPosition, bool bEncode)
        {
            // A negative position, such as GetCount() - 1 on an empty store, gives empty text
            // without asking DataSource.
            if (nItemPosition < 0)
                return "";

            string strValue = "";

            // DataSource fills the values by attribute index, so the list first gets one slot per
            // attribute.
            ArrayList arrValues = GetArrayForValues();

            GetValues(dsFilter, nItemPosition, arrValues);

            // A null filter accepts every item. A rejected item gives empty text, so the caller
            // adds nothing for it.
            if (dsFilter == null || dsFilter.CheckValues(arrValues))
            {
                strValue += GetValueAsString(dsFilter, arrValues, bEncode);
                // The extra end line after the item's last name:value line marks where the record
                // ends.
                strValue += DataSource.m_strEndLine;
            }
            return strValue;
        }

        public ArrayList GetArrayForValues()
        {
            ArrayList arrValues = new ArrayList(m_streamStructure.m_arrAttributes.Count);

            foreach (DSAttribute att in m_streamStructure.m_arrAttributes)
            {
                // One empty slot per attribute, in structure order, so values can be set by index
                // and untouched slots still print.
                arrValues.Add("");
            }

            return arrValues;
        }

        /// <summary>
        /// The values list is indexed in structure order. Filtered-out attributes skip output, and
        /// every value is read at its own attribute's position.
        /// </summary>
        public virtual string GetValueAsString(DSFilter dsFilter, ArrayList arrValues, bool bEncoded)
        {
            string strValue = "";
            int nAttributePos = 0;

            foreach (DSAttribute att in m_streamStructure.m_arrAttributes)
            {
                if (dsFilter != null)
                {
                    if (dsFilter.AttributeSelected(att.m_strName) == false)
                    {
                        nAttributePos++;
                        continue;
                    }
                }
                strValue += att.m_strName + ":";

                string strItemValue = "";

                // In encoded form, BLOBs and strings go out as base64 to match what
                // GetItemValueFromString expects. Other types use the invariant culture.
                if (bEncoded)
                {
                    if (DSUtils.IsBLOB(att.m_atType))
                    {
                        // BLOB attributes need a byte array at their position, or the cast throws.
                        strItemValue = System.Convert.ToBase64String((byte[])arrValues[nAttributePos], Base64FormattingOptions.None);
                    }
                    else if (DSUtils.IsString(att.m_atType))
                    {
                        byte[] bData = System.Text.Encoding.ASCII.GetBytes(arrValues[nAttributePos].ToString());

                        strItemValue = System.Convert.ToBase64String(bData, Base64FormattingOptions.None);
                    }
                    else
                    {
                        // Numbers use the invariant culture, so 2.5 goes out as "2.5" and
                        // GetItemValueFromString reads it back.
                        strItemValue = Convert.ToString(arrValues[nAttributePos], System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
                else
                {
                    // Plain ToString uses the current culture, so a double can come out with a ','
                    // decimal separator.
                    strItemValue = arrValues[nAttributePos].ToString();
                }

                strValue += strItemValue + DataSource.m_strEndLine;
                nAttributePos++;

            }

            return strValue;
        }

        /// <summary>
        /// Format last value
        /// </summary>
        public string GetValueAsString(DSFilter dsFilter, bool bEncode)
        {
            // The newest item is at position GetCount() - 1. An empty store gives -1 and so empty
            // text.
            return GetValueAsString(dsFilter, GetCount() - 1, bEncode);
        } 
        


        /// <summary>
        /// Format last n items and the last one is the last value in the buffer
        /// </summary>
        public String GetValuesAsString(DSFilter dsFilter, long nLastItemsCount, bool bEncode)
        {
            String strValues = "";

            // The count is read once, so items that arrive while this runs shift nothing.
            // Items come out newest first: with 5 items and n=3, positions 4, 3 and 2.
            long nCount = GetCount();
            // A count of zero or less gives empty text, and a count larger than the store is cut
            // to the number of items stored.
            for (int i = 1; i <= System.Math.Min(nLastItemsCount, nCount); i++)
            {
                strValues += GetValueAsString(dsFilter, nCount - i, bEncode);
            }

            return strValues;
        }
    }
}
