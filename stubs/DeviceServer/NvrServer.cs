// Small working replacement for the web pages of an ACTi NVR, which these machines lack: an HTTP server on
// 127.0.0.1 that answers the two pages the ACTi NVR driver asks for, from a data file of tables (see nvr.xml):
// one element a table, one ROW element a row, one attribute a column.
//   /customization/asp/GetDataXML.asp?OBJTABLE=..&OBJCOLUMN=..  every row of the table
//   /customization/asp/GetListXML.Asp?OBJCOLUMN=..&OBJTABLE=..&OBJPARAM=..  the rows that match OBJPARAM's STATUS,
//   its STARTTIME BETWEEN window and its CAMERA_ID
// The answer holds one DATA element a row, one child element a column asked for that the row has; a column asked
// as "CONVERT(CHAR ,X ,120 ) AS X" comes back as X in yyyy-MM-dd HH:mm:ss.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace Zaltevo.EasyView.Stubs
{
	public class NvrServer
	{
		private readonly HttpListener m_Listener = new HttpListener();
		private readonly XElement m_Data;

		public NvrServer(int Port, string DataFile)
		{
			m_Data = XElement.Load(DataFile);
			m_Listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
		}

		public void Start()
		{
			m_Listener.Start();
			new Thread(Serve) { IsBackground = true, Name = "NVR replacement" }.Start();
		}

		public void Stop()
		{
			m_Listener.Close();
		}

		private void Serve()
		{
			while (true)
			{
				HttpListenerContext context;
				try
				{
					context = m_Listener.GetContext();
				}
				catch
				{
					return;
				}
				try
				{
					byte[] body = Encoding.UTF8.GetBytes(Answer(context.Request.Url));
					context.Response.ContentType = "text/xml; charset=utf-8";
					context.Response.OutputStream.Write(body, 0, body.Length);
				}
				catch (Exception ex)
				{
					Console.Error.WriteLine("NVR replacement: " + ex.Message);
					context.Response.StatusCode = 404;
				}
				context.Response.Close();
			}
		}

		public string Answer(Uri Url)
		{
			Dictionary<string, string> query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (string pair in Url.Query.TrimStart('?').Split('&'))
			{
				int equal = pair.IndexOf('=');
				if (equal > 0 && !query.ContainsKey(pair.Substring(0, equal)))
					query.Add(pair.Substring(0, equal), Uri.UnescapeDataString(pair.Substring(equal + 1)));
			}
			string page = Url.AbsolutePath.ToLowerInvariant();
			IEnumerable<XElement> rows = m_Data.Element(query["OBJTABLE"]).Elements("ROW");
			if (page == "/customization/asp/getlistxml.asp")
				rows = rows.Where(row => Matches(row, query["OBJPARAM"]));
			else if (page != "/customization/asp/getdataxml.asp")
				throw new FileNotFoundException(Url.AbsolutePath);

			XElement answer = new XElement("XML");
			foreach (XElement row in rows)
			{
				XElement data = new XElement("DATA");
				foreach (string column in SplitColumns(query["OBJCOLUMN"]))
				{
					Match convert = Regex.Match(column, @"^CONVERT\s*\(\s*CHAR\s*,\s*(\w+)\s*,\s*120\s*\)\s*AS\s+(\w+)$", RegexOptions.IgnoreCase);
					XAttribute value = row.Attribute(convert.Success ? convert.Groups[1].Value : column);
					if (value == null)
						continue;
					data.Add(new XElement(convert.Success ? convert.Groups[2].Value : column,
						convert.Success ? ParseTime(value.Value).ToString("yyyy-MM-dd HH:mm:ss") : value.Value));
				}
				answer.Add(data);
			}
			return answer.ToString();
		}

		private static IEnumerable<string> SplitColumns(string Columns)
		{
			int depth = 0;
			StringBuilder column = new StringBuilder();
			foreach (char c in Columns + ",")
			{
				depth += c == '(' ? 1 : c == ')' ? -1 : 0;
				if (c == ',' && depth == 0)
				{
					yield return column.ToString().Trim();
					column.Clear();
				}
				else
				{
					column.Append(c);
				}
			}
		}

		private static bool Matches(XElement Row, string Param)
		{
			Match status = Regex.Match(Param, @"STATUS\s*=\s*'([^']*)'");
			if (status.Success && (string)Row.Attribute("STATUS") != status.Groups[1].Value)
				return false;
			Match camera = Regex.Match(Param, @"CAMERA_ID\s*=\s*(\d+)");
			if (camera.Success && (string)Row.Attribute("CAMERA_ID") != camera.Groups[1].Value)
				return false;
			Match window = Regex.Match(Param, @"STARTTIME\s+BETWEEN\s+'([^']*)'\s+AND\s+'([^']*)'");
			if (window.Success)
			{
				if (Row.Attribute("STARTTIME") == null)
					return false;
				DateTime start = ParseTime(Row.Attribute("STARTTIME").Value);
				return start >= ParseTime(window.Groups[1].Value) && start <= ParseTime(window.Groups[2].Value);
			}
			return true;
		}

		private static DateTime ParseTime(string Text)
		{
			return DateTime.Parse(Text, CultureInfo.InvariantCulture);
		}
	}
}
