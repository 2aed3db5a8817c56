// The SharePoint host: does SharePoint's part for the project's code, with the stand-in of stubs/Microsoft.SharePoint.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace SharePointHost
{
    /// <summary>
    /// One request handed to ASP.NET (HttpRuntime.ProcessRequest) in the web application's AppDomain: the request
    /// as it came (verb, path, query, headers, body), seen under the site's URL; the response is kept in memory.
    /// As in SharePoint, /_layouts/15/ and /_controltemplates/15/ under a web are the same files as at the root:
    /// ASP.NET is given the path from there on, while the raw URL (from which SPContext finds the web) stays.
    /// </summary>
    public sealed class HostWorkerRequest : SimpleWorkerRequest
    {
        private readonly Uri m_siteUri;
        private readonly string m_verb;
        private readonly string m_path;
        private readonly string m_filePath;
        private readonly string m_query;
        private readonly byte[] m_body;
        private readonly Dictionary<string, string> m_headers;
        private readonly MemoryStream m_output = new MemoryStream();
        private readonly ManualResetEvent m_done = new ManualResetEvent(false);
        private readonly List<KeyValuePair<string, string>> m_responseHeaders = new List<KeyValuePair<string, string>>();
        private int m_status = 200;

        /// <summary>
        /// A request for the path (with its query) on the site's server; body null for none.
        /// </summary>
        public HostWorkerRequest(Uri siteUri, string verb, string pathAndQuery, Dictionary<string, string> headers, byte[] body)
            : base(FilePath(pathAndQuery).TrimStart('/'), QueryPart(pathAndQuery), TextWriter.Null)
        {
            m_siteUri = siteUri;
            m_verb = verb;
            int q = pathAndQuery.IndexOf('?');
            m_path = q < 0 ? pathAndQuery : pathAndQuery.Substring(0, q);
            m_query = q < 0 ? "" : pathAndQuery.Substring(q + 1);
            m_filePath = FilePath(pathAndQuery);
            m_headers = headers ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            m_body = body ?? new byte[0];
            if (!m_headers.ContainsKey("Host"))
            {
                m_headers["Host"] = siteUri.Authority;
            }
            if (m_body.Length > 0)
            {
                m_headers["Content-Length"] = m_body.Length.ToString();
            }
        }

        private static string FilePath(string pathAndQuery)
        {
            int q = pathAndQuery.IndexOf('?');
            string path = Uri.UnescapeDataString(q < 0 ? pathAndQuery : pathAndQuery.Substring(0, q));
            foreach (string folder in new[] { "/_layouts/15/", "/_controltemplates/15/" })
            {
                int index = path.IndexOf(folder, StringComparison.OrdinalIgnoreCase);
                if (index > 0)
                {
                    return path.Substring(index);
                }
            }
            return path;
        }

        private static string QueryPart(string pathAndQuery)
        {
            int q = pathAndQuery.IndexOf('?');
            return q < 0 ? "" : pathAndQuery.Substring(q + 1);
        }

        public int Status
        {
            get { return m_status; }
        }

        public List<KeyValuePair<string, string>> ResponseHeaders
        {
            get { return m_responseHeaders; }
        }

        public byte[] Body
        {
            get { return m_output.ToArray(); }
        }

        /// <summary>
        /// Hands the request to ASP.NET and waits until it is answered.
        /// </summary>
        public void Process()
        {
            HttpRuntime.ProcessRequest(this);
            m_done.WaitOne();
        }

        public override string GetHttpVerbName()
        {
            return m_verb;
        }

        public override string GetHttpVersion()
        {
            // HTTP/1.0, so that a flushed response (a long operation) is not sent in chunks.
            return "HTTP/1.0";
        }

        public override string GetRawUrl()
        {
            return m_query.Length == 0 ? m_path : m_path + "?" + m_query;
        }

        public override string GetUriPath()
        {
            return m_filePath;
        }

        public override string GetFilePath()
        {
            return GetUriPath();
        }

        public override string GetPathInfo()
        {
            return "";
        }

        public override string GetServerName()
        {
            return m_siteUri.Host;
        }

        public override int GetLocalPort()
        {
            return m_siteUri.Port;
        }

        public override string GetRemoteAddress()
        {
            return "127.0.0.1";
        }

        public override string GetKnownRequestHeader(int index)
        {
            string value;
            return m_headers.TryGetValue(GetKnownRequestHeaderName(index), out value) ? value : null;
        }

        public override string GetUnknownRequestHeader(string name)
        {
            string value;
            return m_headers.TryGetValue(name, out value) ? value : null;
        }

        public override string[][] GetUnknownRequestHeaders()
        {
            List<string[]> unknown = new List<string[]>();
            foreach (KeyValuePair<string, string> header in m_headers)
            {
                if (GetKnownRequestHeaderIndex(header.Key) < 0)
                {
                    unknown.Add(new[] { header.Key, header.Value });
                }
            }
            return unknown.ToArray();
        }

        public override byte[] GetPreloadedEntityBody()
        {
            return m_body;
        }

        public override bool IsEntireEntityBodyIsPreloaded()
        {
            return true;
        }

        public override int ReadEntityBody(byte[] buffer, int size)
        {
            return 0;
        }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            m_status = statusCode;
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            m_responseHeaders.Add(new KeyValuePair<string, string>(GetKnownResponseHeaderName(index), value));
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            m_responseHeaders.Add(new KeyValuePair<string, string>(name, value));
        }

        public override void SendResponseFromMemory(byte[] data, int length)
        {
            m_output.Write(data, 0, length);
        }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (FileStream file = File.OpenRead(filename))
            {
                SendResponseFromFile(file.SafeFileHandle.DangerousGetHandle(), offset, length);
            }
        }

        public override void SendResponseFromFile(IntPtr handle, long offset, long length)
        {
            using (FileStream file = new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(handle, false), FileAccess.Read))
            {
                file.Seek(offset, SeekOrigin.Begin);
                byte[] buffer = new byte[length < 0 ? file.Length - offset : length];
                int read = file.Read(buffer, 0, buffer.Length);
                m_output.Write(buffer, 0, read);
            }
        }

        public override void FlushResponse(bool finalFlush)
        {
        }

        public override void EndOfRequest()
        {
            m_done.Set();
        }

        /// <summary>
        /// The value of a response header; null when none was sent.
        /// </summary>
        public string GetResponseHeader(string name)
        {
            foreach (KeyValuePair<string, string> header in m_responseHeaders)
            {
                if (string.Equals(header.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    return header.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// The response body as text.
        /// </summary>
        public string BodyText
        {
            get { return Encoding.UTF8.GetString(Body); }
        }
    }
}
