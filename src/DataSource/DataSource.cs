/*
 * Models a named datasource that a DataSourceHTTPDaemon serves over HTTP, with the filters and
 * registry used to query it. DataSource keeps input and output streams in lists looked up by name.
 * It forwards the Start, Stop and Pause commands to every input stream and hands value formatting
 * and push delivery to the matching DSOutputStream. Subclasses supply GetValues and may override
 * counts, commands, services and push behaviour. DSFilter keeps a selection flag and a DSRule list
 * for each attribute position, and CheckValues tests a row against them; DataSourceAggregator
 * lists datasources and finds one by name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DataSource;

namespace DataSource
{
    /// <summary>
    /// Attribute kinds for a stream structure; in DSFilter only AT_int and AT_double support "&lt;"
    /// and "&gt;", and every other kind can only be matched with "=".
    /// </summary>
    public enum AttributeType
    {
        AT_int = 0,
        AT_double,
        AT_string,
        AT_string_ID,
        AT_string_Timestamp,
        AT_string_FileName,
        AT_string_URL,
		AT_array,
		AT_BLOB,
		AT_BLOB_img,
    }

    /// <summary>
    /// Connection state handed to lifecycle and push methods; being a struct, each call gets a
    /// copy, so flag changes stay local unless the value is passed by ref.
    /// </summary>
    public struct NetworkResponse
    {
        /// <summary>
        /// Stream that this client's response is written to.
        /// </summary>
        public System.Net.Sockets.NetworkStream m_ns;
        public bool m_bKeepAlive;
        public bool m_bOpened;
        /// <summary>
        /// Passed on as the bEncode argument when values are formatted for this client.
        /// </summary>
        public bool m_bEncode;
    }

    // The representation of a data source
    public abstract class DataSource
    {
        /// <summary>
        /// Shared by every DataSource and by DataSourceAggregator, so changing either alters every
        /// text listing in this file, such as GetCommandsAsString and GetStructureAsString.
        /// </summary>
        public static string m_strEndLine = "\r\n";
        public static string m_strPrefixSeparator = "";

        protected string m_strName;
        protected string m_strDescription;
        /// <summary>
        /// Set by InitHTTPServer and cleared by OnDelete; GetURL returns an empty string while it
        /// is null.
        /// </summary>
        private TemplateDataSource.DataSourceHTTPDaemon m_httpServer;

        /// <summary>
        /// Lookups by name scan this list in insertion order; AddInputStream never adds a second
        /// stream with an existing name.
        /// </summary>
        protected List<DSInputStream> m_arrInputStreams = new List<DSInputStream>();
        /// <summary>
        /// Holds DSOutputStream objects; the foreach casts in this class expect nothing else here.
        /// </summary>
        protected ArrayList m_arrOutputStreams = new ArrayList();
        protected ArrayList m_arrServices = new ArrayList();

        protected int m_nListeningPort;
        protected string m_strListeningAddress;

        /// <summary>
        /// Relative to the process working directory until InitHTTPServer receives another path.
        /// </summary>
        protected string m_strStoragePath = ".\\";

        public DataSource(string  strName)
        {
            m_strName = strName;
        }

        /// <summary>
        /// Records the requested port and address, starts the daemon with the current storage path,
        /// then overwrites m_nListeningPort with the port the daemon reports, so the field ends up
        /// holding the port actually in use.
        /// </summary>
        public virtual void InitHTTPServer(int nPort, string strIPAddress)
        {
            m_nListeningPort = nPort;
            m_strListeningAddress = strIPAddress;
            InitHTTPServer(nPort, strIPAddress, m_strStoragePath);
            m_nListeningPort = m_httpServer.GetListeningPort();
        }

        /// <summary>
        /// m_httpServer must be set here, because the two-argument overload reads its port right
        /// after this returns. The datasource registers itself and the daemon is started before the
        /// URL is printed.
        /// </summary>
        public virtual void InitHTTPServer(int nPort,string strIPAddress, string strStoragePath)
        {
            m_strStoragePath = strStoragePath;
            m_httpServer = new TemplateDataSource.DataSourceHTTPDaemon(nPort, strIPAddress);
            m_httpServer.AddDataSource(this);
            m_httpServer.Start();
            Console.WriteLine(GetURL());
        }

        public string GetURL()
        {
            if (m_httpServer == null)
            {
                return "";
            }
            string strURL = "http://";
            strURL += m_httpServer.GetListeningIP();
            strURL += ":";
            int nPort = m_httpServer.GetListeningPort();
            strURL += nPort.ToString();
            strURL += "/";
            strURL += m_strName;

            return strURL;
        }

        /// <summary>
        /// Starts each input stream's collector in insertion order; with no input streams nothing
        /// happens.
        /// </summary>
        public virtual void StartCollector()
        {
            foreach (DSInputStream stream in m_arrInputStreams)
            {
                stream.StartCollector();
            }
        }

        public string GetStoragePath()
        {
            return m_strStoragePath;
        }

        // Management of the datasource identifier and description
        public string GetName()
        {
            return m_strName;
        }

        public void SetDescription(string  strDescription)
        {
            m_strDescription = strDescription;
        }
        public string GetDescription()
        {
            return m_strDescription;
        }

        // Management of commands, capabilities
        public virtual ArrayList GetCommands()
		{
			// A new list is built on each call, so callers may change it without affecting later
			// calls; the three built-in commands are synchronous and have no display.
			ArrayList arrCommands = new ArrayList();
			DSCommand cmd = new DSCommand();
            cmd.m_strName = "Start";
            cmd.m_strDescription = "Start the activity in this datasource";
            cmd.m_displayType = DSCommand.DSDisplayType.withoutDisplay;
            cmd.m_cmdCallType = DSCommand.DSCommandCallType.sync;
			arrCommands.Add(cmd);

			cmd = new DSCommand();
            cmd.m_strName = "Stop";
            cmd.m_strDescription = "Stop the activity in this datasource";
            cmd.m_displayType = DSCommand.DSDisplayType.withoutDisplay;
            cmd.m_cmdCallType = DSCommand.DSCommandCallType.sync;
			arrCommands.Add(cmd);

            cmd = new DSCommand();
            cmd.m_strName = "Pause";
            cmd.m_strDescription = "Pause the activity in this datasource";
            cmd.m_displayType = DSCommand.DSDisplayType.withoutDisplay;
            cmd.m_cmdCallType = DSCommand.DSCommandCallType.sync;
			arrCommands.Add(cmd);

			return arrCommands;
		}

		public virtual ArrayList GetServices()
		{
			// Returns the live list, so anything a caller adds or removes changes this
			// datasource's services.
			return m_arrServices;
		}

		public virtual void AddService(DSService service)
		{
			m_arrServices.Add(service);
		}

		public virtual DSService GetService(string strService)
		{
			// The first service whose name is exactly equal wins; null when none matches.
			foreach(DSService ser in m_arrServices)
			{
				if(ser.m_strName == strService)
				{
					return ser;
				}
			}
			return null;
		}

		public virtual string GetCommandDescription(string strCommand)
		{
            // Goes through GetCommands so overridden command lists count; if several commands
            // share a name the last description is kept, and an unknown name yields an empty
            // string.
            string strDescription = "";
            foreach (DSCommand cmd in GetCommands())
            {
                if (cmd.m_strName == strCommand)
                {
                    strDescription = cmd.m_strDescription;
                }
            }
			return strDescription;
		}

        public string GetCommandsAsString()
		{
			string strCommands = "";
			ArrayList arrCommands = GetCommands();
			foreach(DSCommand cmd in arrCommands)
			{
				// One line per command; enum fields print their member names, so with an empty
				// prefix a command without parameters gives
				// Start/display:withoutDisplay/call:sync/Start the activity in this datasource
				// followed by the line ending.
				strCommands += m_strPrefixSeparator + cmd.m_strName + 
					"/display:" + cmd.m_displayType + "/call:" + cmd.m_cmdCallType;
				foreach(DSCommand.DSCommandParameter param in cmd.m_arrInputParams)
				{
					// Each parameter adds /param:name:type:min:max:default:step, with the type
					// turned into text by DSUtils.AttributeType2String.
					strCommands += "/param:" + param.m_strName + ":" + 
						DSUtils.AttributeType2String(param.m_type) + ":" + 
						param.m_strMinValue + ":" + param.m_strMaxValue + ":" +
						param.m_strDefaultValue + ":" + param.m_strStep;
				}
                strCommands += "/" + cmd.m_strDescription + DataSource.m_strEndLine;
			}
			return strCommands;
		}

		public string GetServicesAsString()
		{
			string strServices = "";
			ArrayList arrServices = GetServices();
			foreach(DSService dsService in arrServices)
			{
				strServices += m_strPrefixSeparator + dsService.m_strName + DataSource.m_strEndLine;
                // The second line ending leaves a blank line after each service name.
                strServices += DataSource.m_strEndLine;
			}
			return strServices;
		}

		// Life cycle control
        public virtual void OnStart(NetworkResponse networkResponse)
		{
            // The same NetworkResponse copy is passed to each input stream in turn.
            foreach (DSInputStream stream in m_arrInputStreams)
            {
                stream.OnStart(networkResponse);
            }
		}

        public virtual void OnStop(NetworkResponse networkResponse)
		{
            foreach (DSInputStream stream in m_arrInputStreams)
            {
                stream.OnStop(networkResponse);
            }
		}

		public virtual void OnPause(NetworkResponse networkResponse)
		{
            foreach (DSInputStream stream in m_arrInputStreams)
            {
                stream.OnPause(networkResponse);
            }
		}

		public virtual void OnDelete()
		{
			// Only drops the daemon reference; GetURL returns an empty string afterwards.
			m_httpServer = null;
		}

        public virtual string ExecuteCommand(string strCommand, Hashtable htParams, ref NetworkResponse networkResponse)
        {
            // A command name matching no case still answers OK. Delete is handled here although
            // GetCommands does not list it.
            string strAnswer = "OK";
            switch (strCommand)
            {
                case "Start":
                    OnStart(networkResponse);
                    break;
                case "Stop":
                    OnStop(networkResponse);
                    break;
                case "Pause":
                    OnPause(networkResponse);
                    break;
                case "Delete":
                    OnDelete();
                    break;
            }
            return strAnswer;
        }

        public virtual string ExecuteService(DSService service, Hashtable htParams)
        {
            // The base accepts any service and reports OK without doing anything.
            string strAnswer = "OK";
            return strAnswer;
        }

        public virtual string GetPropertiesPage()
        {
            string strHTML = "";
            strHTML += "<html><body>" + m_strDescription + "</body></html>";
            return strHTML;
        }

        public void SetPropertiesFromString(string strProperties)
        {
            Hashtable htParams = new Hashtable();
            // Pairs may be split by CR, LF or &, so "a=1&b=2" and the two lines a=1 and b=2 give
            // the same table.
            char[] charSeparator = new char[] { '\r', '\n', '&' };
            string[] strLines = strProperties.Split(charSeparator, StringSplitOptions.RemoveEmptyEntries);
            foreach (string strLine in strLines)
            {
                // Splits at the first '=' only, so "b=x=y" gives name b and value x=y. Lines with
                // no '=' or starting with '=' are skipped, a repeated name keeps its last value,
                // and all values stay strings.
                int nIndexSeparator = strLine.IndexOf('=');
                if (nIndexSeparator > 0)
                {
                    string strName = strLine.Substring(0, nIndexSeparator);
                    string strValue = strLine.Substring(nIndexSeparator + 1);
                    htParams[strName] = strValue;
                }
            }
            SetProperties(htParams);
        }

        public virtual void SetProperties(Hashtable hashTable)
        {
            // To be used by children
        }

        public virtual string GetStructureAsString()
        {
            // Display main datasource configutation
            // datasource
            // input/s
            // output/s
            string strAnswer = "";
            // Writes the name, then an indented "inputs" header with each input name indented
            // twice, then the same for outputs, each line closed by m_strEndLine.
            strAnswer = strAnswer + m_strPrefixSeparator + GetName() + m_strEndLine;
            strAnswer = strAnswer + "\t" + m_strPrefixSeparator + "inputs" + m_strEndLine;
            foreach (DSInputStream stream in m_arrInputStreams)
            {
                strAnswer = strAnswer + "\t\t" + m_strPrefixSeparator + stream.GetName() + m_strEndLine;
            }
            strAnswer = strAnswer + "\t" + m_strPrefixSeparator + "outputs" + m_strEndLine;
            foreach (DSOutputStream stream in m_arrOutputStreams)
            {
                strAnswer = strAnswer + "\t\t" + m_strPrefixSeparator + stream.GetName() + m_strEndLine;
            }

            return strAnswer;
        }

        // Value management, filled by children
        public abstract void GetValues(DSOutputStream stream, DSFilter dsFilter, long nItemPosition, ArrayList arrValues);

        // If count is not supported, return 1
        public virtual long GetCount(DSOutputStream stream)
        {
            // 1 is the fallback for datasources that can only report a current value.
            return 1;
        }

        public virtual ArrayList GetArrayForValues(DSOutputStream stream)
        {
            return stream.GetArrayForValues();
        }

        // For Pull methods used by publish services
        public virtual string GetValueAsString(DSOutputStream stream, DSFilter dsFilter, long nItemPosition, bool bEncode)
        {
            // These overloads pass either an item position, values the caller already fetched, or
            // neither; each hands its arguments unchanged to the stream.
            return stream.GetValueAsString(dsFilter, nItemPosition, bEncode);
        }

        public virtual string GetValueAsString(DSOutputStream stream, DSFilter dsFilter, ArrayList arrValues, bool bEncode)
        {
            return stream.GetValueAsString(dsFilter, arrValues, bEncode);
        }

        public string GetValueAsString(DSOutputStream stream, DSFilter dsFilter, bool bEncode)
        {
            return stream.GetValueAsString(dsFilter, bEncode);
        }

        public string GetValuesAsString(DSOutputStream stream, DSFilter dsFilter, long nLastItemsCount, bool bEncode)
        {
            return stream.GetValuesAsString(dsFilter, nLastItemsCount, bEncode);
        }

        // For Push methods, if supported by the datasource, no need for a management timer at the datasource
        public virtual void StartPush_GetValue(DSOutputStream stream, DSFilter dsFilter, NetworkResponse nr)
        {
            // The copy given to OnStart is marked kept alive and opened but keeps the client's
            // stream and encode flag; the unchanged nr goes to AddStream and the data stream.
            // OnStart runs before the stream is added.
            NetworkResponse nr1 = new NetworkResponse();
            nr1.m_ns = nr.m_ns;
            nr1.m_bKeepAlive = true; 
            nr1.m_bOpened = true; 
            nr1.m_bEncode =  nr.m_bEncode;
            OnStart(nr1);
            DSDataStream dsStream = AddStream(stream, dsFilter, nr);
            dsStream.StartPush_GetValue(dsFilter, nr);
        }

        protected DSDataStream AddStream(string strStreamName, DSFilter dsFilter, NetworkResponse nr)
        {
            // An unknown name gives a null outputStream, which the overload below turns into a
            // null result.
            DSOutputStream outputStream = FindOutputStream(strStreamName);
            return AddStream(outputStream, dsFilter, nr);
        }

        protected DSDataStream AddStream(DSOutputStream outputStream, DSFilter dsFilter, NetworkResponse nr)
        {
            if (outputStream != null)
            {
                return outputStream.AddStream(dsFilter, nr);
            }
            else
            {
                return null;
            }
        }

        // Maintenance of streams, input and output
		public DSInputStream AddInputStream(string strStreamName)
		{
            // An existing stream with this name is returned as-is, so repeated calls with one name
            // yield the same object; AddOutputStream behaves the same way for outputs.
            DSInputStream inputStream = FindInputStream(strStreamName);
            if (inputStream != null)
            {
                return inputStream;
            }
            inputStream = new DSInputStream(strStreamName, this);
            m_arrInputStreams.Add(inputStream);
            return inputStream;
		}
        public StreamStructure GetInputStructure(string strInputName)
        {
            DSInputStream inputStream = FindInputStream(strInputName);
            if (inputStream != null)
            {
                // Null when no input stream has this name.
                return inputStream.GetInputStructure();
            }
            return null;
        }

		public DSOutputStream AddOutputStream(string strStreamName)
		{
            DSOutputStream outputStream = FindOutputStream(strStreamName);
            if (outputStream != null)
            {
                return outputStream;
            }
            outputStream = new DSOutputStream(strStreamName, this);
			m_arrOutputStreams.Add(outputStream);
            return outputStream;
		}

        public string GetOutputStreamsAsString()
        {
            string strAnswer = "";
            // Unlike GetStructureAsString, names are indented once under an "output" header;
            // GetInputStreamsAsString does the same for inputs.
            strAnswer = strAnswer + m_strPrefixSeparator + "output" + m_strEndLine;
            foreach (DSOutputStream stream in m_arrOutputStreams)
            {
                strAnswer = strAnswer + "\t" + stream.GetName() + m_strEndLine; ;
            }
            return strAnswer;
        }

        public DSInputStream GetInputStream(string strName)
        {
            return FindInputStream(strName);
        }

        public DSOutputStream GetOutputStream(string strName)
        {
            return FindOutputStream(strName);
        }

        public string GetInputStreamsAsString()
        {
            string strAnswer = "";
            strAnswer = strAnswer + m_strPrefixSeparator + "input" + m_strEndLine;
            foreach (DSInputStream stream in m_arrInputStreams)
            {
                strAnswer = strAnswer + "\t" + stream.GetName() + m_strEndLine; ;
            }
            return strAnswer;
        }

        public List<DSInputStream> GetInputStreams()
        {
            return m_arrInputStreams;
        }

        /// <summary>
        /// Linear scan with case-sensitive string equality; the first match is returned, or null.
        /// </summary>
        protected DSInputStream FindInputStream(string strName)
        {
            foreach (DSInputStream stream in m_arrInputStreams)
            {
                
                if (stream.GetName() == strName)
                {
                    return stream;
                }
            }
            return null;
        }

        protected DSOutputStream FindOutputStream(string strName)
        {
            foreach (DSOutputStream stream in m_arrOutputStreams)
            {
                if (stream.GetName() == strName)
                {
                    return stream;
                }
            }
            return null;
        }

		public void PushDataToConsumers(string strStreamName, string strValue)
		{
            // A name that matches no output stream is ignored without any signal.
            DSOutputStream outputStream = FindOutputStream(strStreamName);
            if (outputStream != null)
            {
                outputStream.PushDataToConsumers(strValue);
            }
		}

		public bool SendValueToConsumer(DSOutputStream stream, NetworkResponse nr, ArrayList arrValues)
		{
			// Formats with no filter and the client's encode flag; the result is the stream's own
			// send result.
			string strValue = GetValueAsString(stream, null, arrValues, nr.m_bEncode);
			return stream.SendValueToConsumer(nr, strValue);
		}

		public bool SendValueToConsumer(DSOutputStream stream, NetworkResponse nr, string  strValue)
		{
			return stream.SendValueToConsumer(nr,strValue);
		}

        /// <summary>
        /// Hook for subclasses; the base ignores incoming data.
        /// </summary>
        public virtual void OnReceiveData(DSInputStream dsStream, StreamStructure dsStructure, StreamValue dsValue)
        {
        }

    }

	public class DSFilter
	{
		/// <summary>
		/// Both lists run parallel to the structure's m_arrAttributes, with index i holding
		/// attribute i's rule list and selection flag; indexes stay valid only while the attribute
		/// list keeps its order and length.
		/// </summary>
		private StreamStructure m_streamStructure = null;
		private ArrayList m_arrAttributeRules = new ArrayList();
		private ArrayList m_arrAttributePresence = new ArrayList();

		public DSFilter(StreamStructure streamStructure)
		{
			// A new filter has no rules and no attribute selected.
			m_streamStructure = streamStructure;
			foreach(DSAttribute attribute in m_streamStructure.m_arrAttributes)
			{
				m_arrAttributeRules.Add(new ArrayList());
				m_arrAttributePresence.Add(false);
			}
		}

		public void AddAttributePresence(string strAttribute)
		{
			// "*" selects every attribute; any other name selects a single attribute, and a name
			// not in the structure changes nothing.
			if(strAttribute == "*")
			{
				for(int i=0; i<m_arrAttributePresence.Count; i++)
				{
					m_arrAttributePresence[i] = true;
				}
				return;
			}
			int nAttIndex = 0;
			DSAttribute attribute = m_streamStructure.FindAttribute(strAttribute, out nAttIndex);
			if(attribute != null)
			{
				m_arrAttributePresence[nAttIndex] = true;
			}
		}

		public bool AttributeSelected(string strAttribute)
		{
			int nAttIndex = -1;
			m_streamStructure.FindAttribute(strAttribute, out nAttIndex);
			// A name that is not an attribute of the structure is not selected.
			return nAttIndex >= 0 && (bool)m_arrAttributePresence[nAttIndex];
		}

		public DSRule AddRule(string strRule)
		{
			// Operators are tried in the order =, <, >, and each must sit after the first
			// character. For "Hour>10" neither = nor < is found and > is at index 4, so the rule
			// "> 10" joins Hour's list. The rule is returned whether or not it was attached; with
			// an unknown attribute or no operator its fields stay null.
			DSRule rule = new DSRule();
			string strSeparator = "=<>";
			foreach(char cSeparator in strSeparator)
			{
				int nSepIndex = strRule.IndexOf(cSeparator);
				if(nSepIndex>0)
				{
					string strAttr = strRule.Substring(0,nSepIndex);
					string strValue = strRule.Substring(nSepIndex+1);
					int nAttIndex = -1;
					m_streamStructure.FindAttribute(strAttr, out nAttIndex);
					if(nAttIndex>=0)
					{
						ArrayList arrAttRules = (ArrayList)m_arrAttributeRules[nAttIndex];
						rule.m_strValue = strValue;
						rule.m_strOperator = cSeparator.ToString();
						arrAttRules.Add(rule);
					}
				}
			}
			return rule;
		}

		public bool CheckValues(ArrayList arrValues)
		{
			// Every rule of every attribute must hold, and a filter with no rules accepts any row.
			// Values are matched to rule lists by position, so arrValues must follow the
			// structure's attribute order.
			bool bCondition = true;
			int nAttIndex = 0;
			foreach(ArrayList arrAttributeRules in m_arrAttributeRules)
			{
				foreach(DSRule rule in arrAttributeRules)
				{
					if(!CheckRule(rule, m_streamStructure.m_arrAttributes[nAttIndex].m_atType, arrValues[nAttIndex]))
					{
						return false;
					}
				}
				nAttIndex++;
			}
			return bCondition;
		}

		protected bool CheckRule(DSRule rule, AttributeType at, object objValue)
		{
			// "=" compares the rule text with the value's ToString() for any type. "<" means value
			// below rule and ">" value above rule: with rule "<10" and int value 7, 10 > 7 so it
			// holds. Other types, unparsable rule text and unmet comparisons give false.
			bool bResult = false;
			if(rule.m_strOperator == "=" && rule.m_strValue == objValue.ToString())
			{
				return true;
			}
			if(at == AttributeType.AT_int)
			{
				// The value must be a boxed int, since unboxing any other boxed type to int
				// throws; the rule text is parsed as Int64, so it may lie outside int range.
				int  nValue = (int)objValue;
				long nRuleValue = 0;
				bool bRes = Int64.TryParse(rule.m_strValue, out nRuleValue);
				if(!bRes)
				{
					return false;
				}
				if(rule.m_strOperator == "<" && nRuleValue > nValue)
				{
					return true;
				}
                if (rule.m_strOperator == ">" && nRuleValue < nValue)
				{
					return true;
				}
			}
			if(at == AttributeType.AT_double)
			{
				double dSrcValue = (double)objValue;
				double dRuleValue = 0;
				// Invariant culture means the rule needs a dot as decimal separator, as in "2.5",
				// whatever the machine locale.
				bool bRes = Double.TryParse(rule.m_strValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out dRuleValue);
				if(!bRes)
				{
					return false;
				}
				if(rule.m_strOperator == "<" && dRuleValue > dSrcValue)
				{
					return true;
				}
                if (rule.m_strOperator == ">" && dRuleValue < dSrcValue)
				{
					return true;
				}
			}
			return bResult;
		}
	}

	public class DSRule
	{
		/// <summary>
		/// AddRule sets the operator to "=", "&lt;" or "&gt;"; the value stays text and is parsed
		/// again at each check.
		/// </summary>
		public string m_strValue;
		public string m_strOperator;

		public DSRule()
		{
		}
	}

	// World of datasources
	public class DataSourceAggregator
	{
		/// <summary>
		/// Adding a name twice keeps both entries; GetDataSource returns the first.
		/// </summary>
		protected ArrayList m_arrDataSources = new ArrayList();

		public DataSourceAggregator()
		{
		}

		public void AddDataSource(DataSource ds)
		{
			m_arrDataSources.Add(ds);
		}

		public string GetCapabilities()
		{
			// Lists each datasource name under a "datasources" header and ends with a "services"
			// header that has no entries below it.
			string strAnswer = DataSource.m_strPrefixSeparator + "datasources" + DataSource.m_strEndLine;
			foreach(DataSource ds in m_arrDataSources)
			{
				strAnswer = strAnswer + "\t" + DataSource.m_strPrefixSeparator + ds.GetName() + DataSource.m_strEndLine; ;
			}
			strAnswer = strAnswer + DataSource.m_strPrefixSeparator + "services" + DataSource.m_strEndLine;
			return strAnswer;
		}

		public DataSource GetDataSource(string strID)
		{
			DataSource ds = null;
			foreach(DataSource datasource in m_arrDataSources)
			{
				if(datasource.GetName() == strID)
				{
					return datasource;
				}
			}
			return ds;
		}
	}
}
