using System;
using System.Collections.Generic;
using System.Net.Http;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using ToolBox;

namespace ALDATO.Licensing
{
	/// <summary>
	/// Client of the licence service: the secure keys and the job credits come from it, and each
	/// refusal of it becomes the FaultException that the callers catch.
	/// </summary>
	public class LicenseManager
	{
		const string ServiceUrl = "https://licence.aldato.example/api/";

		public static readonly LicenseManager Instance = new LicenseManager();

		/// <summary>
		/// This machine's id: a hash of machine and user name.
		/// </summary>
		public static string UniqueID
		{
			get { return Toolbox.CalcMD5Hex(Environment.MachineName + "\\" + Environment.UserName, Encoding.UTF8); }
		}

		public static string RegKey
		{
			get { return (string)Ask("RegKey").Element("RegKey"); }
		}

		public static byte[] SecureKeys
		{
			get { return Convert.FromBase64String((string)Ask("SecureKeys").Element("Keys")); }
		}

		public int CreditsForInfo
		{
			get { return (int)Ask("Credits").Element("Credits"); }
		}

		/// <summary>
		/// Asks for credits for count items; count becomes the number of items the credits cover.
		/// Answers the secure keys for the job.
		/// </summary>
		public static byte[] StartJob(ref int count)
		{
			XElement answer = Ask("StartJob", new KeyValuePair<string, string>("count", count.ToString()));
			count = Math.Min(count, (int)answer.Element("Credits"));
			return Convert.FromBase64String((string)answer.Element("Keys"));
		}

		/// <summary>
		/// Bills the useful results of a job.
		/// </summary>
		public static void JobDone(int usefulResults)
		{
			Ask("JobDone", new KeyValuePair<string, string>("count", usefulResults.ToString()));
		}

		/// <summary>
		/// Posts one request; an answer other than success is a refusal, carried by a fault
		/// document (Code, Reason) or else by the HTTP status.
		/// </summary>
		static XElement Ask(string method, params KeyValuePair<string, string>[] values)
		{
			var form = new List<KeyValuePair<string, string>>(values)
			{
				new KeyValuePair<string, string>("uniqueId", UniqueID)
			};
			using (var client = new HttpClient())
			using (var request = new HttpRequestMessage(HttpMethod.Post, ServiceUrl + method) { Content = new FormUrlEncodedContent(form) })
			using (var response = client.SendLimited(request, CancellationToken.None))
			{
				string content = response.Content.ReadAsStringAsync().Result;
				if (response.IsSuccessStatusCode)
					return XElement.Parse(content);

				string code = response.StatusCode.ToString(), reason = response.ReasonPhrase ?? code;
				try
				{
					XElement fault = XElement.Parse(content);
					code = (string)fault.Element("Code") ?? code;
					reason = (string)fault.Element("Reason") ?? reason;
				}
				catch (System.Xml.XmlException)
				{
				}
				throw new FaultException(new FaultReason(reason), new FaultCode(code));
			}
		}
	}
}
