using System;
using System.Xml;
using System.Text;
using System.IO;
using System.Data;
using System.Net;

namespace BrineRia.SharePointExtensions{

	/// <summary>
	/// XmlUtility
	/// </summary>
	public sealed class XmlUtility {
	
		/// <summary>
		/// Static members only.
		/// </summary>
		private XmlUtility() {}
		
		/// <summary>
		/// Crea el primer nodo XML del documento.
		/// </summary>
		[Obsolete("Use XmlUtility from assembly BrineRia.Utils")]
		public static XmlElement AddRootElement(XmlDocument xdoc, string name) {
			XmlElement e = xdoc.CreateElement(name);
			xdoc.AppendChild(e);
			return e;
		}
		
		/// <summary>
		/// Agrega un nodo hijo a un nodo XML existente.
		/// </summary>
		[Obsolete("Use XmlUtility from assembly BrineRia.Utils")]
		public static XmlElement AddChildElement(XmlElement node, string name) {
			XmlElement e = node.OwnerDocument.CreateElement(name);
			node.AppendChild(e);
			return e;
		}
		
		/// <summary>
		/// Agrega un nodo hijo con texto a un nodo XML existente.
		/// </summary>
		[Obsolete("Use XmlUtility from assembly BrineRia.Utils")]
		public static XmlElement AddChildElement(XmlElement node, string name, string text) {
			XmlElement e = AddChildElement(node, name);
			e.InnerText = text;
			return e;
		}
		
		/// <summary>
		/// Agrega un atributo a un nodo XML existente.
		/// </summary>
		[Obsolete("Use XmlUtility from assembly BrineRia.Utils")]
		public static XmlAttribute AddAttribute(XmlElement node, string name, string value) {
			XmlAttribute attr = node.OwnerDocument.CreateAttribute(name);
			attr.Value = value;
			node.Attributes.Append(attr);
			return attr;
		}
		
		/// <summary>
		/// Agrega un nodo de texto a un nodo XML dado.
		/// </summary>
		[Obsolete("Use XmlUtility from assembly BrineRia.Utils")]
		public static XmlText AddText(XmlElement node, string value) {
			XmlText text = node.OwnerDocument.CreateTextNode(value);
			node.AppendChild(text);
			return text;
		}
		
		/// <summary>
		/// Crea un XmlReader para el XmlDocument que se obtiene a través
		/// de la URL indicada.
		/// </summary>
		/// <param name="url">Ruta del documento XML.</param>
		/// <param name="useCredentials">Indica si se usan credenciales.</param>
		public static XmlReader CreateReader(string url, bool useCredentials) {
			// true passes an empty access configuration and false passes null, which sets no
			// credentials.
			return CreateReader(url, useCredentials ? string.Empty : null);
		}
		
		/// <summary>
		/// Crea un XmlReader para el XmlDocument que se obtiene a través
		/// de la URL indicada.
		/// </summary>
		/// <param name="url">Ruta del documento XML.</param>
		/// <param name="access">Configuración de acceso.</param>
		public static XmlReader CreateReader(string url, string access) {
			// The URL must be absolute, otherwise the Uri constructor throws.
			Uri uri = new Uri(url);
			return CreateReader(uri, access);
		}
		
		/// <summary>
		/// Crea un XmlReader para el XmlDocument que se obtiene a través
		/// de la URL indicada.
		/// </summary>
		/// <param name="url">Uri del documento XML.</param>
		/// <param name="useCredentials">Indica si se usan credenciales.</param>
		public static XmlReader CreateReader(Uri url, bool useCredentials) {
			return CreateReader(url, useCredentials ? string.Empty : null);
		}
		public static XmlReader CreateReader(Uri url, string accessCfg) {
			XmlReader reader = null;
			if (url.IsFile) {
				XmlTextReader fileReader = new XmlTextReader(url.LocalPath);
				// A null resolver stops DTDs and external entities from being fetched.
				fileReader.XmlResolver = null;
				reader = fileReader;
			} else {
				Stream stream = null;
				try {
					WebClient wc = new WebClient();
					// Credentials are set only for a non-null configuration, including the empty
					// one.
					if (accessCfg != null) {
						AccessConfiguration a = AccessUtility.GetConfiguration(accessCfg);
						wc.Credentials = AccessUtility.CreateCredentials(a);
					}
					stream = wc.OpenRead(url.AbsoluteUri);
					
					XmlTextReader streamReader = new XmlTextReader(stream);
					streamReader.XmlResolver = null;
					reader = streamReader;
				} catch(Exception) {
					if (stream != null)
						stream.Close();
					throw;
				}
			}
			return reader;
		}
		
		/// <summary>
		/// Convierte un DataSet al valor de un campo Nota de SharePoint.
		/// </summary>
		internal static byte[] ConvertToBytes(DataSet dataSet) {
			return ConvertToBytes(dataSet, XmlWriteMode.IgnoreSchema);
		}
		
		/// <summary>
		/// Convierte un DataSet al valor de un campo Nota de SharePoint.
		/// </summary>
		internal static byte[] ConvertToBytes(DataSet dataSet, XmlWriteMode writeMode) {
			return ConvertToBytes(dataSet, writeMode, Encoding.UTF8);
		}

		/// <summary>
		/// Convierte un DataSet al valor de un campo Nota de SharePoint.
		/// </summary>
		internal static byte[] ConvertToBytes(DataSet dataSet, XmlWriteMode writeMode, Encoding encoding) {
			byte[] b = null;
			MemoryStream stream = null;
			XmlTextWriter textWriter = null;
			try {
				stream = new MemoryStream();
				// Encoding.UTF8 writes a byte-order mark at the start of the bytes.
				textWriter = new XmlTextWriter(stream, encoding);
				dataSet.WriteXml(textWriter, writeMode);
				// Flushes before ToArray so buffered output is included.
				textWriter.Flush();
				b = stream.ToArray();
			} finally {
				if (textWriter != null) textWriter.Close();
				if (stream != null) stream.Close();
			}
			return b;
		}
		
		/// <summary>
		/// Convierte una cadena XML al valor de un campo Nota de SharePoint.
		/// </summary>
		public static byte[] ConvertToBytes(string xml) {
			XmlDocument xdoc = new XmlDocument();
			xdoc.LoadXml(xml);
			return ConvertToBytes(xdoc);
		}
		
		/// <summary>
		/// Convierte un nodo XML en su cadena byte[].
		/// </summary>
		public static byte[] ConvertToBytes(XmlNode xdoc) {
			Encoding encoding = Encoding.UTF8;
			XmlDeclaration decl = null;
			byte[] b = null;
			
			// Only a declaration among the top-level child nodes is used.
			foreach (XmlNode node in xdoc.ChildNodes) {
				if (node is XmlDeclaration) {
					decl = node as XmlDeclaration;
					break;
				}
			}
			// Example: encoding="ISO-8859-1" gives Latin-1 bytes. A name the platform does not
			// know falls back to UTF-8.
			if (decl != null && decl.Encoding != null && decl.Encoding.Length > 0) {
				try {
					encoding = System.Text.Encoding.GetEncoding(decl.Encoding);
				} catch {}
			}
			MemoryStream stream = null;
			XmlTextWriter textWriter = null;
			try {
				stream = new MemoryStream();
				textWriter = new XmlTextWriter(stream, encoding);
				xdoc.WriteTo(textWriter);
				textWriter.Flush();
				b = stream.ToArray();
			} finally {
				if (textWriter != null) textWriter.Close();
				if (stream != null) stream.Close();
			}
			return b;
		}

		/// <summary>
		/// Devuelve una cadena codificada de acuerdo con la norma XML.
		/// </summary>
		public static string Encode(string s) {
			return Encode(s, false);
		}
		
		/// <summary>
		/// Devuelve una cadena codificada de acuerdo con la norma XML.
		/// </summary>
		public static string Encode(string s, bool encodeChars) {
			StringBuilder b = new StringBuilder();
			// Escapes & < > and the double quote, and passes the apostrophe through. A null s
			// throws.
			foreach(char c in s) {
				switch (c) {
					case '&': b.Append("&amp;"); break;
					case '>': b.Append("&gt;"); break;
					case '<': b.Append("&lt;"); break;
					case '"': b.Append("&quot;"); break;
					case '=':
					default :
						// Only chars above 128 become numeric references, e.g. é gives "&#233;".
						// 128 itself is written as is.
						if (encodeChars && c > 128) {
							b.Append("&#"); b.Append((int)c); b.Append(";");
						} else {
							b.Append(c);
						}
						break;
				}
			}
			return b.ToString();
		}
		
	}
}
