/*
 * Serves an HTTP interface over a set of data sources. The request path is split into segments,
 * and OnResponse dispatches on how many segments there are and on their text. Sources are
 * registered through AddDataSource into a shared DataSourceAggregator, which resolves the first
 * segment to a source. A reply is usually text that is ASCII-encoded into the body. File routes
 * instead hand an open file stream to the response, and the stream route sets push fields so the
 * response carries the source and output stream. A separate pattern list and object list are only
 * used to build plain listings.
 */
using System;
using System.Net.Sockets;
using HTTPDaemon;
using System.Collections;
using DataSource;
using Microsoft.Win32;
using System.IO;
using System.Text;



namespace TemplateDataSource
{
	#region custom objects

	/// <summary>
	/// Name and path pair stored by AddPattern; GetPatterns prints only the name.
	/// </summary>
	public class DSPattern
	{
		public string m_strName;
		public string m_strPath;
	};

	/// <summary>
	/// Name and URL pair stored by AddObject; GetObjects prints only the name.
	/// </summary>
	public class DSObject
	{
		public string m_strName;
		public string m_strURL;
	};

	#endregion		// custom objects


	public class DataSourceHTTPDaemon : CsHTTPServer
	{
		#region custom funcions

        /// <summary>
        /// Entries are kept in insertion order, and duplicate names are not rejected.
        /// </summary>
        private ArrayList                       m_arrPatterns                   = new ArrayList();
        private ArrayList                       m_arrObjects                    = new ArrayList();

		public virtual void AddPattern( string strName, string strPath )
		{
			DSPattern		dsp				= new DSPattern();

			dsp.m_strName	= strName;
			dsp.m_strPath	= strPath;
			m_arrPatterns.Add( dsp );
		}

		public virtual void AddObject( string strName, string strURL )
		{
			DSObject		dso				= new DSObject();

			dso.m_strName	= strName;
			dso.m_strURL	= strURL;
			m_arrObjects.Add( dso );
		}

		/// <summary>
		/// Builds a "/patterns" header line, then one tab-indented "/name" line per pattern in
		/// insertion order, each ended by DataSource.m_strEndLine. With no patterns, the result is
		/// just the header line; a name added twice appears twice.
		/// </summary>
		public string GetPatterns()
		{
			string            strTmp        = "/patterns" + DataSource.DataSource.m_strEndLine; 
            foreach ( DSPattern dsp in m_arrPatterns)
			{
                strTmp                      += "\t/" + dsp.m_strName + DataSource.DataSource.m_strEndLine; 
            }
            return strTmp;
		}

		/// <summary>
		/// Same layout as GetPatterns, with an "/objects" header over the registered object names.
		/// </summary>
		public string GetObjects()
		{
			string            strTmp        = "/objects" + DataSource.DataSource.m_strEndLine; 
            foreach ( DSObject dso in m_arrObjects)
			{
                strTmp                      += "\t/" + dso.m_strName + DataSource.DataSource.m_strEndLine; 
            }
            return strTmp;
		}
		#endregion	// custom functions


		#region DataSource functions

        /// <summary>
        /// Every route that names a data source looks up the first path segment here and treats a
        /// null result as "no such source".
        /// </summary>
        protected DataSourceAggregator m_DataSourceAggregator = new DataSourceAggregator();
        
        protected ArrayList m_arrConsumers = new ArrayList();

		/// <summary>
		/// Holds the default address until the constructor overwrites it with the address actually
		/// passed to the base server.
		/// </summary>
		protected string m_strListeningIP = "127.0.0.1";
		public string GetListeningIP()
		{
			return m_strListeningIP;
		}

		protected int m_nListeningPort = 80;

        /// <summary>
        /// Sources must be added here before requests can reach them, since every lookup goes
        /// through the aggregator.
        /// </summary>
        public void AddDataSource( DataSource.DataSource ds)
        {
            m_DataSourceAggregator.AddDataSource( ds );
        }

		/// <summary>
		/// Resolves both paths to absolute form and accepts the path only if it starts with the
		/// folder plus a trailing separator, ignoring case. For example, folder ".\files\" with
		/// path ".\files\..\x.txt" resolves outside the folder and returns false. Any exception
		/// from path resolution, such as invalid characters, also returns false.
		/// </summary>
		private static bool IsPathInFolder( string strFolder, string strPath )
		{
			try
			{
				string	strFullFolder	= Path.GetFullPath( strFolder );
				// The trailing separator stops a sibling folder such as "files2" from passing as a
				// prefix match of "files".
				if( !strFullFolder.EndsWith( Path.DirectorySeparatorChar.ToString() ) )
					strFullFolder	+= Path.DirectorySeparatorChar;
				return Path.GetFullPath( strPath ).StartsWith( strFullFolder, StringComparison.OrdinalIgnoreCase );
			}
			catch( Exception )
			{
				return false;
			}
		}

		/// <summary>
		/// Returns fixed HTML describing the URL grammar; it is sent when the path has no segments.
		/// </summary>
		protected string GetHelp()
		{
			string strHelp	= "<html><body>";
			strHelp	+= "<H1>Index of commands</H1><p>";
			strHelp	+= "<b>/</b> : this help<p>";
			strHelp	+= "<b><a href=\"/datasource\">/datasource</a></b> : get available datasources<p>";
			strHelp	+= "<b>/<i>datasource_name</i>: description of datasource <i>datasource_name</i><p>";
			strHelp	+= "<b>/<i>datasource_name</i>/desc</b> : description of datasource <i>datasource_name</i><p>";
			strHelp	+= "<b>/<i>datasource_name</i>/count</b>  number of items availables in the datasource <i>datasource_name</i><p>";
			strHelp	+= "<b>/<i>datasource_name</i>/attributes/</b> : description of the attributes <attributes>...<p>";
			strHelp	+= "<b>/<i>datasource_name</i>/properties/</b> : open an html page to set the properties of the datasource<p>";
			strHelp	+= "<b>General syntax: /datasource_name/attributes/command/filter/</b><p>";
			strHelp	+= "<b>/<i>datasource_name</i>/attributes/value/filter</b> : get the last item from the datasource <i>datasource_name</i><p>";
			strHelp	+= "<b>/<i>datasource_name</i>/attributes/value_push/filter</b> : get continuously the last item from the datasource <i>datasource_name</i><p>";
			strHelp	+= "<b>/<i>datasource_name</i>/attributes/values/filter</b> : get all available items from the datasource <i>datasource_name</i><p>";
			strHelp	+= "<b>/<i>datasource_name</i>/attributes/values/filter/<i>n</i></b> : get the last <i>n</i> items from the datasource <i>datasource_name</i><p>";
			strHelp	+= "<H1>Definitions (BNF)</H1><p>";
			strHelp	+= "filter::=rule{&rule}<p>";
			strHelp	+= "rule::=attribute_name operator value <p>";
			strHelp	+= "operator::= <b><</b>|<b>></b>|<b>=</b><p>";
			strHelp	+= "attribute::= *|attribute{,attribute}";
			strHelp	+= "<H1>Examples:</H1><p>";
			strHelp	+= "http://127.0.0.1/Time/*/value_push/Seconds>30&Hour<11<p>";
			strHelp	+= "http://127.0.0.1/Time/*/value/ID<1000<p>";
			strHelp	+= "http://127.0.0.1/Time/Hour,ID/value_push/ID<1000";
			strHelp	+= "<H1>Meta-commands</H1><p>";
			strHelp	+= "<b>/<i>datasource_name</i>/commands</b> : get available commands<p>";
			strHelp	+= "<b>/<i>datasource_name</i>/command/<cmd_name></b> : process the command <cmd_name><p>";
			strHelp	+= "</body></html>";
			return strHelp;
		}

		/// <summary>
		/// Passes the port and address to the base server and keeps its own copies, which
		/// GetListeningIP reports.
		/// </summary>
		public DataSourceHTTPDaemon(int nListeningPort, string strListeningIP)
			:base( nListeningPort, strListeningIP )
		{

			m_strListeningIP	= strListeningIP;
			m_nListeningPort	= nListeningPort;
		}

		/// <summary>
		/// Dispatches on the number of non-empty path segments, from zero to five; any other count
		/// yields "Unknown request!". Within one count the tests are separate if statements, but
		/// each compares the same segment against distinct literals, so at most one action runs.
		/// Text results accumulate in strResponse. The file routes return early with a stream
		/// instead of a body.
		/// </summary>
		public override void OnResponse(ref HTTPDaemon.HTTPRequestStruct rq, 
										ref HTTPDaemon.HTTPResponseStruct rp, 
										ref NetworkResponse networkResponse)
		{

			// The status is OK for every request, including unknown ones, which differ only by
			// their body text.
			rp.status = (int)RespState.OK;
			string strResponse	= "Unknown request!";

			string strURL		= rq.URL;
			char[] delimiterChars = { '/' };
			// Empty entries are dropped, so "/Time//desc/" yields ["Time", "desc"], the same as
			// "/Time/desc".
			string[] words = strURL.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);

			strResponse	= "";

			#region Main decisions
			if( words.Length == 0 )
			{
				#region default help
				strResponse += GetHelp();
				#endregion		// default help
			}
			else if( words.Length == 1 )
			{
				#region cases with one command
				string	strC1		= words[0];

				#region /datasource
				// The literal "datasource" is tested before the source lookup, so a source
				// registered under that name is not reachable through the one-segment route.
				if( strC1 == "datasource" )
				{
					strResponse	+=	m_DataSourceAggregator.GetCapabilities();
				}
				else
				{
					#region /datasource_name
					// datasource_name
					DataSource.DataSource		ds						= m_DataSourceAggregator.GetDataSource( strC1 );
					if( ds != null )
						strResponse	+=	ds.GetStructureAsString();
					#endregion		// /datasource_name
				}
				#endregion		// /datasource

				#endregion		// cases with one command
			}
			else if( words.Length == 2 )
			{
				#region cases with two command
				string strC1	= words[0];
				string strC2	= words[1];
				DataSource.DataSource ds	= m_DataSourceAggregator.GetDataSource( strC1 );

				if( ds != null )
				{
					#region /datasource_name
					// /datasource_name/struct
					if( strC2 == "struct" )
					{
						strResponse	+=	ds.GetStructureAsString();
					}

					#region /datasource_name/desc
					// /datasource_name/desc
					// desc
					if( strC2 == "desc" )
					{
						strResponse	+=	ds.GetDescription();
					}
					#endregion		// /datasource_name/desc

					#region /datasource_name/properties
					// /datasource_name/properties
					if( strC2 == "properties" )
					{
						strResponse	+=	ds.GetPropertiesPage();
					}
					// The body is decoded as ASCII, URL-unescaped and handed to the source. "OK"
					// is returned even when there is no body.
					if( strC2 == "setProperties" )
					{
						if( rq.BodyData != null )
						{
							string strProperties	= ASCIIEncoding.ASCII.GetString( rq.BodyData );
							strProperties			= System.Uri.UnescapeDataString( strProperties );
							ds.SetPropertiesFromString( strProperties );
						}
						strResponse	+=	"OK";
					}
					#endregion		// /datasource_name/properties

					#region /datasource_name/command
					// /datasource_name/command
					// 
					// command
					if( strC2 == "command" )
					{
						strResponse	+=	ds.GetCommandsAsString();
					}
					#endregion		// /datasource_name/command
					#region /datasource_name/input
					// /datasource_name/input
					// 
					// input
					if( strC2 == "input" )
					{
						strResponse	+=	ds.GetInputStreamsAsString();
					}
					#endregion		// /datasource_name/input

					#region /datasource_name/output
					// /datasource_name/output
					// 
					// output
					if( strC2 == "output" )
					{
						strResponse	+=	ds.GetOutputStreamsAsString();
					}
					#endregion		// /datasource_name/output

					#region /datasource_name/service
					// /datasource_name/service
					// 
					// service
					if( strC2 == "service" )
					{
						strResponse	+=	ds.GetServicesAsString();
					}
					#endregion		// /datasource_name/service
					#endregion		/datasource_name
				}
				else
				{
					#region /file
					// /file/
					// 
					// file
					if(strC1 == "file" )
					{
						// This route runs only when the first segment is not a source name. The
						// relative folder is resolved against the process working directory.
						string	strFolder	= @".\files\";
						string	strPath		= strFolder + strC2;
						// The containment check runs before File.Exists; a path that fails either
						// test falls through to "Unknown request!".
						if( IsPathInFolder( strFolder, strPath ) && File.Exists( strPath ) )
						{
							// The content type comes from the registry key for the file extension
							// under HKEY_CLASSES_ROOT, for example the "Content Type" value of
							// ".html". A missing key leaves strType empty, and no header is set.
							Microsoft.Win32.RegistryKey	key	= Registry.ClassesRoot.OpenSubKey( Path.GetExtension( strPath ) );
							string	strType	= key != null ? (string)key.GetValue("Content Type") : "";
							if( key != null )
								key.Close();

							// The opened stream becomes the reply, and returning here skips the
							// body assignment at the end of the method.
							rp.fs	= File.Open( strPath, FileMode.Open, FileAccess.Read, FileShare.Read );
							if( strType != "" )
								rp.Headers["Content-type"]	= strType;
							return;
						}
					}
					#endregion		// /file
				}
				#endregion		// cases with two commands
			}
			else if( words.Length == 3 )
			{
				#region cases with three command
				string strC1	= words[0];
				string strC2	= words[1];
				string strC3	= words[2];
				DataSource.DataSource ds	= m_DataSourceAggregator.GetDataSource( strC1 );

				if( ds != null )
				{
					#region /datasource_name
					#region /datasource_name/files
					// datasource_name/files
					// 
					// datasource_name
					if( strC2 == "files" )
					{
						// Files are served from the storage folder of the named source rather than
						// the shared ".\files\" folder, with the same containment check.
						string	strFolder	= ds.GetStoragePath() + "\\";
						string	strPath		= strFolder + strC3;
						if( IsPathInFolder( strFolder, strPath ) && File.Exists( strPath ) )
						{
							Microsoft.Win32.RegistryKey	key	= Registry.ClassesRoot.OpenSubKey( Path.GetExtension( strPath ) );
							string	strType	= key != null ? (string)key.GetValue("Content Type") : "";
							if( key != null )
								key.Close();

							rp.fs	= File.Open( strPath, FileMode.Open, FileAccess.Read, FileShare.Read );
							if( strType != "" )
								rp.Headers["Content-type"]	= strType;

							// remove the body
							rp.BodyData	= null;
							return;
						}
					}
					#endregion		// datasource_name/files

					#region /datasource_name/command/command_name
					// datasource_name/command/command_name
					if( strC2 == "command" )
					{
						// The query arguments are passed to the command, and networkResponse is
						// passed by reference so the command can change it.
						strResponse	+=	ds.ExecuteCommand( strC3, rq.Args, ref networkResponse );
					}
					#endregion		/datasource_name/command/command_name

					#endregion		// /datasource_name
				}
				#endregion		// cases with three commands
			}
			else if( words.Length == 4 )
			{
				#region cases with four command
				string strC1	= words[0];
				string strC2	= words[1];
				string strC3	= words[2];
				string strC4	= words[3];
				DataSource.DataSource ds	= m_DataSourceAggregator.GetDataSource( strC1 );

				if( ds != null )
				{
					#region /datasource_name/command/command_name/op
					// /datasource_name/command/command_name/op
					if( strC2 == "command" )
					{
						// Only the "desc" operation is handled; any other fourth segment leaves
						// the reply empty.
						if( strC4 == "desc" )
							strResponse += ds.GetCommandDescription( strC3 );
					}
					#endregion		/datasource_name/command/command_name/op

					#region /datasource_name/service
					// datasource_name/service
					// 
					// # datasource_name/service
					if( strC2 == "service" )
					{
						// get the service
						DSService	dsService	= ds.GetService( strC3 );

						// desc
						if( strC4 == "desc" )
						{
							strResponse	+=	dsService.GetDescription();
						}

						// struct
						if( strC4 == "struct" )
						{
							strResponse	+=	dsService.GetStruct();
						}

						// call
						if( strC4 == "call" )
						{
							// Runs the service with the query arguments and appends its text
							// result.
							strResponse	+=	ds.ExecuteService( dsService, rq.Args );
						}
					}
					#endregion		/datasource_name/service

					#region /datasource_name/input
					// datasource_name/input
					// 
					// # datasource_name/input
					if( strC2 == "input" )
					{
						// An unknown input name returns null, and the reply falls back to "Unknown
						// request!".
						DSInputStream	dsIn	= ds.GetInputStream( strC3 );

						if( dsIn != null )
						{
							// desc
							if( strC4 == "desc" )
							{
								strResponse	+=	dsIn.GetDescription();
							}

							// struct
							if( strC4 == "struct" )
							{
								strResponse	+=	dsIn.GetStructureAsString();
							}

							// connection
							if( strC4 == "connection" )
							{
								strResponse	+=	dsIn.GetConnectionsAsString();
							}
						}
					}
					#endregion		/datasource_name/input

					#region /datasource_name/output
					// datasource_name/output
					// 
					// # datasource_name/output
					if( strC2 == "output" )
					{
						DSOutputStream	dsOut	= ds.GetOutputStream( strC3 );

						if( dsOut != null )
						{
							// desc
							if( strC4 == "desc" )
							{
								strResponse	+=	dsOut.GetDescription();
							}

							// struct
							if( strC4 == "struct" )
							{
								strResponse	+=	dsOut.GetStructureAsString();
							}

							// connection
							if( strC4 == "connection" )
							{
								strResponse	+=	dsOut.GetConnectionsAsString();
							}

							// count
							if( strC4 == "count" )
							{
								// Reports the number of items currently held by this output
								// stream.
								strResponse	+=	ds.GetCount( dsOut ).ToString();
							}

							// item
							if( strC4 == "item" )
							{
                                // encode the return value (the strings resulted by removing <,>,&)        
                                bool	encodeReturn	= true;
                                // Encoding is always on here, and the null argument applies no
                                // filter.
                                strResponse	+=	ds.GetValueAsString( dsOut, null, encodeReturn );
							}

							// items
							if( strC4 == "items" )
							{
                                // encode the return value (the strings resulted by removing <,>,&)        
                                bool	encodeReturn	= true;
								// Only the exact value "false" disables encoding; any other value
								// keeps it. The key is removed from rq.Args whenever it is
								// present.
								if( rq.Args != null && rq.Args.ContainsKey( "encode" ) )
								{
									string	strEncode	= rq.Args["encode"] as string;
									if( strEncode == "false" )
									{
										encodeReturn	= false;
									}

									// remove the encode argument from the command line
									rq.Args.Remove("encode");
								}
								// Passing the stream's full count asks for every available item.
								strResponse	+=	ds.GetValuesAsString( dsOut, null, ds.GetCount( dsOut ), encodeReturn );
							}

							// stream
							if( strC4 == "stream" )
							{
                                // encode the return value (the strings resulted by removing <,>,&)        
                                bool	encodeReturn	= true;
								if( rq.Args != null && rq.Args.ContainsKey( "encode" ) )
								{
									string	strEncode	= rq.Args["encode"] as string;
									if( strEncode == "false" )
									{
										encodeReturn	= false;
									}

									// remove the encode argument from the command line
									rq.Args.Remove("encode");
								}

								// Only marks the response for pushing and attaches the source and
								// output stream. strResponse stays empty, so the body set at the
								// end is "Unknown request!".
								rp.m_bPush		= true;
                                rp.m_bEncode    = encodeReturn;
								rp.m_DataSource	= ds;
								rp.m_dsOutputStream	= dsOut;
							}
						}
					}
					#endregion		/datasource_name/output
				}
				#endregion		// cases with four commands
			}
			else if( words.Length == 5 )
			{
				#region cases with five command
				string strC1	= words[0];
				string strC2	= words[1];
				string strC3	= words[2];
				string strC4	= words[3];
				string strC5	= words[4];
				DataSource.DataSource ds	= m_DataSourceAggregator.GetDataSource( strC1 );

				if( ds != null )
				{
					#region /datasource_name/input/input_name
					// /datasource_name/input/input_name/
					// 
					// input
					if( strC2 == "input" )
					{
                        // The add and remove actions need a URL query argument. Without it nothing
                        // changes and the reply falls back to "Unknown request!".
                        DSInputStream dsIn        = ds.GetInputStream( strC3 );
                        if( dsIn != null )
                        {
                            // connection
                            if( strC4 == "connection" )
                            {
                                // add
						        if( strC5 == "add" )
						        {
                                    if( rq.Args != null && rq.Args.ContainsKey("URL") )
                                    {
                                        dsIn.AddSourceStream( rq.Args["URL"] as string );
                                        strResponse	+=	"OK";
                                    }
						        }

                                // remove
						        if( strC5 == "remove" )
						        {
                                    if( rq.Args != null && rq.Args.ContainsKey("URL") )
                                    {
                                        dsIn.RemoveSourceStream( rq.Args["URL"] as string );
                                        strResponse	+=	"OK";
                                    }
						        }

						        // removeAll
						        if( strC5 == "removeAll" )
						        {
                                    dsIn.RemoveAllSourceStreams();
                                    strResponse	+=	"OK";
						        }

                                // check
						        if( strC5 == "check" )
						        {
                                    // Does nothing beyond confirming that the source, input stream
                                    // and route exist.
                                    strResponse	+=	"OK";
						        }
                            }
                        }
					}
					#endregion		// /datasource_name/input

					#region /datasource_name/output
					// /datasource_name/output/output_name
					// 
					// output
					if( strC2 == "output" )
					{
						DSOutputStream	dsOut	= ds.GetOutputStream( strC3 );
						if(dsOut != null)
						{
							// item
							if( strC4 == "item" )
							{
								// TryParse sets its output to 0 on failure, overwriting this 1.
								// "3" gives 3, but "abc" gives 0.
								int		nIndex = 1;
								int.TryParse( strC5, out nIndex );

                                // encode the return value (the strings resulted by removing <,>,&)        
                                bool	encodeReturn	= true;
                                strResponse	+=	ds.GetValueAsString( dsOut, null, nIndex, encodeReturn );

							}

							// items
							if( strC4 == "items" )
							{
								// As with item, "5" requests 5 items, while a non-number such as
								// "x" requests 0.
								int		nItems = 1;
								int.TryParse( strC5, out nItems );

                                // encode the return value (the strings resulted by removing <,>,&)        
                                bool	encodeReturn	= true;
								strResponse	+=	ds.GetValuesAsString( dsOut, null, nItems, encodeReturn );
							}
						}

					}
					#endregion		// /datasource_name/output
				}
				#endregion		// cases with five commands
			}
			#endregion		// Main decisions

			// Covers every unmatched route, unknown source name, and action that produced no text.
			if( strResponse == "" )
			{
				strResponse	= "Unknown request!";
			}

			// ASCII encoding turns any character outside 0–127 into '?', so non-ASCII data does
			// not survive in the body.
			rp.BodyData	= ASCIIEncoding.ASCII.GetBytes(strResponse);

		}

		/// <summary>
		/// Uses the same splitting, help, lookup and fallback as OnResponse but a smaller route
		/// set. Its two-segment actions use an else-if chain, and it has a "value_push" route. It
		/// has no file, input, output or service routes.
		/// </summary>
		public void OnResponseOld(ref HTTPDaemon.HTTPRequestStruct rq, 
								  ref HTTPDaemon.HTTPResponseStruct rp, 
								  ref NetworkResponse networkResponse)
		{
			rp.status = (int)RespState.OK;

			string strURL		= rq.URL;
			char[] delimiterChars = { '/' };
			string[] words = strURL.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);

			string strResponse	= "";

			if( words.Length == 0 )
			{
				strResponse += GetHelp();
			}
			else if( words.Length == 1 )
			{
				string	strC1		= words[0];

				if( strC1 == "datasource" )
				{
					strResponse	+=	m_DataSourceAggregator.GetCapabilities();
				}
				else
				{
					DataSource.DataSource		ds						= m_DataSourceAggregator.GetDataSource( strC1 );
					if( ds != null )
						strResponse	+=	ds.GetStructureAsString();
				}
			}
			else if( words.Length == 2 )
			{
				string strC1	= words[0];
				string strC2	= words[1];
				DataSource.DataSource ds	= m_DataSourceAggregator.GetDataSource( strC1 );

				if( ds != null )
				{
					if( strC2 == "struct" )
					{
						strResponse	+=	ds.GetStructureAsString();
					}
					else if( strC2 == "desc" )
					{
						strResponse	+=	ds.GetDescription();
					}
					else if( strC2 == "properties" )
					{
						strResponse	+=	ds.GetPropertiesPage();
					}
					else if( strC2 == "command" )
					{
						strResponse	+=	ds.GetCommandsAsString();
					}
					else if( strC2 == "setProperties" )
					{
						if( rq.BodyData != null )
						{
							string strProperties	= ASCIIEncoding.ASCII.GetString( rq.BodyData );
							strProperties			= System.Uri.UnescapeDataString( strProperties );
							ds.SetPropertiesFromString( strProperties );
						}
						strResponse	+=	"OK";
					}
					else if( strC2 == "value_push" )
					{
						// Marks push with the source but sets no output stream or encode flag,
						// unlike the four-segment stream route in OnResponse.
						rp.m_bPush		= true;
						rp.m_DataSource	= ds;
					}
				}
			}
			else if( words.Length == 3 )
			{
				string strC1	= words[0];
				string strC2	= words[1];
				string strC3	= words[2];
				DataSource.DataSource ds	= m_DataSourceAggregator.GetDataSource( strC1 );

				if( ds != null && strC2 == "command" )
				{
					strResponse	+=	ds.ExecuteCommand( strC3, rq.Args, ref networkResponse );
				}
			}

			if( strResponse == "" )
			{
				strResponse	= "Unknown request!";
			}

			rp.BodyData	= ASCIIEncoding.ASCII.GetBytes(strResponse);
		}

		#endregion	// DataSource functions
    }
}
