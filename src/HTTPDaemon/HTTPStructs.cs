/*
 * Carries an HTTP exchange between parsing and answering. HTTPRequestStruct holds the parsed
 * method, URL, arguments, headers and body. HTTPResponseStruct holds status, headers and a body or
 * file stream, plus the datasource, output stream and filter that supply its values and flags for
 * encoding and push delivery. RState names one parser state per request part, and RespState holds
 * the numeric status codes.
 */
using System;
using System.Collections;

namespace HTTPDaemon
{
    public struct HTTPRequestStruct
    {
        public string Method;
        public string URL;
        public string Version;
        public Hashtable Args;
        public bool Execute;
        public Hashtable Headers;
        public int BodySize;
        public byte[] BodyData;
    }

    public struct HTTPResponseStruct
    {
        public int status;
        public string version;
        public Hashtable Headers;
        public int BodySize;
        public byte[] BodyData;
        public System.IO.FileStream fs;
        public bool m_bEncode;
        public bool m_bPush;
        public DataSource.DataSource m_DataSource;
        public DataSource.DSOutputStream m_dsOutputStream;
        public DataSource.DSFilter m_DataFilter;
    }

    // States of the request parser
    enum RState
    {
        METHOD = 0,
        URL,
        URLPARM,
        URLVALUE,
        VERSION,
        HEADERKEY,
        HEADERVALUE,
        BODY,
        OK
    }

    // HTTP response status codes
    enum RespState
    {
        /// <summary>
        /// Values equal the HTTP status numbers, so (int)RespState.NOT_FOUND is 404.
        /// </summary>
        OK = 200,
        BAD_REQUEST = 400,
        NOT_FOUND = 404
    }
}
