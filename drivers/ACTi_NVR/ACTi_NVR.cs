/*
 * Drives a network video recorder through HTTP queries and per-tile player objects. Connect stores
 * the recorder's endpoint, host name and credentials and starts a background fetch of the
 * recorder's camera table; later calls repeat that fetch synchronously until one succeeds. Live
 * display, pan-tilt-zoom and playback calls arrive with a token whose m_DriverData keys two
 * hashtables, one of live-stream objects and one of playback objects, and each hashtable is locked
 * by the calls that use it. Cameras are found by matching a device's IP address against the cached
 * table. Playback fetches and caches a day's recording list per camera, picks a file covering the
 * requested time, and moves between files as the reported time stamp nears a file's end.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Net;
using System.Drawing;
using System.Windows.Forms;
using System.Collections;
using System.Runtime.InteropServices;
using AxnvUnifiedControlLib;

using Zaltevo.EasyView;
using Zaltevo.EasyView.Config;
using Zaltevo.EasyView.Controls;
using Zaltevo.EasyView.Driver;
using Zaltevo.EasyView.Enums;



namespace Zaltevo.EasyView.Driver.ACTi_NVR
{
	/// <summary>
	/// Holds one recorder connection; all caches are instance fields, so separate driver instances
	/// share nothing.
	/// </summary>
	public class CACTi_NVR : IDriver, IDriverCamera, IDriverEvent, IDriverPlayback, IDriverNVRServer, IDriverStream
	{
		/// <summary>
		/// Handlers added through eventDriver; each raise site tests this for null and invokes it
		/// synchronously on the thread that made the call.
		/// </summary>
		private delegateDriver m_delegateDriver;
		/// <summary>
		/// Fixed identity returned by the Guid property, the same for every instance.
		/// </summary>
		private System.Guid m_Guid = new System.Guid("032AAB67-0B0B-4f79-8B19-46DF7EFCC20A");
		
		// Non-static variables
		private IPEndPoint m_TargetEP = null;
		/// <summary>
		/// Credentials from Connect; they are handed to each live and playback object, while this
		/// class's own HTTP requests carry no credentials.
		/// </summary>
		private String m_Name = "";
		private String m_Password = "";

		// Host NVR
		private String m_HostName = null;

		/// <summary>
		/// Model strings filled by the constructor; a camera row whose CAMERA_MODEL matches none of
		/// them is dropped.
		/// </summary>
		ArrayList m_alCameraProperties = new ArrayList();
		/// <summary>
		/// Cached camera table parsed from the recorder; it is also the lock that serialises
		/// fetches, so a concurrent caller waits for a running fetch and then sees its result in
		/// m_GotCameraConfig.
		/// </summary>
		ArrayList m_alCameraConfig = new ArrayList();
		/// <summary>
		/// Per-day, per-camera recording lists shared by GetDayRecordings and SearchPlayback;
		/// emptied when the last playback stops and by Dispose.
		/// </summary>
		ArrayList m_alRecordingLists = new ArrayList();
		/// <summary>
		/// Filled only by GetNVREvents, in the order EventSorter gives.
		/// </summary>
		ArrayList m_alEvents = new ArrayList();
		/// <summary>
		/// Live-stream objects keyed by token.m_DriverData, at most one per key; the live and
		/// camera-control calls use this table as their lock.
		/// </summary>
		Hashtable m_htLiveStream = new Hashtable();
		/// <summary>
		/// Playback objects keyed by token.m_DriverData; the playback calls lock this table in the
		/// same way.
		/// </summary>
		Hashtable m_htPlayback = new Hashtable();
		/// <summary>
		/// Set once a camera-table fetch parses without an exception. While it is true,
		/// GetNVRCameraConfig returns at once, so the cached table is not refreshed.
		/// </summary>
		bool m_GotCameraConfig = false;
		// For playback searches. 
		// Allows a little time for NVR to time out and stop recording
		int m_SecurityMargin = 2;
		// For fast playback playback searches.
		// Allows a little time for NVR to time out and stop nominal speed playback
		int m_FastSecurityMargin = 8;
		
		/// <summary>
		/// Registers the sixteen model strings that parsed camera rows are matched against; six
		/// entries get a true first flag, and every entry gets a false second flag.
		/// </summary>
		public CACTi_NVR()
		{
			m_alCameraProperties.Add(new CNVRCameraProperties("1-CH Video Server", true, false));
			m_alCameraProperties.Add(new CNVRCameraProperties("2-CH Video Server", true, false));
			m_alCameraProperties.Add(new CNVRCameraProperties("4-CH Video Server", true, false));
			m_alCameraProperties.Add(new CNVRCameraProperties("8-CH Video Server", true, false));
			m_alCameraProperties.Add(new CNVRCameraProperties("16-CH Video Server", true, false));
			m_alCameraProperties.Add(new CNVRCameraProperties("IP Quad Video Server", true, false));
			m_alCameraProperties.Add(new CNVRCameraProperties("IP Camera", false, false));
			m_alCameraProperties.Add(new CNVRCameraProperties("IP Dome", false, false));
			m_alCameraProperties.Add(new CNVRCameraProperties("IP Speed Dome", false, false));
			m_alCameraProperties.Add(new CNVRCameraProperties("Video Transcoder", false, false));
			m_alCameraProperties.Add(new CNVRCameraProperties("IP Cube Camera", false, false));
			m_alCameraProperties.Add(new CNVRCameraProperties("IP PTZ Camera", false, false));
			m_alCameraProperties.Add(new CNVRCameraProperties("Megapixel IP Camera", false, false));
			m_alCameraProperties.Add(new CNVRCameraProperties("Megapixel IP Dome", false, false));
			m_alCameraProperties.Add(new CNVRCameraProperties("Megapixel IP Cube Camera", false, false));
			m_alCameraProperties.Add(new CNVRCameraProperties("Megapixel IP PTZ Camera", false, false));
		}

		#region IDriver Members
		/// <summary>
		/// Explicit accessors keep the handler list in m_delegateDriver, which the raise sites read
		/// directly.
		/// </summary>
		public event delegateDriver eventDriver
		{
			add    { m_delegateDriver = (delegateDriver) Delegate.Combine(m_delegateDriver, value); }
			remove { m_delegateDriver = (delegateDriver) Delegate.Remove (m_delegateDriver, value); }
		}
		/// <summary>
		/// Stops and disposes every live and playback object, then empties both tables and the
		/// recording-list cache. The camera table and the connection fields are kept, so
		/// IsConnected stays true.
		/// </summary>
		public void Dispose()
		{
			foreach(CACTi_NVRLive live in m_htLiveStream.Values)
			{
				live.StopStream();
				live.Dispose();
			}
			m_htLiveStream.Clear();
			
			foreach(CACTi_NVRPlayback playback in m_htPlayback.Values)
			{
				playback.StopPlayback();
				playback.Dispose();
			}
			m_htPlayback.Clear();
			
			m_alRecordingLists.Clear();
		}
		/// <summary>
		/// True once Connect has stored an endpoint, whether or not the camera-table fetch has
		/// succeeded.
		/// </summary>
		public bool IsConnected
		{
			get
			{
				return m_TargetEP != null;
			}
		}
		/// <summary>
		/// The setter accepts the value and discards it.
		/// </summary>
		public bool Active
		{
			set
			{
			}
		}
		/// <summary>
		/// All arguments are checked before any field is written, so a rejected call leaves the
		/// earlier connection state as it was.
		/// </summary>
		public void Connect(uint DeviceIdx, string Name, string Password, uint Priority, object[] Params)
		{
			// Only device 0 exists, matching the single entry in Devices.
			if (DeviceIdx != 0)
			{
				throw new System.ArgumentException("Device index out of range");
			}

			// Params[0] must be the recorder's IPEndPoint. Params[1] is not read. Params[2], when
			// it is a non-empty string, replaces the address as the host for all later HTTP
			// requests.
			if (Params.Length < 1)
			{
				throw new System.ArgumentException("Missing IP info");
			}
			if (Params[0].GetType() != typeof(IPEndPoint))
			{
				throw new System.ArgumentException(Params[0].ToString() + " is not " + typeof(IPEndPoint).ToString());
			}

			m_TargetEP = (IPEndPoint) Params[0];
			// The fallback uses only the endpoint's address, so the endpoint's port never appears
			// in the request URLs.
			if(Params.Length > 2 && Params[2] is string && ((string)Params[2]) != "")
			{
				m_HostName = (string) Params[2];
			}
			else
			{
				m_HostName = m_TargetEP.Address.ToString();
			}
			m_Name = Name;
			m_Password = Password;

			// Runs the fetch on a thread-pool thread through the delegate's BeginInvoke, so
			// Connect returns before the table exists. Later callers see the outcome through
			// m_GotCameraConfig and re-run the fetch themselves when it has not succeeded.
			CameraConfigHandler handler = new CameraConfigHandler(GetNVRCameraConfig);
			handler.BeginInvoke(m_HostName, new AsyncCallback(GetNVRCameraConfigCompleted), null);
		}				
		
		/// <summary>
		/// Debug.WriteLine only produces output in builds that define DEBUG.
		/// </summary>
		private void MyDebug(string str)
		{
			System.Diagnostics.Debug.WriteLine(str);
		}
		
		/// <summary>
		/// Tells the host which connection inputs to collect: name, password and IP.
		/// </summary>
		public enumConnectionParms ConnectionParms
		{
			get { return enumConnectionParms.Name|enumConnectionParms.Password|enumConnectionParms.IP; }
		}
		public IPEndPoint IP 
		{
			get { return m_TargetEP; }
		}

		public uint DeviceIdx
		{
			get { return 0; }
		}
		public System.Guid Guid
		{
			get { return m_Guid; }
		}
		public string Name
		{
			get { return "IP Easyview NVR"; }
		}
		/// <summary>
		/// A single entry, matching the only DeviceIdx that Connect accepts.
		/// </summary>
		public string[] Devices
		{
			get
			{
				string[] arStr = new string[1];

				arStr[0] = "IP Easyview NVR";

				return arStr;

			}
		}
		public string Info
		{
			get
			{
				return "IP Easyview NVR";
			}
		}
		#endregion // IDriver Members


		/// <summary>
		/// Writes one parsed camera row to debug output, with the password masked.
		/// </summary>
		private void printNVRCameraConfig(CNVRCameraConfig nvrCameraConfig)
		{
			MyDebug("ID=" + nvrCameraConfig.id);
			MyDebug("Name=" + nvrCameraConfig.name);
			MyDebug("Model=" + nvrCameraConfig.model);
			MyDebug("Server IP address=" + nvrCameraConfig.server_ip.ToString());
			MyDebug("User Name=" + nvrCameraConfig.username);
			MyDebug("Password=****");
			MyDebug("Video Server=" + nvrCameraConfig.videoServer.ToString());
			MyDebug("Audio On=" + nvrCameraConfig.audioOn.ToString());
			MyDebug("");
		}
		/// <summary>
		/// Only logs; the fetch result is carried by m_GotCameraConfig and m_alCameraConfig, not by
		/// this callback.
		/// </summary>
		private void GetNVRCameraConfigCompleted(IAsyncResult iftAR)
		{
			MyDebug("GetNVRCameraConfigCompleted");
		}
		/// <summary>
		/// Downloads the camera table as XML from the recorder's data page and rebuilds
		/// m_alCameraConfig from it. Each DATA element is one row, and its child elements are named
		/// after the requested columns. A row is kept only if its ID parses to a positive integer,
		/// its model is known, SERVER_IP parses, and name, username and password are non-empty. Any
		/// exception is logged and leaves m_GotCameraConfig false, so the next caller retries.
		/// </summary>
		private void GetNVRCameraConfig(string NvrIPAddr)
		{
			// The lock is held for the whole download, so live and playback calls that need the
			// table block until the request finishes.
			lock (m_alCameraConfig)
			{
				try
				{
					// Once a fetch has succeeded, the cached table is reused and NvrIPAddr is
					// ignored.
					if(m_GotCameraConfig)
					{
						return;
					}
					// Create an HTTP request that will list all the cameras
					string	httpRequest = "http://" + NvrIPAddr;
					// The column names requested here are the element names the parser below
					// matches exactly.
					httpRequest += "/customization/asp/GetDataXML.asp?";
					httpRequest += "OBJTABLE=CAMERA_CONFIGURATION&";
					httpRequest += "OBJCOLUMN=CAMERA_ID,CAMERA_NAME,CAMERA_MODEL,SERVER_IP,USERNAME,PASSWORD";
					MyDebug("GetNVRCameraConfig: httpRequest=" + httpRequest);

					// Synchronous request with no credentials attached; it blocks the caller,
					// still holding the lock, until the response arrives or the request fails.
					HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(httpRequest);
					HttpWebResponse response = (HttpWebResponse)request.GetResponse();
					System.IO.Stream receiveStream = response.GetResponseStream();

					Encoding encode = System.Text.Encoding.GetEncoding("utf-8");
					StreamReader readStream = new StreamReader(receiveStream, encode);

					StringBuilder strBuilder = new StringBuilder();
					char[] read = new char[256];
					// Reads in 256-character chunks until Read returns 0 at the end of the stream.
					int count = readStream.Read(read, 0, 256);

					while (count > 0) 
					{
						strBuilder.Append(read, 0, count);
						count = readStream.Read(read, 0, 256);
					}
					response.Close();
					readStream.Close();
					// Cleared only after the whole body has arrived, so a failed request leaves
					// the previous table untouched; an XML error after this point leaves the table
					// empty and the flag false.
					m_alCameraConfig.Clear();

					XmlDocument xmlDoc = new XmlDocument();
					xmlDoc.LoadXml(strBuilder.ToString());
					
					// Every DATA element anywhere in the document counts as one row.
					XmlNodeList listCamera = xmlDoc.GetElementsByTagName("DATA");

					MyDebug("Number of camera entries=" + listCamera.Count);

					for(int i=0; i<listCamera.Count; i++)
					{
						CNVRCameraConfig nvrCameraConfig = new CNVRCameraConfig();
						bool bOK = true;

						XmlNode listNode = listCamera.Item(i);
						
						// Walks the row's column elements and stops early once a value has marked
						// the row bad.
						for(XmlNode dataNode = listNode.FirstChild; 
							dataNode != null && bOK != false; 
							dataNode = dataNode.NextSibling)
						{
							// A column's first child is its text node. An empty element has none
							// and is skipped, so that field keeps its initial value.
							XmlNode valueNode = dataNode.FirstChild;
							if(valueNode != null)
							{
								// A non-numeric ID rejects the row at once. A numeric ID of 0 or
								// below passes here but fails the required-field check after the
								// loop.
								if(dataNode.Name.CompareTo("CAMERA_ID") == 0)
								{
									try
									{
										nvrCameraConfig.id = Int32.Parse(valueNode.Value);	
									}
									catch
									{
										bOK = false;
									}
								}
								if(dataNode.Name.CompareTo("CAMERA_NAME") == 0)
								{
									nvrCameraConfig.name = valueNode.Value;	
								}
								// The first matching table entry sets videoServer and audioOn, and
								// an unknown model rejects the row. A row with no CAMERA_MODEL
								// value is not rejected for that reason.
								if(dataNode.Name.CompareTo("CAMERA_MODEL") == 0)
								{
									nvrCameraConfig.model = valueNode.Value;	
									bool bValidModel = false;
									foreach(CNVRCameraProperties nvrCameraProperties in m_alCameraProperties)
									{
										if(nvrCameraConfig.model.CompareTo(nvrCameraProperties.CameraType) == 0)
										{
											nvrCameraConfig.videoServer = nvrCameraProperties.IsVideoServer;
											nvrCameraConfig.audioOn = nvrCameraProperties.HasAudio;
											bValidModel = true;
											break;
										}
									}
									if(!bValidModel)
									{
										bOK = false;
									}
								}
								if(dataNode.Name.CompareTo("SERVER_IP") == 0)
								{
									try
									{
										// Text that is not an address makes IPAddress.Parse throw,
										// which rejects the row. This address is the key later
										// matched against each device IP passed in by the host.
										nvrCameraConfig.server_ip = IPAddress.Parse(valueNode.Value);
									}
									catch
									{
										bOK = false;
									}
								}
								if(dataNode.Name.CompareTo("USERNAME") == 0)
								{
									nvrCameraConfig.username = valueNode.Value;	
								}
								if(dataNode.Name.CompareTo("PASSWORD") == 0)
								{
									nvrCameraConfig.password = valueNode.Value;	
								}
							}
						}
						// The required fields are checked separately from bOK, and both must hold.
						// Example: a row with ID 3, a known model and a valid address but an empty
						// PASSWORD is dropped.
						if(nvrCameraConfig.id > 0
							&& nvrCameraConfig.name != null && nvrCameraConfig.name.Length > 0
							&& nvrCameraConfig.server_ip != null
							&& nvrCameraConfig.username != null && nvrCameraConfig.username.Length > 0
							&& nvrCameraConfig.password != null && nvrCameraConfig.password.Length > 0
						)
						{
							if(bOK)
							{
								printNVRCameraConfig(nvrCameraConfig);
								// Add NVR config item to NVR list
								m_alCameraConfig.Add(nvrCameraConfig);
							}
						}
					}
					// Set even when no row survived, so an empty table still counts as fetched and
					// is not requested again.
					m_GotCameraConfig = true;
				}
				catch (Exception e)
				{
					MyDebug(e.Message);
					m_GotCameraConfig = false;
				}
			}
		}
		/// <summary>
		/// Maps a device IP address to the camera ID of the first matching row. It throws when no
		/// row matches; GetDayRecordings and SearchPlayback rely on this to give up.
		/// </summary>
		private int GetCameraID(System.Net.IPAddress CameraIpAddr)
		{
			int CameraID = 0;
			bool bFound = false;
			foreach(CNVRCameraConfig nvrCameraConfig in m_alCameraConfig)
			{
				if(nvrCameraConfig.server_ip != null 
					&& nvrCameraConfig.server_ip.Equals(CameraIpAddr))
				{
					bFound = true;
					CameraID = nvrCameraConfig.id;
					MyDebug("GetCameraID: Camera ID=" + CameraID.ToString());
					break;
				}
			}
			if(!bFound)
			{
				throw new Exception("Camera " + CameraIpAddr.ToString() + " not found");
			}
			return CameraID;
		}
		/// <summary>
		/// The same lookup as GetCameraID, but it returns the camera name, or an empty string when
		/// no row matches.
		/// </summary>
		private string GetCameraName(System.Net.IPAddress CameraIpAddr)
		{
			string CameraName = "";
			foreach(CNVRCameraConfig nvrCameraConfig in m_alCameraConfig)
			{
				if(nvrCameraConfig.server_ip != null 
					&& nvrCameraConfig.server_ip.Equals(CameraIpAddr))
				{
					CameraName = nvrCameraConfig.name;
					MyDebug("GetCameraName: Camera Name=" + CameraName);
					break;
				}
			}
			return CameraName;
		}
		/// <summary>
		/// Makes sure the table is fetched and copies it into TCameraInfo entries. Returns false
		/// only when no fetch has succeeded; with an empty table it returns true and leaves
		/// CameraInfo null.
		/// </summary>
		public bool GetCameraInfo(string IPAddr, out TCameraInfo[] CameraInfo)
		{
			MyDebug("GetCameraInfo:");

			CameraInfo = null;
			// IPAddr only matters until a fetch succeeds; after that the cached table is returned
			// even for a different address.
			GetNVRCameraConfig(IPAddr);
			if(!m_GotCameraConfig)
			{
				return false;
			}
			
			if(m_alCameraConfig.Count>0)
			{
				System.Collections.ArrayList alCameraList = new ArrayList();
				TCameraInfo tcamInfo;
				foreach(CNVRCameraConfig cameraConfig in m_alCameraConfig)
				{
					tcamInfo = new TCameraInfo(
						cameraConfig.server_ip.ToString(), 
						cameraConfig.name, 
						cameraConfig.id,
						cameraConfig.username,
						cameraConfig.password,
						cameraConfig.videoServer,
						cameraConfig.audioOn
					);
					alCameraList.Add(tcamInfo);
				}
				CameraInfo = (TCameraInfo[])alCameraList.ToArray(typeof(TCameraInfo));
			}
			
			return true;
		}
		#region IDriverStream Members
		
		/// <summary>
		/// Hands out a video token with device number 0 for any request; nothing is reserved until
		/// ShowStream is called with that token.
		/// </summary>
		public TTokenId CanBeUsedAsStream(uint Priority, object EVData, uint SeekCrit)
		{
			lock(m_htLiveStream)
			{
				TDevice Dev = new TDevice(TDevice.enumDeviceUnit.Cam, TDevice.enumDeviceObject.Video);
				TTokenId tkId = new TTokenId(this, EVData, 0, Dev);
				return tkId;
			}
		}

		/// <summary>
		/// Starts live video for a token in the given control, using the camera-table row whose
		/// address equals DeviceInfo.IPAddress and passing that row's credentials on. An unparsable
		/// address or an unknown camera throws. A token already showing another camera has its old
		/// live object stopped and replaced. A token already showing the same camera is left as it
		/// is and is not moved to the new rectangle.
		/// </summary>
		public void ShowStream(uint Cam, TTokenId token, Control control, CDeviceInfo DeviceInfo, int Left, int Top, int Right, int Bottom, uint msInControl)
		{
			MyDebug("ACTi_NVR ShowStream: Cam=" + Cam.ToString() + ", IPAddr=" + DeviceInfo.IPAddress + ", ID=" + DeviceInfo.DeviceId);
			
			lock(m_htLiveStream)
			{
				if(token == null)
				{
					throw new System.ArgumentException("Invalid stream specification");
				}

				// Runs the fetch synchronously if the background fetch from Connect has not
				// succeeded yet; this blocks while holding both the live-stream lock and the
				// camera-table lock.
				GetNVRCameraConfig(m_HostName);
				if(!m_GotCameraConfig)
				{
					throw new System.ArgumentException("Camera list not ready");
				}
				
				System.Net.IPAddress IpAddr = System.Net.IPAddress.Parse(DeviceInfo.IPAddress);

				CNVRCameraConfig nvrCameraConfig = null;
				foreach(CNVRCameraConfig nvrCamInfo in m_alCameraConfig)
				{
					if(nvrCamInfo.server_ip != null 
						&& nvrCamInfo.server_ip.Equals(IpAddr))
					{
						nvrCameraConfig = nvrCamInfo;
						break;
					}
				}
				if(nvrCameraConfig == null)
				{
					throw new Exception("Camera " + IpAddr.ToString() + " not found");
				}
       
				// if the same token ID exists for another camera, we delete the old token
				// this can happen if operation is requested for a camera that is already on the video wall
				// in this case we remove the old token and destroy it. 
				// driver will later create a new token
				CACTi_NVRLive tmpLive = null;
				if(m_htLiveStream.Contains(token.m_DriverData))
				{
					tmpLive = (CACTi_NVRLive)m_htLiveStream[token.m_DriverData];
					if(nvrCameraConfig.server_ip != null 
						&& !nvrCameraConfig.server_ip.Equals(tmpLive.m_CameraIpAddr))
					{
						// Errors while tearing down the old stream are ignored, so the entry is
						// still removed and then replaced below.
						try
						{
							tmpLive.StopStream();
							tmpLive.Dispose();
						}
						catch
						{
						}
						m_htLiveStream.Remove(token.m_DriverData);
					}
				}

				// Reached both for new tokens and for tokens whose old stream was just removed.
				if(!m_htLiveStream.Contains(token.m_DriverData))
				{
					tmpLive = new CACTi_NVRLive(this, control, m_Name, m_Password, m_HostName, token);
					m_htLiveStream.Add(token.m_DriverData, tmpLive);
				
					tmpLive.SetLocation(Left, Top, Right, Bottom);
					tmpLive.StartStream((int)Cam, nvrCameraConfig.server_ip, nvrCameraConfig.username, nvrCameraConfig.password, DeviceInfo.IsIPConverter);
					// OnConnectStatus forwards this object's status reports to eventDriver.
					tmpLive.eventConnectionStatus += new CACTi_NVRLive.delegateConnectionStatus(OnConnectStatus);
				}
			}
		}
		/// <summary>
		/// Turns a live or playback connection report into a TIOControl on eventDriver. Reports
		/// whose custom data is not a TTokenId are dropped.
		/// </summary>
		private void OnConnectStatus(bool ConnectStatus, object CustomData)
		{
			if(CustomData is TTokenId)
			{
				TTokenId token = (TTokenId)CustomData;
				if(m_delegateDriver != null)
				{
					m_delegateDriver(new TIOControl(token, token.m_DriverData, ConnectStatus));
				}
			}
		}
		/// <summary>
		/// Reports the token as disconnected before teardown, even when it has no stream. Teardown
		/// errors are swallowed and an existing entry is removed either way. A null token throws
		/// before anything is changed.
		/// </summary>
		public void StopStream(TTokenId token)
		{
			MyDebug("ACTi_NVR StopStream:");
			lock(m_htLiveStream)
			{
				if(m_delegateDriver != null)
				{
					m_delegateDriver(new TIOControl(token, token.m_DriverData, false));
				}
				if(m_htLiveStream.Contains(token.m_DriverData))
				{
					try
					{
						CACTi_NVRLive tmpLive = (CACTi_NVRLive)m_htLiveStream[token.m_DriverData];
						tmpLive.StopStream();
						tmpLive.Dispose();
					}
					catch
					{
					}
					m_htLiveStream.Remove(token.m_DriverData);
				}
			}
		}

		/// <summary>
		/// Moves an existing stream; unknown tokens and any errors are ignored.
		/// </summary>
		public void ResizeStream(TTokenId token, int Left, int Top, int Right, int Bottom)
		{
			lock(m_htLiveStream)
			{
				try
				{
					if(!m_htLiveStream.Contains(token.m_DriverData))
					{
						return;
					}
					CACTi_NVRLive tmpLive = (CACTi_NVRLive)m_htLiveStream[token.m_DriverData];
					tmpLive.SetLocation(Left, Top, Right, Bottom);
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Returns false for unknown tokens and whenever the lookup throws, for example on a null
		/// key.
		/// </summary>
		public bool IsInStreamControl(TTokenId token)
		{
			lock(m_htLiveStream)
			{
				try
				{
					return m_htLiveStream.Contains(token.m_DriverData);
				}
				catch
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Applies a stream configuration to the token's live object; does nothing for unknown
		/// tokens.
		/// </summary>
		public void Config(TTokenId token, TStreamConfig Config)
		{
			lock(m_htLiveStream)
			{
				try
				{
					if (!m_htLiveStream.Contains(token.m_DriverData))
					{
						return;
					}
					CACTi_NVRLive tmpLive = (CACTi_NVRLive)m_htLiveStream[token.m_DriverData];
					tmpLive.SetStreamConfig(Config);
				}
				catch
				{
				}
			}

		}

		/// <summary>
		/// Returns null when the token has no live stream or the lookup fails.
		/// </summary>
		public TStreamConfig Config(TTokenId token)
		{
			lock(m_htLiveStream)
			{
				try
				{
					if (!m_htLiveStream.Contains(token.m_DriverData))
					{
						return null;
					}
					CACTi_NVRLive tmpLive = (CACTi_NVRLive)m_htLiveStream[token.m_DriverData];
					return tmpLive.GetStreamConfig();
				}
				catch
				{
					return null;
				}
			}
		}
		
		/// <summary>
		/// Sequences are not supported; the call does nothing.
		/// </summary>
		public void SequenceAction(TTokenId token, uint SequenceNo, enumSequenceActions Action, uint msInControl)
		{

		}

		/// <summary>
		/// No quality adjustments are offered, and ImageFeatures below offers none either.
		/// </summary>
		public enumQualityFeatures QualityFeatures
		{
			get { return enumQualityFeatures.None; }
		}

		public enumImageFeatures ImageFeatures
		{
			get { return enumImageFeatures.None; }
		}
		#endregion // IDriverStream Members

		#region IDriverCamera Members

		/// <summary>
		/// Issues or reuses a camera-control token for the camera at Cam.IPAddress. If a live
		/// stream showing that address already holds a control token, that token is reused;
		/// otherwise a new CamControl token numbered Cam.ID is made. If some of those streams hold
		/// no token yet, each of them connects its PTZ channel, and all matching streams are given
		/// the token. Example: two tiles show one camera and one holds token T; T is returned, the
		/// other tile calls ConnectPTZ and also gets T.
		/// </summary>
		public TTokenId CanBeUsedAsCamera(DeviceInfo Cam, uint Priority, object EVData, uint SeekCrit)
		{
			try
			{
				lock(m_htLiveStream)
				{
					MyDebug("ACTi_NVR CanBeUsedAsCamera: IpAddr=" + Cam.IPAddress + ", ID=" + Cam.ID);
					// A malformed address throws here, and the outer catch turns that into a null
					// result.
					System.Net.IPAddress tmpIpAddr = System.Net.IPAddress.Parse(Cam.IPAddress);
					TTokenId tkId = null;
					bool bNoPTZToken = false;
					
					foreach (CACTi_NVRLive tmpLive in m_htLiveStream.Values)
					{
						if(tmpLive.m_CameraIpAddr != null && tmpLive.m_CameraIpAddr.Equals(tmpIpAddr))
						{
							if(tmpLive.m_CameraToken != null)
							{
								// When several matching streams hold tokens, the last one scanned
								// is the one returned.
								tkId = tmpLive.m_CameraToken;
							}
							else
							{
								bNoPTZToken = true;
							}
						}
					}
					// With no live stream for this address, the new token is returned but no
					// stream holds it, so control calls made with it do nothing.
					if(tkId == null)
					{

						TDevice pt = new TDevice(TDevice.enumDeviceUnit.CamControl, TDevice.enumDeviceObject.None);
						tkId = new TTokenId(this, EVData, Cam.ID, pt);
					}
					if(bNoPTZToken)
					{
						foreach (CACTi_NVRLive tmpLive in m_htLiveStream.Values)
						{
							if(tmpLive.m_CameraIpAddr != null && tmpLive.m_CameraIpAddr.Equals(tmpIpAddr))
							{
								if(tmpLive.m_CameraToken == null)
								{
									tmpLive.ConnectPTZ();
								}
								tmpLive.m_CameraToken = tkId;
							}
						}
					}
					// Subscribers are told the token is active before it is returned.
					if(m_delegateDriver != null)
					{
						m_delegateDriver(new TIOControl(tkId, tkId.m_DriverData, true));
					}
					return tkId;
				}

			}
			catch
			{
				return null;
			}
		}
	
		/// <summary>
		/// Only reports the token as released. Live streams keep it as their camera token, so
		/// IsInPTZControl still returns true for it.
		/// </summary>
		public void ReleaseCamera(TTokenId token)
		{
			lock(m_htLiveStream)
			{
				if(m_delegateDriver != null)
				{
					m_delegateDriver(new TIOControl(token, token.m_DriverData, false));
				}
			}
		}

		/// <summary>
		/// True when any live stream holds a camera token whose driver data equals the token's.
		/// </summary>
		public bool IsInPTZControl(TTokenId token)
		{
			lock(m_htLiveStream)
			{
				try
				{
					foreach (CACTi_NVRLive tmpLive in m_htLiveStream.Values)
					{
						if( tmpLive.m_CameraToken != null && tmpLive.m_CameraToken.m_DriverData.Equals(token.m_DriverData) )
						{
							return true;
						}
					}
					return false;
				}
				catch
				{
					return false;
				}
			}
		}
	
		/// <summary>
		/// Finds the first live stream that holds this camera token and forwards the command to
		/// that stream only. If no stream matches, the call does nothing, and errors are swallowed.
		/// Position, Zoom, Iris, Focus, DayNight, BackLight, CamMenu and Aux follow the same
		/// pattern.
		/// </summary>
		public void PanTilt(TTokenId token, int Pan, int Tilt)
		{
			lock(m_htLiveStream)
			{
				try
				{
					MyDebug("ACTi_NVR PanTilt: Pan=" + Pan + ", Tilt=" + Tilt);
					foreach (CACTi_NVRLive tmpLive in m_htLiveStream.Values)
					{
						if( tmpLive.m_CameraToken != null && tmpLive.m_CameraToken.m_DriverData.Equals(token.m_DriverData) )
						{
							tmpLive.PanTilt(Pan, Tilt);
							break;
						}
					}
				}
				catch
				{
				}
			}
		}
		
		/// <summary>
		/// CamPosition and Pos go straight to the live object's Preset; msInControl is not used.
		/// </summary>
		public void Position(TTokenId token, enumCamPosition CamPosition, uint Pos, uint msInControl)
		{
			lock(m_htLiveStream)
			{
				try
				{
					MyDebug("ACTi_NVR Position: Preset=" + Pos + ", Action=" + CamPosition);
					foreach (CACTi_NVRLive tmpLive in m_htLiveStream.Values)
					{
						if( tmpLive.m_CameraToken != null && tmpLive.m_CameraToken.m_DriverData.Equals(token.m_DriverData) )
						{
							tmpLive.Preset(CamPosition, Pos);
							break;
						}
					}
				}
				catch
				{
				}
			}
		}
		
		public void Zoom(TTokenId token, int Zoom)
		{
			lock(m_htLiveStream)
			{
				try
				{
					foreach (CACTi_NVRLive tmpLive in m_htLiveStream.Values)
					{
						if( tmpLive.m_CameraToken != null && tmpLive.m_CameraToken.m_DriverData.Equals(token.m_DriverData) )
						{
							tmpLive.Zoom(Zoom);
							break;
						}
					}
				}
				catch
				{
				}
			}
		}

		public void Iris(TTokenId token, enumCamIris Iris)
		{
			lock(m_htLiveStream)
			{
				try
				{
					foreach (CACTi_NVRLive tmpLive in m_htLiveStream.Values)
					{
						if( tmpLive.m_CameraToken != null && tmpLive.m_CameraToken.m_DriverData.Equals(token.m_DriverData) )
						{
							tmpLive.Iris(Iris);
							break;
						}
					}
				}
				catch
				{
				}
			}
		}

		public void Focus(TTokenId token, enumCamFocus Focus)
		{
			lock(m_htLiveStream)
			{
				try
				{
					foreach (CACTi_NVRLive tmpLive in m_htLiveStream.Values)
					{
						if( tmpLive.m_CameraToken != null && tmpLive.m_CameraToken.m_DriverData.Equals(token.m_DriverData) )
						{
							tmpLive.Focus(Focus);
							break;
						}
					}
				}
				catch
				{
				}
			}
		}
		/// <summary>
		/// msInControl is ignored here, as in the other control calls.
		/// </summary>
		public void DayNight(TTokenId token, enumCamDayNight DNA, uint msInControl)
		{
			lock(m_htLiveStream)
			{
				try
				{
					foreach (CACTi_NVRLive tmpLive in m_htLiveStream.Values)
					{
						if( tmpLive.m_CameraToken != null && tmpLive.m_CameraToken.m_DriverData.Equals(token.m_DriverData) )
						{
							tmpLive.DayNight(DNA);
							break;
						}
					}
				}
				catch
				{
				}
			}
		}
		public void BackLight(TTokenId token, bool OnOff, uint msInControl)
		{
			lock(m_htLiveStream)
			{
				try
				{
					foreach (CACTi_NVRLive tmpLive in m_htLiveStream.Values)
					{
						if( tmpLive.m_CameraToken != null && tmpLive.m_CameraToken.m_DriverData.Equals(token.m_DriverData) )
						{
							tmpLive.BackLight(OnOff);
							break;
						}
					}
				}
				catch
				{
				}
			}
		}
		public void CamMenu(TTokenId token, enumCamMenu MenuItem, uint msInControl)
		{
			lock(m_htLiveStream)
			{
				try
				{
					foreach (CACTi_NVRLive tmpLive in m_htLiveStream.Values)
					{
						if( tmpLive.m_CameraToken != null && tmpLive.m_CameraToken.m_DriverData.Equals(token.m_DriverData) )
						{
							tmpLive.CamMenu(MenuItem);
							break;
						}
					}
				}
				catch
				{
				}
			}
		}
		/// <summary>
		/// Pin and state are passed through to the live object unchanged.
		/// </summary>
		public void Aux(TTokenId token, uint Pin, enumPinState state, uint msInControl)
		{
			lock(m_htLiveStream)
			{
				try
				{
					foreach (CACTi_NVRLive tmpLive in m_htLiveStream.Values)
					{
						if( tmpLive.m_CameraToken != null && tmpLive.m_CameraToken.m_DriverData.Equals(token.m_DriverData) )
						{
							tmpLive.Aux(Pin, state);
							break;
						}
					}
				}
				catch
				{
				}
			}
		}
		/// <summary>
		/// Auto-pan does nothing in either overload and is not listed in CameraFeatures.
		/// </summary>
		public void AutoPan(TTokenId token, uint speed, uint msInControl)
		{
		}
		public void AutoPan(TTokenId token, enumCamLimit Limit, uint msInControl)
		{
		}
		/// <summary>
		/// The camera-control features the host may offer for this driver.
		/// </summary>
		public enumCameraFeatures CameraFeatures
		{
			get { return enumCameraFeatures.PT| enumCameraFeatures.Z | enumCameraFeatures.CamMenu | enumCameraFeatures.Day_Night_Auto | enumCameraFeatures.BackLightComp | enumCameraFeatures.Focus | enumCameraFeatures.Iris; }
		}
		/// <summary>
		/// Does nothing.
		/// </summary>
		public void IORequestCamera(uint Cam)
		{
		}
		#endregion // IDriverCamera Members

		#region IDriverPlayback Members
		
		/// <summary>
		/// Parses with DateTime.Parse under the current culture. On failure, datetime is set to
		/// DateTime(0) and false is returned. The queries convert date columns with CONVERT(...,
		/// 120), so the text arrives in one fixed layout.
		/// </summary>
		private bool ConvertNVRDateTime(string nvrDateTime, out DateTime datetime)
		{
			try
			{
				datetime = DateTime.Parse(nvrDateTime);
				return true;
			}
			catch
			{
				datetime = new DateTime(0);
				return false;
			}
		}
		/// <summary>
		/// Writes one event row to debug output.
		/// </summary>
		private void printNVREvent(CNVREvent nvrEvent)
		{
			MyDebug("Event ID=" + nvrEvent.eventId);
			MyDebug("DateTime=" + nvrEvent.eventDateTime.ToString());
			MyDebug("Camera ID=" + nvrEvent.cameraId);
			MyDebug("Event Type=" + nvrEvent.eventType);
			MyDebug("");
		}
		/// <summary>
		/// Downloads the event log as XML into m_alEvents, which is cleared only after the body has
		/// been read. A row is kept only with a non-empty EVENT_ID and, when present, a parseable
		/// EVENT_DATETIME; a bad CAMERA_ID is ignored. Returns false on any exception, and
		/// m_alEvents may then be already cleared or only partly filled.
		/// </summary>
		private bool GetNVREvents(System.Net.IPAddress NvrIPAddr)
		{
			MyDebug("GetNVREvents: NvrIPAddr=" + NvrIPAddr.ToString());
			try
			{
				// Create an HTTP request that will give information on NVR events
				string	httpRecordRequest = "http://" + NvrIPAddr.ToString();
				httpRecordRequest += "/customization/asp/GetDataXML.asp?";
				httpRecordRequest += "OBJTABLE=LOG_RECORDING&";
				httpRecordRequest += "OBJTABLE=LOG_EVENT&";
				httpRecordRequest += "OBJCOLUMN=EVENT_ID,CONVERT(CHAR,EVENT_DATETIME,120) AS EVENT_DATETIME,CAMERA_ID,EVENT_TYPE";

				MyDebug("GetNVREvents: httpRecordRequest=" + httpRecordRequest);
				HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(httpRecordRequest);
				HttpWebResponse response = (HttpWebResponse)request.GetResponse();
				System.IO.Stream receiveStream = response.GetResponseStream();

				Encoding encode = System.Text.Encoding.GetEncoding("utf-8");
				StreamReader readStream = new StreamReader(receiveStream, encode);

				StringBuilder strBuilder = new StringBuilder();
				char[] read = new char[256];
				int count = readStream.Read(read, 0, 256);

				while (count > 0) 
				{
					strBuilder.Append(read, 0, count);
					count = readStream.Read(read, 0, 256);
				}
				response.Close();
				readStream.Close();
				m_alEvents.Clear();

				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.LoadXml(strBuilder.ToString());
				
				XmlNodeList listRecords = xmlDoc.GetElementsByTagName("DATA");
				MyDebug("Number of events=" + listRecords.Count);

				for(int i=0; i<listRecords.Count; i++)
				{
					CNVREvent nvrEvent = new CNVREvent();
					bool bOK = true;

					XmlNode listNode = listRecords.Item(i);
					
					for(XmlNode recordNode = listNode.FirstChild; 
						recordNode != null && bOK != false; 
						recordNode = recordNode.NextSibling)
					{
						XmlNode valueNode = recordNode.FirstChild;
						if(valueNode != null)
						{
							if(recordNode.Name.CompareTo("EVENT_ID") == 0)
							{
								nvrEvent.eventId = valueNode.Value;	
							}
							if(recordNode.Name.CompareTo("EVENT_TYPE") == 0)
							{
								nvrEvent.eventType = valueNode.Value;
							}
							if(recordNode.Name.CompareTo("CAMERA_ID") == 0)
							{
								try
								{
									nvrEvent.cameraId = Int32.Parse(valueNode.Value);	
								}
								catch
								{
								}
							}
							if(recordNode.Name.CompareTo("EVENT_DATETIME") == 0)
							{
								if(!ConvertNVRDateTime(valueNode.Value, out nvrEvent.eventDateTime))
								{
									bOK = false;
								}
							}
						}
					}
					if(nvrEvent.eventId != null && nvrEvent.eventId.Length > 0)
					{
						if(bOK)
						{
							// Add CNVREvent item to event list
							m_alEvents.Add(nvrEvent);
						}
					}
				}
				// Sort in descending order
				m_alEvents.Sort(new EventSorter());

				// print event list
				foreach(CNVREvent nvrEvent in m_alEvents)
				{
					printNVREvent(nvrEvent);
				}
				return true;
			}
			catch
			{
				return false;
			}
		}
		/// <summary>
		/// Writes one recording row to debug output.
		/// </summary>
		private void printNVRRecording(CNVRRecording nvrRecording)
		{
			MyDebug("Recording ID=" + nvrRecording.recording_id);
			MyDebug("Camera ID=" + nvrRecording.camera_id);
			MyDebug("Camera Name=" + nvrRecording.camera_name);
			MyDebug("Event ID=" + nvrRecording.event_id);
			MyDebug("Rec Type=" + nvrRecording.rec_type);
			MyDebug("Filelocation=" + nvrRecording.filelocation);
			MyDebug("Thumbnail location=" + nvrRecording.thumbnaillocation);
			MyDebug("StartTime=" + nvrRecording.starttime.ToString());
			MyDebug("EndTime=" + nvrRecording.endtime.ToString());
			MyDebug("Duration=" + nvrRecording.duration.ToString());
			MyDebug("Filesize=" + nvrRecording.filesize);
			MyDebug("GOP=" + nvrRecording.gop);
			MyDebug("Status=" + nvrRecording.status);
			MyDebug("Timezone=" + nvrRecording.timezone);
			MyDebug("Create DateTime=" + nvrRecording.createdatetime.ToString());
			MyDebug("Deleted DateTime=" + nvrRecording.deleteddatetime.ToString());
			MyDebug("");
		}
		/// <summary>
		/// Queries the recorder's list page for one day of recordings, optionally for one camera,
		/// and fills alRecordings. The caller's list is cleared first, so a failed request leaves
		/// it empty; a failure part-way through parsing leaves the rows added so far, unsorted. A
		/// row needs a non-empty RECORDING_ID and FILELOCATION and, when present, a numeric
		/// CAMERA_ID and parseable STARTTIME and ENDTIME; a repeated RECORDING_ID is skipped.
		/// </summary>
		private void GetNVRRecordings(DateTime StartTime, int CameraId, string NvrIPAddr, ArrayList alRecordings)
		{
			MyDebug("GetNVRRecordings: StartTime=" + StartTime.ToString() + ", Camera ID=" + CameraId.ToString() + ", IP addr=" + NvrIPAddr.ToString());
			try
			{
				alRecordings.Clear();

				// Create an HTTP request that will give information on recorded videos
				string	httpRecordRequest = "http://" + NvrIPAddr;
				httpRecordRequest += "/customization/asp/GetListXML.Asp?";
				httpRecordRequest += "OBJCOLUMN=RECORDING_ID,CAMERA_ID,CAMERA_NAME,REC_TYPE,FILELOCATION,CONVERT(CHAR ,STARTTIME ,120 ) AS STARTTIME,CONVERT(CHAR ,ENDTIME ,120 ) AS ENDTIME&";
				httpRecordRequest += "OBJTABLE=VIEW_LOG_RECORDING&";
				// Keeps only STATUS 1 rows whose STARTTIME lies between this day's midnight and
				// the next; the time of day in StartTime is dropped. Example: a StartTime on the
				// 31st of a month gives an upper bound on the 1st of the next month, because
				// AddDays handles the rollover.
				httpRecordRequest +=  "OBJPARAM=STATUS = '1' AND STARTTIME BETWEEN '"
					+ StartTime.Year + "/" + StartTime.Month + "/" + StartTime.Day
					+ " 0:00' AND '";
				DateTime tmpDateTime = StartTime.AddDays(1);
				httpRecordRequest +=
					tmpDateTime.Year + "/" + tmpDateTime.Month + "/" + tmpDateTime.Day
					+ " 0:00'"
					;
				// A camera ID of 0 or below leaves out the camera filter, so every camera's
				// recordings for the day are returned.
				if(CameraId > 0)
				{
					httpRecordRequest += " AND CAMERA_ID=" + CameraId.ToString();
				}
				// Requests continuous, scheduled, alarm and motion recordings, or rows with an
				// empty type, with up to 10000 rows on a single page ordered by camera ID.
				httpRecordRequest += " AND (REC_TYPE IN ('','Continuous','Schedule') OR EVENT_TYPE IN ('','Alarm','Motion'))&";
				httpRecordRequest += "OBJPAGE=1&OBJSIZE=10000&";
				httpRecordRequest += "OBJSORT=CAMERA_ID";

				MyDebug("GetDayRecordings: httpRecordRequest=" + httpRecordRequest);
				HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(httpRecordRequest);
				HttpWebResponse response = (HttpWebResponse)request.GetResponse();
				System.IO.Stream receiveStream = response.GetResponseStream();

				Encoding encode = System.Text.Encoding.GetEncoding("utf-8");
				StreamReader readStream = new StreamReader(receiveStream, encode);

				StringBuilder strBuilder = new StringBuilder();
				char[] read = new char[256];
				int count = readStream.Read(read, 0, 256);

				while (count > 0) 
				{
					strBuilder.Append(read, 0, count);
					count = readStream.Read(read, 0, 256);
				}
				response.Close();
				readStream.Close();

				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.LoadXml(strBuilder.ToString());
				
				XmlNodeList listRecords = xmlDoc.GetElementsByTagName("DATA");
				MyDebug("Number of recordings=" + listRecords.Count);

				for(int i=0; i<listRecords.Count; i++)
				{
					CNVRRecording nvrRecording = new CNVRRecording();
					bool bOK = true;

					XmlNode listNode = listRecords.Item(i);
					
					for(XmlNode recordNode = listNode.FirstChild; 
						recordNode != null && bOK != false; 
						recordNode = recordNode.NextSibling)
					{
						XmlNode valueNode = recordNode.FirstChild;
						if(valueNode != null)
						{
							if(recordNode.Name.CompareTo("RECORDING_ID") == 0)
							{
								nvrRecording.recording_id = valueNode.Value;	
							}
							if(recordNode.Name.CompareTo("CAMERA_ID") == 0)
							{
								try
								{
									nvrRecording.camera_id = Int32.Parse(valueNode.Value);	
								}
								catch
								{
									bOK = false;
								}
							}
							if(recordNode.Name.CompareTo("CAMERA_NAME") == 0)
							{
								nvrRecording.camera_name = valueNode.Value;	
							}
							if(recordNode.Name.CompareTo("EVENT_ID") == 0)
							{
								nvrRecording.event_id = valueNode.Value;	
							}
							if(recordNode.Name.CompareTo("REC_TYPE") == 0)
							{
								nvrRecording.rec_type = valueNode.Value;	
							}
							if(recordNode.Name.CompareTo("FILELOCATION") == 0)
							{
								nvrRecording.filelocation = valueNode.Value;	
							}
							if(recordNode.Name.CompareTo("THUMBNAILLOCATION") == 0)
							{
								nvrRecording.thumbnaillocation = valueNode.Value;	
							}
							// TIMEZONE, GOP, FILESIZE and STATUS are optional, and a bad value is
							// ignored. None of them is among the requested columns.
							if(recordNode.Name.CompareTo("TIMEZONE") == 0)
							{
								try
								{
									nvrRecording.timezone = Int32.Parse(valueNode.Value);	
								}
								catch
								{
								}
							}
							if(recordNode.Name.CompareTo("GOP") == 0)
							{
								try
								{
									nvrRecording.gop = Int32.Parse(valueNode.Value);	
								}
								catch
								{
								}
							}
							if(recordNode.Name.CompareTo("FILESIZE") == 0)
							{
								try
								{
									nvrRecording.filesize = Int32.Parse(valueNode.Value);	
								}
								catch
								{
								}
							}
							if(recordNode.Name.CompareTo("STATUS") == 0)
							{
								try
								{
									nvrRecording.status = Int32.Parse(valueNode.Value);	
								}
								catch
								{
								}
							}
							// Creation and deletion times do not affect whether the row is
							// accepted.
							if(recordNode.Name.CompareTo("CREATEDATETIME") == 0)
							{
								ConvertNVRDateTime(valueNode.Value, out nvrRecording.createdatetime);	
							}
							if(recordNode.Name.CompareTo("DELETEDDATETIME") == 0)
							{
								ConvertNVRDateTime(valueNode.Value, out nvrRecording.deleteddatetime);	
							}
							// A start or end time that does not parse rejects the row.
							if(recordNode.Name.CompareTo("STARTTIME") == 0)
							{
								if(!ConvertNVRDateTime(valueNode.Value, out nvrRecording.starttime))
								{
									bOK = false;
								}
							}
							if(recordNode.Name.CompareTo("ENDTIME") == 0)
							{
								if(!ConvertNVRDateTime(valueNode.Value, out nvrRecording.endtime))
								{
									bOK = false;
								}
							}
						}
					}
					if(nvrRecording.recording_id != null && nvrRecording.recording_id.Length > 0
						&& nvrRecording.filelocation != null && nvrRecording.filelocation.Length > 0)
					{
						if(bOK)
						{
							// Filter out repeats
							bool bRepeat = false;
							// A linear scan over the rows already accepted, so the work grows with
							// the square of the row count on a busy day.
							foreach(CNVRRecording nvrRec in alRecordings)
							{
								if(nvrRec.recording_id.CompareTo(nvrRecording.recording_id) == 0)
								{
									bRepeat = true;
									break;
								}
							}
							if(!bRepeat)
							{
								// Get UTC times
								nvrRecording.starttime = 
									nvrRecording.starttime.AddHours(nvrRecording.timezone - 12);
								nvrRecording.endtime = 
									nvrRecording.endtime.AddHours(nvrRecording.timezone - 12);
								// Get duration
								long tmpLong = (nvrRecording.endtime.Ticks - nvrRecording.starttime.Ticks);
								DateTime tmpDateTime2 = new DateTime(tmpLong);
								nvrRecording.duration = new DateTime(nvrRecording.starttime.Year, nvrRecording.starttime.Month, nvrRecording.starttime.Day
									, tmpDateTime2.Hour, tmpDateTime2.Minute, tmpDateTime2.Second);
								
								alRecordings.Add(nvrRecording);
							}
						}
					}
				}

				// Sort in ascending order
				alRecordings.Sort(new RecordingSorter());
			}
			catch(Exception e)
			{
				// Errors are only logged; callers see the failure as an empty or short list.
				MyDebug(e.Message);
			}
		}
		/// <summary>
		/// Builds the time-bar blocks for one camera and one day. Tb stays null when the camera
		/// table is not fetched, the IP does not parse or match a camera, or the day has no
		/// recordings. The cached list for this day and camera is found or created and then
		/// refetched on every call; it is the same object SearchPlayback later reuses.
		/// </summary>
		public void GetDayRecordings(CDeviceInfo DeviceInfo, DateTime StartTime, out Zaltevo.EasyView.Controls.TimeBlock[] Tb)
		{
			MyDebug("GetDayRecordings: IP address=" + DeviceInfo.IPAddress);

			System.Net.IPAddress cameraIpAddr = null;
			int cameraID = 0;
			Tb = null;
			GetNVRCameraConfig(m_HostName);
			if(!m_GotCameraConfig)
			{
				return;
			}
			try
			{
				cameraIpAddr = System.Net.IPAddress.Parse(DeviceInfo.IPAddress);
				cameraID = GetCameraID(cameraIpAddr);
			}
			catch
			{
				return;
			}
			// Cut down to days
            DateTime tmpDateTime = new DateTime(StartTime.Year, StartTime.Month, StartTime.Day);
			
			// Get already obtained recordings for this day, if there has been a previous call
			CNVRRecordingList rlCurrent = null;
			// Matches on the midnight-truncated date and the camera address, so different times on
			// the same day share one entry.
			foreach(CNVRRecordingList rl in m_alRecordingLists)
			{
				if(rl.Date.CompareTo(tmpDateTime) == 0
					&& rl.CameraIpAddr != null && rl.CameraIpAddr.Equals(cameraIpAddr))
				{
					rlCurrent = rl;
					break;
				}
			}
			if(rlCurrent == null)
			{
				rlCurrent = new CNVRRecordingList(cameraIpAddr, tmpDateTime);
				m_alRecordingLists.Add(rlCurrent);
			}
			
			// Get NVR recordings, starting at the specified day
			GetNVRRecordings(tmpDateTime, cameraID, m_HostName, rlCurrent.List);
			
			ArrayList alTimeBlocks;
			TimeBlock dTimeBlock;
			// Each block is a recording's shifted start time together with the duration value
			// built by GetNVRRecordings.
			if(rlCurrent != null && rlCurrent.List.Count > 0)
			{
				alTimeBlocks = new ArrayList();
				foreach(CNVRRecording nvrRecording in rlCurrent.List)
				{
					dTimeBlock = new TimeBlock(nvrRecording.starttime, nvrRecording.duration);
					alTimeBlocks.Add(dTimeBlock);
					printNVRRecording(nvrRecording);
				}
				Tb = (TimeBlock[]) alTimeBlocks.ToArray(typeof(TimeBlock));
			}
		}

		/// <summary>
		/// Creates a playback token carrying Cam; nothing is allocated until ShowPlaybackStream is
		/// called with it.
		/// </summary>
		public TTokenId CanBeUsedAsPlayback(uint Cam, uint Priority, object EVData, uint SeekCrit)
		{
			try
			{
				lock(m_htPlayback)
				{				
					TDevice Dev = new TDevice(TDevice.enumDeviceUnit.Playback, TDevice.enumDeviceObject.Video);
					TTokenId token = new TTokenId(this, EVData, Cam, Dev);
					return token;
				}
			}
			catch
			{
				return null;
			}
		}

		public bool IsInPlaybackControl(TTokenId token)
		{
			try
			{
				lock(m_htPlayback)
				{
					return m_htPlayback.Contains(token.m_DriverData);
				}
			}
			catch
			{
				return false;
			}
		}
		
		/// <summary>
		/// Chooses the recording file for StartTime and writes its name, start, end, length in
		/// seconds, timezone offset, list index and effective start into the playback object. It
		/// reuses a cached list for the same day and camera, or fetches one and caches it even when
		/// empty. Among recordings that contain StartTime it picks the one with the most time left;
		/// otherwise the first recording starting at or after StartTime, then the last one starting
		/// before it. Returns false when nothing fits or on any error, such as an unknown camera.
		/// </summary>
		public bool SearchPlayback(CACTi_NVRPlayback playback, DateTime StartTime)
		{
			try
			{
                //Cut down to days
                DateTime dayStartTime = new DateTime(StartTime.Year, StartTime.Month, StartTime.Day);
                // Check if we already have a recording list for this day
				playback.m_RecordingList = null;
				foreach(CNVRRecordingList rl in m_alRecordingLists)
				{
					if(rl.Date.CompareTo(dayStartTime) == 0
						&& rl.CameraIpAddr != null && rl.CameraIpAddr.Equals(playback.m_CameraIpAddr))
					{
						playback.m_RecordingList = rl;
						break;
					}
				}
				if(playback.m_RecordingList == null)
				{
					// Get recordings for this day from NVR
					int CameraID = GetCameraID(playback.m_CameraIpAddr);
					playback.m_RecordingList = new CNVRRecordingList(playback.m_CameraIpAddr, dayStartTime);
					GetNVRRecordings(dayStartTime, CameraID, m_HostName, playback.m_RecordingList.List);
					m_alRecordingLists.Add(playback.m_RecordingList);
					// A freshly fetched empty list fails here at once; an empty cached list falls
					// through and fails below because there is no candidate.
					if(playback.m_RecordingList.List.Count == 0)
					{
						return false;
					}
				}

				// OK - We have a recording list for the specific day
				CNVRRecording nvrRecord = null;
				CNVRRecording nvrRecordPrev = null;
				bool bFirstRecord = true;
				bool bFound = false;
				long maxDuration = 0;
				long tmpLong;
				// Look for suitable recording section
				foreach(CNVRRecording nvrRec in playback.m_RecordingList.List)
				{
					// In RecordingSorter order, the first record at or after StartTime becomes the
					// next candidate, and the last record before it is kept as the previous one.
					tmpLong = (nvrRec.starttime.Ticks - StartTime.Ticks);
					if(tmpLong >= 0)
					{
						if(bFirstRecord)
						{
							nvrRecord = nvrRec;
							bFirstRecord = false;
						}
					}
					else
					{
						nvrRecordPrev = nvrRec;
					}
					
					if(StartTime.CompareTo(nvrRec.starttime) >= 0 
						&& StartTime.CompareTo(nvrRec.endtime) < 0)
					{
						// Seconds left in this file after StartTime. Example: at 10:05, files
						// 10:00–10:10 and 10:03–10:30 both contain it, with 300 and 1500 seconds
						// left, so the second is chosen. On a tie the earlier file stays, because
						// only a strictly longer remainder replaces it.
						long tmpDuration = (nvrRec.endtime.Ticks - StartTime.Ticks)/TimeSpan.TicksPerSecond;
						if(tmpDuration > maxDuration)
						{
							// Select this record section only if it's the longest so far
							bFound = true;
							maxDuration = tmpDuration;
							playback.m_Filename = nvrRec.filelocation;
							playback.m_FileStartTime = nvrRec.starttime;
							playback.m_FileEndTime = nvrRec.endtime;
							playback.m_FileDuration = (playback.m_FileEndTime.Ticks - playback.m_FileStartTime.Ticks)/TimeSpan.TicksPerSecond;
							// timezone - 12 matches the hour shift applied when the list was
							// parsed.
							playback.m_FileTimezone = nvrRec.timezone - 12;
							playback.m_RecordingListIndex = playback.m_RecordingList.List.IndexOf(nvrRec);
							playback.m_StartTime = StartTime;

							MyDebug("  found!: Filename=" + playback.m_Filename
								+ ", FileStartTime=" + playback.m_FileStartTime.ToString()
								+ ", FileEndTime=" + playback.m_FileEndTime.ToString()
								+ ", FileDuration=" + playback.m_FileDuration.ToString()
								+ ", RecordingListIndex=" + playback.m_RecordingListIndex.ToString());
						}
					}
				}
				if(!bFound)
				{
					if(nvrRecord != null)
					{
						// Use next record section
						playback.m_Filename = nvrRecord.filelocation;
						playback.m_FileStartTime = nvrRecord.starttime;
						playback.m_FileEndTime = nvrRecord.endtime;
						playback.m_FileDuration = (playback.m_FileEndTime.Ticks - playback.m_FileStartTime.Ticks)/TimeSpan.TicksPerSecond;
						playback.m_FileTimezone = nvrRecord.timezone - 12;
						playback.m_RecordingListIndex = playback.m_RecordingList.List.IndexOf(nvrRecord);
						// Playback cannot start before this file, so the effective start moves to
						// the file's own start.
						playback.m_StartTime = playback.m_FileStartTime;
						
						MyDebug("  using Next: Filename=" + playback.m_Filename
							+ ", FileStartTime=" + playback.m_FileStartTime.ToString()
							+ ", FileEndTime=" + playback.m_FileEndTime.ToString()
							+ ", FileDuration=" + playback.m_FileDuration.ToString()
							+ ", RecordingListIndex=" + playback.m_RecordingListIndex.ToString());
					}
					else if(nvrRecordPrev != null)
					{
						// Use prev record section
						playback.m_Filename = nvrRecordPrev.filelocation;
						playback.m_FileStartTime = nvrRecordPrev.starttime;
						playback.m_FileEndTime = nvrRecordPrev.endtime;
						playback.m_FileDuration = (playback.m_FileEndTime.Ticks - playback.m_FileStartTime.Ticks)/TimeSpan.TicksPerSecond;
						playback.m_FileTimezone = nvrRecordPrev.timezone - 12;
						playback.m_RecordingListIndex = playback.m_RecordingList.List.IndexOf(nvrRecordPrev);
						playback.m_StartTime = playback.m_FileStartTime;
						
						MyDebug("  using Prev: Filename=" + playback.m_Filename
							+ ", FileStartTime=" + playback.m_FileStartTime.ToString()
							+ ", FileEndTime=" + playback.m_FileEndTime.ToString()
							+ ", FileDuration=" + playback.m_FileDuration.ToString()
							+ ", RecordingListIndex=" + playback.m_RecordingListIndex.ToString());
					}
					else
					{
						// no more recording for playback
						return false;
					}
				}
			}
			catch
			{
				return false;
			}
			return true;
		}
		/// <summary>
		/// Creates and starts playback for a new token; a token that already has playback is left
		/// untouched. The camera address is set before SearchPlayback because the search reads it.
		/// The search fills the file fields and may move m_StartTime before the object is
		/// registered, positioned and started. A failed search disposes the object and throws, so
		/// nothing is registered.
		/// </summary>
		public void ShowPlaybackStream(TTokenId token, Control control, Rectangle Rect, DateTime StartTime, DateTime RecordStartTime, CDeviceInfo DeviceInfo, string RecordingPath)
		{
			MyDebug("ACTi NVR ShowPlaybackStream: StartTime=" + StartTime.ToString() + ", IP Address=" + DeviceInfo.IPAddress);
			lock(m_htPlayback)
			{
				if(token == null)
				{
					throw new Exception("Invalid playback specification: token is null");
				}

				if(!m_htPlayback.Contains(token.m_DriverData))
				{					
					CACTi_NVRPlayback playback = new CACTi_NVRPlayback(this, control, m_Name, m_Password, m_HostName, token);
					playback.m_StartTime = StartTime;
					playback.m_PlaybackToken = token;
					playback.m_CameraIpAddr = System.Net.IPAddress.Parse(DeviceInfo.IPAddress);
					// Empty when the address is not in the camera table. The search then fails at
					// GetCameraID, unless a cached list for this address already exists.
					playback.m_EVConfigCameraName = GetCameraName(playback.m_CameraIpAddr);

					if(!SearchPlayback(playback, StartTime))
					{
						playback.Dispose();
						throw new Exception("Failed to find specific NVR recording");
					}

					m_htPlayback.Add(token.m_DriverData, playback);
					// SetLocation requires that StartTime is set
					playback.SetLocation(Rect.Left, Rect.Top, Rect.Right, Rect.Bottom);
					playback.eventConnectionStatus += new CACTi_NVRPlayback.delegateConnectionStatus(OnConnectStatus);
					
					// Starts at m_StartTime as adjusted by the search, which is not necessarily
					// the StartTime argument.
					playback.StartPlayback(playback.m_StartTime);
					playback.m_PlaybackState = enumPlayBackStates.ForwardNormal;
				}
			}
		}
		
		public void ResizePlaybackStream(TTokenId token, Rectangle Rect)
		{
			lock(m_htPlayback)
			{
				try
				{
					if(!m_htPlayback.Contains(token.m_DriverData))
					{
						return;
					}
					CACTi_NVRPlayback playback = (CACTi_NVRPlayback)m_htPlayback[token.m_DriverData];
					playback.SetLocation(Rect.Left, Rect.Top, Rect.Right, Rect.Bottom);
				}
				catch
				{
				}
			}
		}
		
		/// <summary>
		/// Reports the token as stopped, then tears down its playback. Teardown errors are ignored
		/// and the entry is removed regardless. When this was the last playback, the recording-list
		/// cache is cleared so the next search fetches fresh lists.
		/// </summary>
		public void StopPlaybackStream(TTokenId token)
		{
			MyDebug("ACTi NVR StopPlaybackStream:");
			
			lock(m_htPlayback)
			{
				if(m_delegateDriver != null)
				{
					m_delegateDriver(new TIOControl(token, token.m_DriverData, false));
				}
				if(m_htPlayback.Contains(token.m_DriverData))
				{
					try
					{
						CACTi_NVRPlayback playback = (CACTi_NVRPlayback)m_htPlayback[token.m_DriverData];
						playback.m_PlaybackState = enumPlayBackStates.Stopped;
						playback.StopPlayback();
						playback.Dispose();
						playback = null;
					}
					catch
					{
					}
					m_htPlayback.Remove(token.m_DriverData);
					
					if(m_htPlayback.Count == 0)
					{
						// No more playbacks -> Clear recording lists
						m_alRecordingLists.Clear();
					}
				}
			}
		}
		
		/// <summary>
		/// The state is set after Pause returns, so a Pause that throws leaves the previous state.
		/// </summary>
		public void PausePlayback(TTokenId token)
		{
			lock(m_htPlayback)
			{
				try
				{
					if(!m_htPlayback.Contains(token.m_DriverData))
					{
						return;
					}
					CACTi_NVRPlayback playback = (CACTi_NVRPlayback)m_htPlayback[token.m_DriverData];
					playback.Pause();
					playback.m_PlaybackState = enumPlayBackStates.Paused;
				}
				catch
				{
				}
			}
		}
		
		/// <summary>
		/// Steps frames only while the current time is inside the file with the security margin
		/// trimmed from both ends. Example: for a file 10:00:00–10:10:00 and a 2-second margin,
		/// steps are accepted from 10:00:02 up to, but not including, 10:09:58. Outside that window
		/// the call does nothing and the state is unchanged.
		/// </summary>
		public void FrameByFramePlayback(TTokenId token, int FrameStep)
		{
			lock(m_htPlayback)
			{
				try
				{
					if(!m_htPlayback.Contains(token.m_DriverData))
					{
						return;
					}
					CACTi_NVRPlayback playback = (CACTi_NVRPlayback)m_htPlayback[token.m_DriverData];
					MyDebug("ACTi NVR FrameByFramePlayback: FrameStep=" + FrameStep);
					
					DateTime currentTime = playback.GetCurrentTime();
					if(currentTime.Ticks >= (playback.m_FileStartTime.Ticks + m_SecurityMargin * TimeSpan.TicksPerSecond))
					{
						if(currentTime.Ticks < (playback.m_FileEndTime.Ticks - m_SecurityMargin * TimeSpan.TicksPerSecond))
						{
							//    OK - NVR recorded file IS still playing, execute the command
							playback.FrameByFramePlayback(FrameStep);
							// A zero step counts as forward.
							if(FrameStep >= 0)
							{
								playback.m_PlaybackState = enumPlayBackStates.FrameByFrameForward;
							}
							else
							{
								playback.m_PlaybackState = enumPlayBackStates.FrameByFrameBackwards;
							}
						}
					}

				}
				catch
				{
				}
			}
		}
		
		/// <summary>
		/// Speed 1 means normal forward play, any other non-negative value, including 0, means fast
		/// forward, and a negative value means rewind. GetTimeStamp reads this state to choose its
		/// end-of-file check.
		/// </summary>
		public void FastPlayback(TTokenId token, int Speed)
		{
			lock(m_htPlayback)
			{
				try
				{
					if(!m_htPlayback.Contains(token.m_DriverData))
					{
						return;
					}
					CACTi_NVRPlayback playback = (CACTi_NVRPlayback)m_htPlayback[token.m_DriverData];
					MyDebug("ACTi NVR FastPlayback: Speed=" + Speed);

					playback.FastPlayback(Speed);
					if(Speed == 1)
					{
						playback.m_PlaybackState = enumPlayBackStates.ForwardNormal;
					}
					else if(Speed >= 0)
					{
						playback.m_PlaybackState = enumPlayBackStates.FastForward;
					}
					else
					{
						playback.m_PlaybackState = enumPlayBackStates.Rewind;
					}
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Seeks to the start of the current file, not to the day's first recording.
		/// </summary>
		public void GoToStart(TTokenId token)
		{
			lock(m_htPlayback)
			{
				try
				{
					if(!m_htPlayback.Contains(token.m_DriverData))
					{
						return;
					}
					CACTi_NVRPlayback playback = (CACTi_NVRPlayback)m_htPlayback[token.m_DriverData];
					MyDebug("ACTi NVR GoToStart:");

					playback.SlideRecordedFile(playback.m_FileStartTime);
					playback.m_PlaybackState = enumPlayBackStates.GoToStart;
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Moves to the next file in the recording list instead of seeking inside the current one.
		/// </summary>
		public void GoToEnd(TTokenId token)
		{
			lock(m_htPlayback)
			{
				try
				{
					if(!m_htPlayback.Contains(token.m_DriverData))
					{
						return;
					}
					CACTi_NVRPlayback playback = (CACTi_NVRPlayback)m_htPlayback[token.m_DriverData];
					MyDebug("ACTi NVR GoToEnd:");

					playback.GoToNextFile();
					playback.m_PlaybackState = enumPlayBackStates.GoToEnd;
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Forwards the seek without changing the playback state.
		/// </summary>
		public void SlideRecordedFile(TTokenId token, DateTime StartTime)
		{
			lock(m_htPlayback)
			{
				try
				{
					if(!m_htPlayback.Contains(token.m_DriverData))
					{
						return;
					}
					CACTi_NVRPlayback playback = (CACTi_NVRPlayback)m_htPlayback[token.m_DriverData];
					MyDebug("ACTi NVR SlideRecordedFile: StartTime=" + StartTime.ToString());
					playback.SlideRecordedFile(StartTime);
				}
				catch
				{
				}
			}
		}
		
		/// <summary>
		/// The image is stamped with GetTimeStamp, which takes this same lock again (the lock is
		/// re-entrant) and may switch to the next file as a side effect.
		/// </summary>
		public void SaveImageFile(TTokenId token, string FileName)
		{
			lock(m_htPlayback)
			{
				try
				{
					if(!m_htPlayback.Contains(token.m_DriverData))
					{
						return;
					}
					CACTi_NVRPlayback playback = (CACTi_NVRPlayback)m_htPlayback[token.m_DriverData];
					playback.SaveImageFile(FileName, GetTimeStamp(token));
					playback.m_PlaybackState = enumPlayBackStates.SaveImage;
					MyDebug("ACTi NVR SaveImageFile: FileName=" + FileName);
				}
				catch
				{
				}
			}
		}
		/// <summary>
		/// Called by the playback object when a clip save ends. It returns the state to normal play
		/// and detaches itself; removing a newly built delegate works because delegates compare
		/// equal by target and method.
		/// </summary>
		private void OnVideoClipEvent(TTokenId token)
		{
			try
			{
				MyDebug("ACTi NVR OnVideoClipEvent");
				if(!m_htPlayback.Contains(token.m_DriverData))
				{
					return;
				}
				CACTi_NVRPlayback playback = (CACTi_NVRPlayback)m_htPlayback[token.m_DriverData];
				playback.m_PlaybackState = enumPlayBackStates.ForwardNormal;
				playback.m_OnVideoClipEvent -= new CACTi_NVRPlayback.VideoClipEventHandler(OnVideoClipEvent);			}
			catch
			{
			}
		}
		/// <summary>
		/// Attaches OnVideoClipEvent before the save starts so that its end is seen, then marks the
		/// state SaveVideo. Duration is passed through unchanged.
		/// </summary>
		public void SaveRecordedFile(TTokenId token, string FileName, int Duration)
		{
			lock(m_htPlayback)
			{
				try
				{
					MyDebug("ACTi NVR SaveRecordedFile: FileName=" + FileName + ", Duration=" + Duration);
					
					if(!m_htPlayback.Contains(token.m_DriverData))
					{
						return;
					}
					CACTi_NVRPlayback playback = (CACTi_NVRPlayback)m_htPlayback[token.m_DriverData];

					playback.m_OnVideoClipEvent += new CACTi_NVRPlayback.VideoClipEventHandler(OnVideoClipEvent);
					playback.SaveRecordedFile(FileName, Duration);
					playback.m_PlaybackState = enumPlayBackStates.SaveVideo;
				}
				catch
				{
				}
			}
		}
		
		/// <summary>
		/// Stops the save, restores normal play and detaches the completion handler, so a later
		/// clip-end event cannot change the state again.
		/// </summary>
		public void StopSaveRecordedFile(TTokenId token)
		{
			lock(m_htPlayback)
			{
				try
				{
					MyDebug("ACTi NVR StopSaveRecordedFile");
					if(!m_htPlayback.Contains(token.m_DriverData))
					{
						return;
					}
					CACTi_NVRPlayback playback = (CACTi_NVRPlayback)m_htPlayback[token.m_DriverData];
					playback.StopSaveRecordedFile();
					playback.m_PlaybackState = enumPlayBackStates.ForwardNormal;
					playback.m_OnVideoClipEvent -= new CACTi_NVRPlayback.VideoClipEventHandler(OnVideoClipEvent);
				}
				catch
				{
				}
			}
		}
		
		/// <summary>
		/// Returns the playback's current time, or DateTime.MinValue for unknown tokens and errors,
		/// and also uses the call to detect file ends. While rewinding, coming within 8 seconds of
		/// the file start drops back to normal speed. While fast forwarding, coming within 8
		/// seconds of the file end moves to the next file; in any other state the limit is 2
		/// seconds. The time returned is the one read before any switch.
		/// </summary>
		public System.DateTime GetTimeStamp(TTokenId token)
		{
			lock(m_htPlayback)
			{
				try
				{
					if(!m_htPlayback.Contains(token.m_DriverData))
					{
						return System.DateTime.MinValue;
					}
					CACTi_NVRPlayback playback = (CACTi_NVRPlayback)m_htPlayback[token.m_DriverData];
					DateTime currentTime = playback.GetCurrentTime();
					
					if(playback.m_PlaybackState == enumPlayBackStates.Rewind)
					{
						// Example: with a file start of 10:00:00, rewinding at 10:00:07 is inside
						// the 8-second margin, so normal play resumes.
						if(currentTime.Ticks <= (playback.m_FileStartTime.Ticks + (m_FastSecurityMargin * TimeSpan.TicksPerSecond)))
						{
							// NVR recorded file IS NO LONGER playing
							// Minimize action
							playback.FastPlayback(1);
							playback.m_PlaybackState = enumPlayBackStates.ForwardNormal;
						}
					}
					else if(playback.m_PlaybackState == enumPlayBackStates.FastForward)
					{
						if(currentTime.Ticks >= (playback.m_FileEndTime.Ticks - (m_FastSecurityMargin * TimeSpan.TicksPerSecond)))
						{
							// NVR recorded file IS NO LONGER playing
							// Switch to next file
							playback.GoToNextFile();
						}
					}
					else
					{
						// Recorded file end is detected later here (when time stamp is requested by DVR)
						// in order to allow for time adjustment after the end
						if(currentTime.Ticks >= (playback.m_FileEndTime.Ticks - (m_SecurityMargin * TimeSpan.TicksPerSecond)))
						{
							//    NVR recorded file IS NO LONGER playing
							//    Switch to next file
							playback.GoToNextFile();
						}
					}
					return currentTime;
				}
				catch
				{
					return System.DateTime.MinValue;
				}
			}
		}
		
		/// <summary>
		/// Copy progress is not tracked; -1 is returned for every token.
		/// </summary>
		public int GetFileCopyProgress(TTokenId TokenId)
		{
			return -1;
		}
		/// <summary>
		/// Returns the last state set by this class or by the clip-end handler, or Unknown when the
		/// token has no playback.
		/// </summary>
		public enumPlayBackStates PlaybackState(TTokenId token)
		{
			lock(m_htPlayback)
			{
				try
				{
					if(!m_htPlayback.Contains(token.m_DriverData))
					{
						return enumPlayBackStates.Unknown;
					}
					CACTi_NVRPlayback playback = (CACTi_NVRPlayback)m_htPlayback[token.m_DriverData];

					return playback.m_PlaybackState;
				}
				catch
				{
					return enumPlayBackStates.Unknown;
				}
			}
		}

		/// <summary>
		/// The playback operations the host may offer for this driver.
		/// </summary>
		public enumPlayBackFeatures PlayBackFeatures
		{
			get { return (enumPlayBackFeatures.Play		|
				enumPlayBackFeatures.Pause				|
				enumPlayBackFeatures.Rewind				|
				enumPlayBackFeatures.FastForward		|
				enumPlayBackFeatures.GoToStart			|
				enumPlayBackFeatures.GoToEnd			|
				enumPlayBackFeatures.Slide				|
				enumPlayBackFeatures.FBF				|
				enumPlayBackFeatures.ShowTimeStamp		|
				enumPlayBackFeatures.SaveImage			|
				enumPlayBackFeatures.SaveVideo			|
				enumPlayBackFeatures.GetFileCopyProgress);}
		}
		
		#endregion // IDriverPlayback Members

		/// <summary>
		/// Its signature matches GetNVRCameraConfig, so Connect can run that method through
		/// BeginInvoke.
		/// </summary>
		private delegate void CameraConfigHandler(string NVRIpAddr);
	}
}
