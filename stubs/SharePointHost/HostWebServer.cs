// The SharePoint host: does SharePoint's part for the project's code, with the stand-in of stubs/Microsoft.SharePoint.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace SharePointHost
{
    /// <summary>
    /// The host's web server: pages under /_layouts/15/ and /_controltemplates/15/ (deployed there from the hive's
    /// TEMPLATE/LAYOUTS and TEMPLATE/CONTROLTEMPLATES), rendered by Mono's System.Web.
    /// Requests are seen under the site's URL, so SPContext.Current finds the site and web of the path.
    /// </summary>
    public sealed class HostWebServer
    {
        private static readonly Regex s_input = new Regex(@"<input\b[^>]*>", RegexOptions.IgnoreCase);
        private static readonly Regex s_select = new Regex(@"<select\b([^>]*)>(.*?)</select>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex s_option = new Regex(@"<option\b[^>]*>", RegexOptions.IgnoreCase);
        private static readonly Regex s_textarea = new Regex(@"<textarea\b([^>]*)>(.*?)</textarea>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex s_attribute = new Regex(@"([\w:-]+)\s*=\s*(?:""([^""]*)""|'([^']*)')");

        private readonly Uri m_siteUri;
        private string m_lastUrl;
        private string m_lastPage;

        public HostWebServer(Uri siteUri)
        {
            m_siteUri = siteUri;
        }

        /// <summary>
        /// Requests the URL (absolute, or a path on the site's server); body null for a GET.
        /// </summary>
        public HostWorkerRequest Request(string verb, string url, Dictionary<string, string> headers, byte[] body)
        {
            string pathAndQuery = url.StartsWith("/", StringComparison.Ordinal) ? url : new Uri(url).PathAndQuery;
            HostWorkerRequest request = new HostWorkerRequest(m_siteUri, verb, pathAndQuery, headers, body);
            request.Process();
            m_lastUrl = url;
            m_lastPage = request.BodyText;
            return request;
        }

        /// <summary>
        /// Posts the form of the page back as a browser would (the page last answered for this URL, else a fresh GET):
        /// the form's fields with their values, the given ones (by name, or by the end of a name after '$') set or
        /// added; a button is sent only when given (an image button with its click position). A form with file inputs
        /// goes as multipart/form-data, a file input with the file at the path given as Name=@path.
        /// </summary>
        public HostWorkerRequest Post(string url, Dictionary<string, string> values)
        {
            string html = url == m_lastUrl ? m_lastPage : Request("GET", url, null, null).BodyText;
            List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
            Dictionary<string, string> optional = new Dictionary<string, string>();
            // Every input, select and textarea of the whole page is gathered and posted to the
            // given URL, whereas a browser sends only the fields of the submitted form, to that
            // form's action. A disabled field is sent here too, though a browser leaves it out.
            foreach (Match input in s_input.Matches(html))
            {
                Dictionary<string, string> a = Attributes(input.Value);
                string type = a.ContainsKey("type") ? a["type"].ToLowerInvariant() : "text";
                if (!a.ContainsKey("name"))
                {
                    continue;
                }
                if (type == "submit" || type == "button" || type == "image" || type == "reset" || type == "file"
                    || ((type == "checkbox" || type == "radio") && !a.ContainsKey("checked")))
                {
                    optional[a["name"]] = type;
                    continue;
                }
                fields.Add(new KeyValuePair<string, string>(a["name"], a.ContainsKey("value") ? a["value"] : (type == "checkbox" ? "on" : "")));
            }
            // Fields go in this order: inputs, then selects, then textareas. A browser sends them
            // in the page's order instead.
            foreach (Match select in s_select.Matches(html))
            {
                Dictionary<string, string> a = Attributes(select.Groups[1].Value);
                string value = null;
                foreach (Match option in s_option.Matches(select.Groups[2].Value))
                {
                    Dictionary<string, string> o = Attributes(option.Value);
                    // The first option is taken, then each selected one replaces it, so a multiple
                    // select sends only its last selected option, where a browser sends every
                    // selected one.
                    if (value == null || o.ContainsKey("selected"))
                    {
                        value = o.ContainsKey("value") ? o["value"] : "";
                    }
                }
                if (a.ContainsKey("name") && value != null)
                {
                    fields.Add(new KeyValuePair<string, string>(a["name"], value));
                }
            }
            foreach (Match textarea in s_textarea.Matches(html))
            {
                Dictionary<string, string> a = Attributes(textarea.Groups[1].Value);
                if (a.ContainsKey("name"))
                {
                    fields.Add(new KeyValuePair<string, string>(a["name"], HttpUtility.HtmlDecode(textarea.Groups[2].Value)));
                }
            }
            Dictionary<string, string> files = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> input in optional)
            {
                if (input.Value == "file")
                {
                    files[input.Key] = null;
                }
            }
            foreach (KeyValuePair<string, string> value in values)
            {
                string name = FieldName(value.Key, fields, optional.Keys);
                fields.RemoveAll(delegate(KeyValuePair<string, string> f) { return f.Key == name; });
                if (files.ContainsKey(name))
                {
                    files[name] = value.Value.TrimStart('@');
                    continue;
                }
                if (optional.ContainsKey(name) && optional[name] == "image")
                {
                    fields.Add(new KeyValuePair<string, string>(name + ".x", value.Value));
                    name += ".y";
                }
                fields.Add(new KeyValuePair<string, string>(name, value.Value));
            }
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (files.Count > 0)
            {
                return Request("POST", url, headers, Multipart(fields, files, headers));
            }
            StringBuilder body = new StringBuilder();
            foreach (KeyValuePair<string, string> field in fields)
            {
                body.Append(body.Length == 0 ? "" : "&").Append(HttpUtility.UrlEncode(field.Key)).Append('=').Append(HttpUtility.UrlEncode(field.Value));
            }
            headers["Content-Type"] = "application/x-www-form-urlencoded";
            return Request("POST", url, headers, Encoding.UTF8.GetBytes(body.ToString()));
        }

        /// <summary>
        /// The form as multipart/form-data, as a browser sends a form with file inputs: each file input with the
        /// content of the file at its path (given as Name=@path), or empty when none is given.
        /// </summary>
        private static byte[] Multipart(List<KeyValuePair<string, string>> fields, Dictionary<string, string> files, Dictionary<string, string> headers)
        {
            string boundary = "----HostFormBoundary" + Guid.NewGuid().ToString("N");
            headers["Content-Type"] = "multipart/form-data; boundary=" + boundary;
            MemoryStream body = new MemoryStream();
            foreach (KeyValuePair<string, string> field in fields)
            {
                Write(body, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + field.Key + "\"\r\n\r\n" + field.Value + "\r\n");
            }
            foreach (KeyValuePair<string, string> file in files)
            {
                Write(body, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + file.Key + "\"; filename=\"" + (file.Value == null ? "" : Path.GetFileName(file.Value))
                    + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
                byte[] content = file.Value == null ? new byte[0] : File.ReadAllBytes(file.Value);
                body.Write(content, 0, content.Length);
                Write(body, "\r\n");
            }
            Write(body, "--" + boundary + "--\r\n");
            return body.ToArray();
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static string FieldName(string key, List<KeyValuePair<string, string>> fields, IEnumerable<string> optional)
        {
            List<string> names = new List<string>(optional);
            names.AddRange(fields.ConvertAll(delegate(KeyValuePair<string, string> f) { return f.Key; }));
            foreach (string name in names)
            {
                if (name == key || name.EndsWith("$" + key, StringComparison.Ordinal))
                {
                    return name;
                }
            }
            return key;
        }

        private static Dictionary<string, string> Attributes(string tag)
        {
            Dictionary<string, string> attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in s_attribute.Matches(tag))
            {
                attributes[m.Groups[1].Value] = HttpUtility.HtmlDecode(m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
            }
            foreach (Match m in Regex.Matches(tag, @"\s(checked|selected)(?=[\s/>])", RegexOptions.IgnoreCase))
            {
                attributes[m.Groups[1].Value] = m.Groups[1].Value;
            }
            return attributes;
        }

        /// <summary>
        /// Writes the answer: the status (with the Location of a redirect), then the body.
        /// </summary>
        public static void Print(TextWriter output, HostWorkerRequest response)
        {
            string location = response.GetResponseHeader("Location");
            output.WriteLine("HTTP " + response.Status + (location == null ? "" : " Location: " + location));
            output.WriteLine(response.BodyText);
        }

        /// <summary>
        /// Serves HTTP on 127.0.0.1 at the port, one request after the other, until the program is stopped.
        /// </summary>
        public void Serve(int port)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("serving " + m_siteUri + " at http://127.0.0.1:" + port + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Answer(context);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error in " + context.Request.RawUrl + ": " + ex);
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in context.Request.Headers.AllKeys)
            {
                headers[name] = context.Request.Headers[name];
            }
            headers["Host"] = m_siteUri.Authority;
            MemoryStream body = new MemoryStream();
            context.Request.InputStream.CopyTo(body);
            HostWorkerRequest response = Request(context.Request.HttpMethod, context.Request.RawUrl, headers, body.ToArray());
            Console.WriteLine(context.Request.HttpMethod + " " + context.Request.RawUrl + " " + response.Status);
            context.Response.StatusCode = response.Status;
            foreach (KeyValuePair<string, string> header in response.ResponseHeaders)
            {
                if (string.Equals(header.Key, "Content-Length", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(header.Key, "Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                string value = header.Value;
                if (string.Equals(header.Key, "Location", StringComparison.OrdinalIgnoreCase))
                {
                    value = value.Replace(m_siteUri.GetLeftPart(UriPartial.Authority), "http://" + context.Request.UserHostName);
                }
                context.Response.AddHeader(header.Key, value);
            }
            byte[] data = response.Body;
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
        }
    }
}
