/*
 * Serves HTTP over TCP. Start binds a listener and runs an accept loop on a background thread, and
 * that loop hands each accepted client to a background thread of its own. Each connection thread
 * parses one request with a byte-by-byte state machine and lets the subclass fill the response
 * through OnResponse. It then writes either a complete response with a Content-Length or, for a
 * push, a header without a length followed by records that the response's datasource writes. Every
 * response announces "Connection: close" and the client is closed when the handler ends, so each
 * connection serves one request.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace HTTPDaemon
{
	/// <summary>
	/// The HTTP server: accepts connections on a background thread and answers each one on a
	/// thread of its own with a single response, built by OnResponse.
	/// </summary>
	public abstract class CsHTTPServer
	{
		/// <summary>
		/// Port as given; 0 lets the system pick a free one when Start binds the listener.
		/// </summary>
		private int				m_nPort;
		private string			m_strIPAddress;
		/// <summary>
		/// Null until Start runs; while it is null, GetListeningPort returns the configured port.
		/// </summary>
		private TcpListener		m_listener;

		/// <summary>
		/// Only stores the address and port. Nothing is parsed or bound until Start, so a bad
		/// address or a busy port fails there, not here.
		/// </summary>
		public CsHTTPServer( int nPort, string strIPAddress )
		{
			m_nPort			= nPort;
			m_strIPAddress	= strIPAddress;
		}

		public abstract void OnResponse( ref HTTPRequestStruct rq, ref HTTPResponseStruct rp, ref DataSource.NetworkResponse networkResponse );

		/// <summary>
		/// Binding happens on the caller's thread, so a bind failure throws from Start itself; only
		/// accepting runs in the background, and as a background thread it does not keep the
		/// process alive.
		/// </summary>
		public void Start()
		{
			m_listener	= new TcpListener( IPAddress.Parse( m_strIPAddress ), m_nPort );
			m_listener.Start();
			Thread	thread		= new Thread( new ThreadStart( AcceptConnections ) );
			thread.IsBackground	= true;
			thread.Start();
		}

		// Port 0 asks for a free port, so the bound port is read back from the listener.
		public int GetListeningPort()
		{
			if( m_listener == null )
				return m_nPort;
			return ((IPEndPoint)m_listener.LocalEndpoint).Port;
		}

		private void AcceptConnections()
		{
			while( true )
			{
				TcpClient	client		= m_listener.AcceptTcpClient();
				Thread		thread		= new Thread( new ParameterizedThreadStart( HandleConnection ) );
				thread.IsBackground		= true;
				thread.Start( client );
			}
		}

		private void HandleConnection( object objClient )
		{
			TcpClient	client	= (TcpClient)objClient;
			try
			{
				NetworkStream		ns	= client.GetStream();
				HTTPRequestStruct	rq	= new HTTPRequestStruct();
				HTTPResponseStruct	rp	= new HTTPResponseStruct();
				// Case-insensitive keys, so SendHeader finds a Content-Type that OnResponse set in
				// any case.
				rp.Headers	= new Hashtable( StringComparer.OrdinalIgnoreCase );
				// A request that fails to parse gets a 400 answer without OnResponse ever being
				// called.
				if( !ReadRequest( ns, ref rq ) )
				{
					rp.status	= (int)RespState.BAD_REQUEST;
					rp.BodyData	= Encoding.ASCII.GetBytes( "Bad Request" );
					SendResponse( ns, ref rp );
					return;
				}

				DataSource.NetworkResponse	networkResponse	= new DataSource.NetworkResponse();
				networkResponse.m_ns	= ns;
				OnResponse( ref rq, ref rp, ref networkResponse );
				if( rp.m_bPush )
				{
					// The records follow the headers until the client leaves, so no body and no length.
					SendHeader( ns, ref rp, -1 );
					// Carries the request's choice of string encoding to the datasource that
					// writes the pushed records.
					networkResponse.m_bEncode	= rp.m_bEncode;
					// Blocks this connection's thread for as long as the datasource keeps pushing;
					// the client is closed only after this returns.
					rp.m_DataSource.StartPush_GetValue( rp.m_dsOutputStream, rp.m_DataFilter, networkResponse );
				}
				else
				{
					SendResponse( ns, ref rp );
				}
			}
			catch( Exception )
			{
				// only this connection ends
			}
			finally
			{
				// Runs on every path, including the 400 answer, a finished push and a caught
				// exception.
				client.Close();
			}
		}

		/// <summary>
		/// Reads the request line, the query arguments, the headers and the body, one state after
		/// the other; false when the request is not HTTP.
		/// </summary>
		private bool ReadRequest( NetworkStream ns, ref HTTPRequestStruct rq )
		{
			rq.Method	= rq.URL	= rq.Version	= "";
			rq.Args		= new Hashtable();
			// Case-insensitive, so a Content-Length header in any case is found after parsing.
			rq.Headers	= new Hashtable( StringComparer.OrdinalIgnoreCase );
			RState	state		= RState.METHOD;
			// Shared by the query and header states; each state clears both after storing a pair.
			string	strKey		= "";
			string	strValue	= "";
			int		nByte;
			// Stops at the end of the stream or at the blank line after the headers; the body is
			// read separately below.
			while( state != RState.BODY && ( nByte = ns.ReadByte() ) >= 0 )
			{
				char	c	= (char)nByte;
				// Carriage returns are dropped everywhere, so lines may end in CRLF or in a bare
				// LF.
				if( c == '\r' )
					continue;
				// the request line ends before its version
				if( c == '\n' && state < RState.VERSION )
					return false;
				// Example: "hello there\r\n" reads "hello" as the method and "there" as the URL,
				// then hits the line end while still in URL, so it is refused with a 400.
				switch( state )
				{
					case RState.METHOD:
						if( c == ' ' )
							state	= RState.URL;
						else
							rq.Method	+= c;
						break;
					case RState.URL:
						if( c == '?' )
							state	= RState.URLPARM;
						else if( c == ' ' )
							state	= RState.VERSION;
						else
							rq.URL	+= c;
						break;
					case RState.URLPARM:
					case RState.URLVALUE:
						// A pair is stored at '&' or at the space that ends the target, and pairs
						// with an empty name are dropped. Only the first '=' splits a pair, and
						// both parts are percent-decoded, so "a=1&b=x%3Dy" gives a→1 and b→x=y.
						if( c == '&' || c == ' ' )
						{
							if( strKey != "" )
								rq.Args[Uri.UnescapeDataString( strKey )]	= Uri.UnescapeDataString( strValue );
							strKey	= strValue	= "";
							state	= c == ' ' ? RState.VERSION : RState.URLPARM;
						}
						else if( c == '=' && state == RState.URLPARM )
							state	= RState.URLVALUE;
						else if( state == RState.URLPARM )
							strKey	+= c;
						else
							strValue	+= c;
						break;
					case RState.VERSION:
						if( c == '\n' )
							state	= RState.HEADERKEY;
						else
							rq.Version	+= c;
						break;
					case RState.HEADERKEY:
						if( c == '\n' )
							state	= RState.BODY;
						else if( c == ':' )
							state	= RState.HEADERVALUE;
						else
							strKey	+= c;
						break;
					case RState.HEADERVALUE:
						if( c == '\n' )
						{
							// The value is trimmed, so "Host: x" stores "x"; a repeated header
							// keeps its last value.
							rq.Headers[strKey]	= strValue.Trim();
							strKey	= strValue	= "";
							state	= RState.HEADERKEY;
						}
						else
							strValue	+= c;
						break;
				}
			}
			// Also refuses a request whose version does not start with "HTTP/", e.g. "GET /
			// FTP/1.0".
			if( state != RState.BODY || !rq.Version.StartsWith( "HTTP/" ) )
				return false;

			// With no Content-Length, BodySize stays 0 from the fresh struct; a non-numeric length
			// refuses the request.
			if( rq.Headers.ContainsKey( "Content-Length" ) && !int.TryParse( (string)rq.Headers["Content-Length"], out rq.BodySize ) )
				return false;
			if( rq.BodySize > 0 )
			{
				rq.BodyData	= new byte[rq.BodySize];
				// Read may return fewer bytes than asked, so it loops until the whole body is in;
				// a stream that closes first fails the request.
				for( int nRead = 0, n; nRead < rq.BodySize; nRead += n )
				{
					n	= ns.Read( rq.BodyData, nRead, rq.BodySize - nRead );
					if( n <= 0 )
						return false;
				}
			}
			return true;
		}

		/// <summary>
		/// A negative nLength leaves out Content-Length, which the push path uses. The reason
		/// phrase is the RespState name with underscores turned into spaces, e.g. "HTTP/1.1 200
		/// OK".
		/// </summary>
		private void SendHeader( NetworkStream ns, ref HTTPResponseStruct rp, long nLength )
		{
			if( !rp.Headers.ContainsKey( "Content-Type" ) )
				rp.Headers["Content-Type"]	= "text/html";
			string	strHeader	= "HTTP/1.1 " + rp.status + " " + ((RespState)rp.status).ToString().Replace( '_', ' ' ) + "\r\n";
			foreach( DictionaryEntry header in rp.Headers )
				strHeader	+= header.Key + ": " + header.Value + "\r\n";
			if( nLength >= 0 )
				strHeader	+= "Content-Length: " + nLength + "\r\n";
			strHeader	+= "Connection: close\r\n\r\n";
			byte[]	bHeader	= Encoding.ASCII.GetBytes( strHeader );
			ns.Write( bHeader, 0, bHeader.Length );
		}

		private void SendResponse( NetworkStream ns, ref HTTPResponseStruct rp )
		{
			// A file stream, when set, is used instead of BodyData; its length goes into the
			// header before copying, and the stream is disposed here.
			if( rp.fs != null )
			{
				using( rp.fs )
				{
					SendHeader( ns, ref rp, rp.fs.Length );
					rp.fs.CopyTo( ns );
				}
				return;
			}
			// A null body is sent as an empty one with Content-Length 0.
			byte[]	bBody	= rp.BodyData ?? new byte[0];
			SendHeader( ns, ref rp, bBody.Length );
			ns.Write( bBody, 0, bBody.Length );
		}
	}
}
