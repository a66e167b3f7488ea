/*
 * Turns a device state XML document into .NET objects and renders them as text. CardState.FromXml
 * is the entry point: it clears its lists, reads SYSTEM and CONFIG unguarded, then parses INFO,
 * ERROR, CONNECTION, SCAN and SYSLOG in separate try blocks that log a failure and move on. Each
 * node becomes a small typed class, and most of these keep repeated child elements in a string
 * dictionary. Every class derives from DumpableObject, which walks instance fields by reflection
 * to build an indented dump. CardVersion turns the STATE VERSION attribute into yes-or-no feature
 * checks.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Net;

namespace veltanex
{
	/// <summary>
	/// Base of every state class in this namespace, giving each a recursive text dump of its own
	/// instance fields.
	/// </summary>
	[SerializableAttribute]
	public class DumpableObject
	{
		private const string recursiveDumpPrefix = "{0}{1}\r\n{0}{{\r\n";
		private const string recursiveDumpPostfix = "{0}}}\r\n";
		/// <summary>
		/// Appends one entry per field to dumpString at the given nesting level; nested collections
		/// and DumpableObjects recurse back through DumpObject.
		/// </summary>
		public void GetInstanceDump(StringBuilder dumpString, bool privFields = false, int level = 0)
		{
			var bindingFlags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public;
			// Property values live in private backing fields, and no class in this namespace
			// declares a public instance field, so their dumps show values only when privFields is
			// true.
			if (privFields)
			{
				bindingFlags |= System.Reflection.BindingFlags.NonPublic;
			}
			System.Reflection.FieldInfo[] fields = this.GetType().GetFields(bindingFlags);
			foreach (var fieldInfo in fields)
			{
				// Get Name
				Match m = Regex.Match(fieldInfo.Name, "<([^>]+)>");
				// A field name such as "<Ref>k__BackingField" is reduced to the text inside the
				// first angle-bracket pair, here "Ref"; other names are used unchanged.
				string name;
				if (m.Success)
				{
					name = m.Groups[1].Value;
				}
				else
				{
					name = fieldInfo.Name;
				}
				// dump objects
				object val = fieldInfo.GetValue(this);
				DumpObject(name, val, dumpString, privFields, level);
			}
		}
		/// <summary>
		/// Starts a dump at level 0 and returns the finished text.
		/// </summary>
		public string GetInstanceDump(bool privFields = false)
		{
			StringBuilder dumpString = new StringBuilder();
			GetInstanceDump(dumpString, privFields, 0);
			return dumpString.ToString();
		}

		/// <summary>
		/// Writes one named value, indented by one space per level; containers get a header and
		/// braces, and anything else becomes a single "name = value" line.
		/// </summary>
		private static void DumpObject(string name, object obj, StringBuilder dumpString, bool privFields, int level = 0)
		{
			// String prefix
			string indent = new string(' ', level);
			// Handle null references
			if (obj == null)
			{
				// Replacing null with the string lets the leaf branch below print "name = null"
				// without a null check.
				obj = "null";
			}
			// IEnumerable<>?
			Type objType = obj.GetType();

			// Rebuilt on every call; each action closes over obj, name and level from this call.
			Dictionary<Type, Action> typeToStringMap = new Dictionary<Type, Action>();
			// IEnumerable<object> matches only collections of reference types through covariance,
			// so a List<int> falls through to ToString, and so does a string (char is a value
			// type), which prints whole.
			typeToStringMap[typeof(System.Collections.Generic.IEnumerable<object>)] = () =>
			{
				var enumerable = (System.Collections.IEnumerable)obj;
				var cnt = 0;
				foreach (var o in enumerable)
				{
					DumpObject(string.Format("{0}[{1}]", name, cnt++), o, dumpString, privFields, level + 1);
				}
			};

			// IDictionary?
			typeToStringMap[typeof(System.Collections.IDictionary)] = () =>
			{
				var dict = (System.Collections.IDictionary)obj;
				foreach (System.Collections.DictionaryEntry slot in dict)
				{
					DumpObject(string.Format("{0}[{1}]", name, slot.Key.ToString()), slot.Value, dumpString, privFields, level + 1);
				}
			};

			// DumpableObject?
			typeToStringMap[typeof(DumpableObject)] = () =>
			{
				var dumpable = (DumpableObject)obj;
				dumpable.GetInstanceDump(dumpString, privFields, level + 1);
			};
			
			// Only the first matching entry is used; a Dictionary<string,string> skips the first
			// entry because KeyValuePair is a struct, so it falls through to IDictionary.
			foreach (var kvPair in typeToStringMap)
			{
				if (kvPair.Key.IsAssignableFrom(objType))
				{
					// At level 1 with name "Networks" this writes " Networks\r\n {\r\n"; the
					// children are then written at level 2.
					dumpString.AppendFormat(recursiveDumpPrefix, indent, name);
					kvPair.Value();
					dumpString.AppendFormat(recursiveDumpPostfix, indent);
					// Adds a blank line after the closing brace, so sibling containers are
					// separated.
					dumpString.AppendLine();
					return;
				}
			}
			
			// Leaf lines end in "\n" alone, while container headers and braces use "\r\n".
			dumpString.AppendFormat("{0}{1} = {2}\n", indent, name, obj.ToString());

		}
	}
	
	/// <summary>
	/// One live connection from the CONNECTION section, identified by its REF attribute, with its
	/// child elements flattened into Properties.
	/// </summary>
	[SerializableAttribute]
	public class CardActiveConnection : DumpableObject
	{
		public string Ref { get; private set; }
		public Dictionary<string, string> Properties { get; private set; }

		/// <summary>
		/// An empty slot has no STATUS, so GetStatus returns "" and IsDisconnected is true.
		/// </summary>
		public CardActiveConnection() {
			Ref = String.Empty;
			Properties = new Dictionary<string, string> { };
		}

		public CardActiveConnection(XmlNode info)
		{
			// Attributes is null only for non-element nodes, which leaves Ref null; an element
			// that lacks REF makes the indexer return null and throws.
			if (info.Attributes != null) Ref = info.Attributes["REF"].Value;
			Properties = new Dictionary<string, string> { };
			// Repeated child names are joined: <DNS>a</DNS><DNS>b</DNS> gives "a, b". An empty
			// repeat is dropped, but an empty first value followed by "b" gives ", b".
			foreach (XmlNode n in info.ChildNodes)
			{
				if (Properties.ContainsKey(n.Name))
				{
					if (!n.InnerText.Equals(""))
					{
						Properties[n.Name] = Properties[n.Name] + ", " + n.InnerText;
					}
				}
				else
				{
					Properties.Add(n.Name, n.InnerText);
				}
			}
		}

		public string GetProperty(string key)
		{
			// Missing keys read as "", so the status checks below never see null.
			return Properties.ContainsKey(key) ? Properties[key] : "";
		}

		public bool IsBlocked()
		{
			return GetStatus() == "blocked";
		}

		public bool IsConnected()
		{
			// STATUS is already lower-cased, so "Connected" and "OPEN_WAIT" both count as
			// connected.
			return GetStatus() == "connected" || GetStatus().StartsWith("open", StringComparison.InvariantCultureIgnoreCase);
		}

		public bool IsConnecting()
		{
			return GetStatus() == "connecting";
		}

		public bool IsDisconnected()
		{
			// Only a missing or empty STATUS counts as disconnected; unknown statuses match none
			// of these checks.
			return GetStatus() == "";
		}

		public bool IsDisconnecting()
		{
			return GetStatus() == "disconnecting";
		}

		public string GetStatus()
		{
			return GetProperty("STATUS").ToLower();
		}

		public bool IsAutoConnecting()
		{
			// Compared against the raw, case-sensitive value, unlike STATUS.
			return GetProperty("AUTOCONNECT") == "TRUE";
		}

		/// <summary>
		/// Returns false only when this connection is connected and on a lan, wifi, pppoe or usb
		/// network, and its LINK value is not a number above zero; every other case returns true.
		/// </summary>
		public bool HasLink(CardState cs)
		{
			if (cs == null)
			{
				return true;
			}

			var linkTypes = new[]
				{ "lan", "wifi", "pppoe", "usb" };

			// The network is looked up through the card's ActiveInternet reference, not through
			// this object's Ref.
			var con = cs.Networks.FirstOrDefault(n => n.ID == cs.ActiveInternet.Ref);
			if (con == null || linkTypes.All(lt => lt != con.Type.ToLower()))
			{
				return true;
			}

			if (!IsConnected())
			{
				return true;
			}

			// USB connections without link information count as linked
			if (con.Type.ToLower() == "usb" && !Properties.ContainsKey("LINK"))
			{
				return true;
			}

			int linkStrength;
			// A missing LINK parses from "" and fails, so a connected lan link without LINK
			// reports false; "0" also gives false, and "87" gives true.
			if (!int.TryParse(GetProperty("LINK"), out linkStrength))
			{
				return false;
			}
			
			return linkStrength > 0;
		}

		public string GetWISPrStatus()
		{
			return GetProperty("WISPR");
		}

	}

	/// <summary>
	/// One ERROR child; the element name becomes Type.
	/// </summary>
	[SerializableAttribute]
	public class CardError : DumpableObject
	{
		public string Message { get; private set; }
		public string Type { get; private set; }
		public string ID { get; private set; }

		public CardError(XmlNode info)
		{
			Type = info.Name;
			// Decoding HTML entities and trimming means "&lt;x&gt; " is stored as "<x>".
			Message = WebUtility.HtmlDecode(info.InnerText).Trim();
			// ID is optional here and becomes "" when absent.
			if (info.Attributes["ID"] != null)
			{
				ID = info.Attributes["ID"].Value;
			}
			else
			{
				ID = "";
			}
		}
	}

	[SerializableAttribute]
	public class CardInfo : DumpableObject
	{
		public string ID { get; private set; }
		public string Message { get; private set; }

		public CardInfo(XmlNode info)
		{
			// Unlike CardError, a missing ID throws, and FromXml's INFO catch then stops reading
			// the rest of that section.
			ID = info.Attributes["ID"].Value;
			Message = WebUtility.HtmlDecode(info.InnerText).Trim();
		}
	}

	[SerializableAttribute]
	public class CardJob : DumpableObject
	{
		public string ID { get; private set; }
		public DateTime Time { get; private set; }
		public string Action { get; private set; }
		public string ActionBabel { get; private set; }
		public Veltanex.JobState State { get; private set; }

		public CardJob(XmlNode job)
		{
			ID = job.Attributes["ID"].InnerText;
			Action = job.SelectSingleNode("./ACTION").InnerText;
			ActionBabel = WebUtility.HtmlDecode(job.SelectSingleNode("./ACTION_BABEL").InnerText).Trim();
			// TIME is seconds since the Unix epoch in UTC: "3600" becomes one hour after the
			// epoch, converted to local time.
			DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			long jobTime;
			// A non-numeric TIME leaves Time at default(DateTime).
			if (long.TryParse(job.SelectSingleNode("./TIME").InnerText, out jobTime))
			{
				Time = unixEpoch.AddSeconds(jobTime).ToLocalTime();
			}
			var state = job.SelectSingleNode("./STATE").InnerText;
			// Matching ignores case, and an unlisted state leaves State at the enum's default
			// value.
			switch (state.ToLower())
			{
			case "running":
				State = Veltanex.JobState.Running;
				break;
			case "success":
				State = Veltanex.JobState.Success;
				break;
			case "failed":
				State = Veltanex.JobState.Failed;
				break;
			case "canceled":
				State = Veltanex.JobState.Canceled;
				break;
			}
		}
	}
	
	[SerializableAttribute]
	public class CardNetwork : DumpableObject
	{
		public NetType NetworkType { get; private set; }
		public string Name { get; private set; }
		public string ID { get; private set; }
		public string Description { get; private set; }
		public string Type { get; private set; }
		public enum NetType { UNKNOWN, VPN, INTERNET, COMPARTMENT };
		private Dictionary<string, string> detailParams;
	    
		public CardNetwork(XmlNode info)
		{
			// The element name sets the kind; FromXml sorts the configured networks into its lists
			// by this value.
			switch (info.Name)
			{
			case "VPN":
				NetworkType = NetType.VPN;
				break;
			case "INTERNET":
				NetworkType = NetType.INTERNET;
				break;
			case "COMPARTMENT":
				NetworkType = NetType.COMPARTMENT;
				break;
			default:
				NetworkType = NetType.UNKNOWN;
				// Unknown kinds return early, so ID, Name, Description, Type and the parameters
				// all stay null.
				return;
			}

			// For known kinds, the ID attribute and the NAME, DESC and TYPE children are required;
			// a missing one throws, and FromXml does not catch exceptions from CONFIG.
			ID = info.Attributes["ID"].Value;
			Name = info.SelectSingleNode("./NAME").InnerText;
			Description = info.SelectSingleNode("./DESC").InnerText;
			Type = info.SelectSingleNode("./TYPE").InnerText;

			// PARAM elements without a key attribute are skipped, and a repeated key keeps the
			// last value.
			var paramNodes = info.SelectNodes("./PARAM");
			if (paramNodes.Count > 0)
			{
				detailParams = new Dictionary<string, string>();
				foreach (XmlNode paramNode in paramNodes)
				{
					var key = paramNode.Attributes["key"];
					if (key != null)
					{
						detailParams[key.Value] = paramNode.InnerText;
					}
				}
			}
			else
			{
				detailParams = null;
			}
		}

		/// <summary>
		/// Returns null rather than an empty dictionary when the network had no PARAM elements.
		/// </summary>
		public Dictionary<string, string> GetParameters()
		{
			return detailParams;
		}
	}

	[SerializableAttribute]
	public class CardScannedWLAN : DumpableObject
	{
		public string ID { get; private set; }
		public int Signal { get; set; }
		public string SSID { get; private set; }
		public Dictionary<string, string> properties { get; private set; }

		/// <summary>
		/// Child elements are flattened with the same rules as CardActiveConnection, then SSID and
		/// Signal are copied out once.
		/// </summary>
		public CardScannedWLAN(XmlNode node)
		{
			ID = node.Attributes["ID"].Value;
			properties = new Dictionary<string, string>();
			foreach (XmlNode n in node.ChildNodes)
			{
				if (properties.ContainsKey(n.Name))
				{
					if (!n.InnerText.Equals(""))
					{
						properties[n.Name] = properties[n.Name] + ", " + n.InnerText;
					}
				}
				else
				{
					properties.Add(n.Name, n.InnerText);
				}
			}
			SSID = GetSSID();
			int tmpSignal;
			// "72%" becomes 72; an unparsable value is logged and Signal stays 0.
			string sSignal = GetSignal().Replace("%", "");
			if (!Int32.TryParse(sSignal, out tmpSignal))
			{
				Logging.Error("Could not parse: '" + GetSignal() + "' for WLAN " + SSID);
			}
			else
			{
				Signal = tmpSignal;
			}
		}

		public string GetProperty(string key)
		{
			return properties.ContainsKey(key) ? properties[key] : "";
		}

		public string GetBSSID()
		{
			return GetProperty("BSSID");
		}
		public string GetSSID()
		{
			return GetProperty("SSID");
		}
		public string GetSignal()
		{
			return GetProperty("SIGNAL");
		}
		public string GetRate()
		{
			return GetProperty("RATE");
		}
		public string GetEncrypt()
		{
			return GetProperty("ENCRYPT");
		}

		/// <summary>
		/// Prints the SSID, then one indented "key = value" line for each property, the SSID
		/// included.
		/// </summary>
		public override string ToString(){
			return String.Format("{0}:\n", GetSSID()) + String.Join("\n", properties.Select( prop => 
				String.Format("    {0} = {1}", prop.Key, prop.Value)));
		}
	}

	/// <summary>
	/// Snapshot of a whole device state; one instance can be refilled by repeated FromXml calls.
	/// </summary>
	[SerializableAttribute]
	public class CardState : DumpableObject
	{
		public CardSystem SystemState { get; private set; }
		public List<CardNetwork> Networks { get; private set; }
		public List<CardNetwork> VPNs { get; private set; }
		public List<CardNetwork> Compartments { get; private set; }
		public List<CardNetwork> UnknownConnections { get; private set; }
		public List<CardInfo> Infos { get; private set; }
		public List<CardJob> Jobs { get; private set; }
		public List<CardError> Errors { get; private set; }
		public List<CardScannedWLAN> WLANs { get; private set; }
		public List<CardScannedBT> Blueteeth { get; private set; }

		public CardActiveConnection ActiveInternet { get; private set; }
		public CardActiveConnection ActiveVpn { get; private set; }
		public List<CardActiveConnection> ActiveCompartments { get; private set; }
		
		public CardVersion APIVersion { get; private set; }
		public string xmlSource { get; private set; }
		public string LoginResponse { get; private set; }
		public List<string[]> LogData { get; private set; }

		public CardState(string login)
		{
			LoginResponse = login;
			// Starts with empty lists and default connections and version, so the overview methods
			// work before any XML is parsed.
			Clear();
		}

		/// <summary>
		/// Resets what FromXml fills, except SystemState and LogData, which FromXml replaces
		/// itself.
		/// </summary>
		private void Clear()
		{
			Networks = new List<CardNetwork>();
			VPNs = new List<CardNetwork>();
			Compartments = new List<CardNetwork>();
			ActiveCompartments = new List<CardActiveConnection>();
			UnknownConnections = new List<CardNetwork>();
			Infos = new List<CardInfo>();
			Jobs = new List<CardJob>();
			Errors = new List<CardError>();
			WLANs = new List<CardScannedWLAN>();
			Blueteeth = new List<CardScannedBT>();

			ActiveInternet = new CardActiveConnection();
			ActiveVpn = new CardActiveConnection();
			APIVersion = new CardVersion();
			
			xmlSource = "";
		}

		/// <summary>
		/// Clear runs first so that a second call replaces data instead of appending to the lists.
		/// A missing /STATE, SYSTEM or CONFIG node throws out of this method, while each later
		/// section only logs its failure.
		/// </summary>
		public void FromXml(XmlDocument state)
		{
			if (state == null)
			{
				throw new ArgumentException("State XML mustn't be null");
			}
			// Clear current data
			Clear();
			// save our xml source data
			xmlSource = state.InnerXml;
			// parse the state xml into the objects defined above, so we can access them as .NET objects
			XmlNode stateNode = state.SelectSingleNode("/STATE");
			// Without a VERSION attribute, the API is treated as 1.0.
			var ver = stateNode.Attributes["VERSION"];
			if (ver != null)
			{
				APIVersion = new CardVersion(ver.Value);
			}
			else
			{
				APIVersion = new CardVersion();
			}
			XmlNode sysNode = state.SelectSingleNode("/STATE/SYSTEM");
			// CardSystem requires most of its children, so a sparse SYSTEM node throws here.
			SystemState = new CardSystem(sysNode);
			// read configured connections
			XmlNode configNode = state.SelectSingleNode("/STATE/CONFIG");
			// Each CONFIG child is parsed, and unrecognised ones still land in UnknownConnections
			// with null fields.
			foreach (XmlNode connectionNode in configNode.ChildNodes)
			{
				var network = new CardNetwork(connectionNode);
				if (network.NetworkType == CardNetwork.NetType.INTERNET)
				{
					Networks.Add(network);
				}
				else if (network.NetworkType == CardNetwork.NetType.VPN)
				{
					VPNs.Add(network);
				}
				else if (network.NetworkType == CardNetwork.NetType.COMPARTMENT)
				{
					Compartments.Add(network);
				}
				else
				{
					UnknownConnections.Add(network);
				}
			}

			// A failure partway through a section keeps the entries already added and skips the
			// rest of that section.
			try
			{
				XmlNode infoNode = state.SelectSingleNode("/STATE/INFO");
				if (infoNode != null)
				{
					foreach (XmlNode jobOrInfoNode in infoNode.ChildNodes)
					{
						switch (jobOrInfoNode.Name)
						{
							case "MSG":
								CardInfo info = new CardInfo(jobOrInfoNode);
								Infos.Add(info);
								break;
							case "JOB":
								CardJob job = new CardJob(jobOrInfoNode);
								Jobs.Add(job);
								break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logging.Error("Error while parsing Info XML", ex);
			}

			// read errors
			try
			{
				XmlNode errorsNode = state.SelectSingleNode("/STATE/ERROR");
				if (errorsNode != null)
				{
					foreach (XmlNode errorNode in errorsNode.ChildNodes)
					{
						// Error elements with empty text are ignored.
						if (errorNode.InnerText != "")
						{
							CardError error = new CardError(errorNode);
							Errors.Add(error);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logging.Error("Error while parsing Error XML", ex);
			}
			// read connections
			try
			{
				XmlNode connectionsNode = state.SelectSingleNode("/STATE/CONNECTION");
				if (connectionsNode != null)
				{
					foreach (XmlNode connectionNode in connectionsNode.ChildNodes)
					{
						var active = new CardActiveConnection(connectionNode);
						// A repeated INTERNET or VPN element keeps the last one; compartments
						// accumulate, and other names are parsed but discarded.
						switch (connectionNode.Name)
						{
						case "INTERNET":
							ActiveInternet = active;
							break;
						case "VPN":
							ActiveVpn = active;
							break;
						case "COMPARTMENT":
							ActiveCompartments.Add(active);
							break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logging.Error("Error while parsing Connection XML", ex);
			}

			// read WLANs
			try
			{
				XmlNode scanNode = state.SelectSingleNode("/STATE/SCAN");
				if (scanNode != null)
				{
					// Only WIFI and BLUETOOTH children are kept; scanning is parsed whether or not
					// the version reports support.
					foreach (XmlNode wlan in scanNode.ChildNodes)
					{
						if (wlan.Name == "WIFI")
						{
							WLANs.Add(new CardScannedWLAN(wlan));

						} else if (wlan.Name == "BLUETOOTH")
						{
							Blueteeth.Add(new CardScannedBT(wlan));
						}	
					}
				}
			}
			catch (Exception ex)
			{
				Logging.Error("Error while parsing Scan XML", ex);
			}

			// read log messages
			try
			{
				XmlNode logNode = state.SelectSingleNode("/STATE/SYSLOG");
				// Assigned before the node lookup, so LogData is an empty list even when SYSLOG is
				// absent.
				LogData = new List<string[]>();
				if (logNode != null)
				{
					foreach (XmlNode logLine in logNode.ChildNodes)
					{
						Logging.Debug(logLine.FirstChild.Name + " => " + logLine.Name);
						// Each kept entry is {element name, CONTENT text}; a child with no first
						// child throws, and the rest of the log is skipped.
						if (logLine.FirstChild.Name == "CONTENT"){
							LogData.Add(new []{logLine.Name, logLine.FirstChild.InnerText});
						}

					}
				}
			}
			catch (Exception ex)
			{
				Logging.Error("Error while parsing Log XML", ex);
			}
		}


		public static string serializeToBase64(CardState obj)
		{
			return Veltanex.SerializeToBase64(obj);
		}

		public static CardState deserializeFromBase64(string serialized)
		{
			return Veltanex.DeserializeFromBase64<CardState>(serialized);
		}

		public string getSystemStateOverview()
		{
			// Reflection picks only the string properties of SystemState that have public getters,
			// so Time and the bool flags are left out; a null Hostname prints as empty.
			var props = SystemState.GetType().GetProperties().Where(pi => pi.PropertyType == typeof(string) && pi.GetGetMethod() != null).Select(pi => new { Name = pi.Name, Value = pi.GetGetMethod().Invoke(SystemState, null)});
			var retStr = "";
			foreach (var prop in props)
			{
				retStr += string.Format("{0}: {1}\n", prop.Name, prop.Value);
			}
			return retStr;
		}

		public string getNetworkOverview()
		{
			var retStr = "";
			foreach (var network in Networks)
			{
				// Lines look like "INTERNET (3): Home"; unknown entries print "UNKNOWN (): "
				// because their fields are null.
				retStr += string.Format("{0} ({1}): {2}\n", network.NetworkType, network.ID, network.Name);
			}
			foreach (var network in VPNs)
			{
				retStr += string.Format("{0} ({1}): {2}\n", network.NetworkType, network.ID, network.Name);
			}
			foreach (var network in Compartments)
			{
				retStr += string.Format("{0} ({1}): {2}\n", network.NetworkType, network.ID, network.Name);
			}
			foreach (var network in UnknownConnections)
			{
				retStr += string.Format("{0} ({1}): {2}\n", network.NetworkType, network.ID, network.Name);
			}
			return retStr;
		}

		public string getInfosOverview()
		{
			var retStr = "";
			foreach (var info in Infos)
			{
				retStr += string.Format("{0}: '{1}'\n", info.ID, info.Message);
			}
			return retStr;
		}

		public string getConnectionsOverview()
		{
			var retStr = "";
			retStr += "== Active Internet Connection:\n";
			// With no CONNECTION data, these print just the headers and "Ref: ", from the empty
			// defaults set by Clear.
			retStr += "= Ref: " + ActiveInternet.Ref + "\n";
			foreach (var kv in ActiveInternet.Properties)
			{
				retStr += string.Format("= {0}: {1}\n", kv.Key, kv.Value);
			}

			retStr += "== Active VPN Connection:\n";
			retStr += "= Ref: " + ActiveVpn.Ref + "\n";
			foreach (var kv in ActiveVpn.Properties)
			{
				retStr += string.Format("= {0}: {1}\n", kv.Key, kv.Value);
			}

			retStr += "== Active Compartments:\n";
			foreach (var compartment in ActiveCompartments)
			{
				retStr += "= Ref: " + compartment.Ref + "\n";
				foreach (var kv in compartment.Properties)
				{
					retStr += string.Format("= {0}: {1}\n", kv.Key, kv.Value);
				}
			}
			return retStr;
		}

		public string getErrorOverview()
		{
			return string.Join("\n", Errors.Select(e => string.Format("{0}: {1}", e.Type, e.Message)));
		}

		public string getWLANOverview()
		{
			// Each WLAN is rendered by its ToString, with a blank line between entries.
			return String.Join("\n\n", WLANs);
		}

		private string readAttribute(XmlDocument state, string path)
		{
			var retNode = state.SelectSingleNode(path);
			return retNode != null ? retNode.InnerText : "";
		}
	}

	/// <summary>
	/// Host details from the SYSTEM node, mostly kept as raw strings.
	/// </summary>
	[SerializableAttribute]
	public class CardSystem : DumpableObject
	{
		public string Versionlong { get; private set; }
		public string Product { get; private set; }
		public string Version { get; private set; }
		public string Patchlevel { get; private set; }
		public string Build { get; private set; }
		public string Uptime { get; private set; }
		public string Load { get; private set; }
		public string Load1 { get; private set; }
		public string Load5 { get; private set; }
		public string Load15 { get; private set; }
		public string Cpu { get; private set; }
		public string Mem { get; private set; }
		public string User { get; private set; }
		public Int32 Time { get; private set; }
		public bool Busy { get; private set; }
		public bool Rekey { get; private set; }
		public bool Lockdown { get; private set; }
		public bool AuthPin { get; private set; }
		public string Hostname { get; private set; }

		public CardSystem(XmlNode info)
		{
			// These thirteen children are required; any missing one throws a
			// NullReferenceException.
			Versionlong = info.SelectSingleNode("./VERSIONLONG").InnerText;
			Product = info.SelectSingleNode("./PRODUCT").InnerText;
			Version = info.SelectSingleNode("./VERSION").InnerText;
			Patchlevel = info.SelectSingleNode("./PATCHLEVEL").InnerText;
			Build = info.SelectSingleNode("./BUILD").InnerText;
			Uptime = info.SelectSingleNode("./UPTIME").InnerText;
			Load = info.SelectSingleNode("./LOAD").InnerText;
			Load1 = info.SelectSingleNode("./LOAD1").InnerText;
			Load5 = info.SelectSingleNode("./LOAD5").InnerText;
			Load15 = info.SelectSingleNode("./LOAD15").InnerText;
			Cpu = info.SelectSingleNode("./CPU").InnerText;
			Mem = info.SelectSingleNode("./MEM").InnerText;
			User = info.SelectSingleNode("./USER").InnerText;
			// HOSTNAME is optional and stays null when absent.
			var hostnameNode = info.SelectSingleNode("./HOSTNAME");
			if (hostnameNode != null)
			{
				Hostname = hostnameNode.InnerText;
			}
			// The bare catch covers both a missing TIME node and a non-numeric value, and sets
			// Time to 0.
			try
			{
				Time = Int32.Parse(info.SelectSingleNode("./TIME").InnerText);
			}
			catch
			{
				Time = 0;
			}
			var busyNode = info.SelectSingleNode("./BUSY");
			// The flags are true only for the exact text "TRUE"; "true" or a missing node gives
			// false.
			if (busyNode != null && busyNode.InnerText == "TRUE")
			{
				Busy = true;
			}
			else
			{
				Busy = false;
			}
			XmlNode rekeyNode = info.SelectSingleNode("./REKEY");
			if (rekeyNode != null && rekeyNode.InnerText == "TRUE")
			{
				Rekey = true;
			}
			else
			{
				Rekey = false;
			}
			XmlNode lockdownNode = info.SelectSingleNode("./LOCKDOWN");
			if (lockdownNode != null && lockdownNode.InnerText == "TRUE")
			{
				Lockdown = true;
			}
			else
			{
				Lockdown = false;
			}
			XmlNode authPinNode = info.SelectSingleNode("./AUTH_PIN");
			if (authPinNode != null && authPinNode.InnerText == "TRUE")
			{
				AuthPin = true;
			}
			else
			{
				AuthPin = false;
			}
		}
	}

	
	[SerializableAttribute]
	public class CardScannedBT : DumpableObject
	{
		public string ID { get; private set; }
		public Dictionary<string, string> properties { get; private set; }

		public CardScannedBT(XmlNode node)
		{
			ID = node.Attributes["ID"].Value;
			properties = new Dictionary<string, string>();
			// The ID attribute is seeded as a property, so a child element also named ID is
			// appended to it as "id, text".
			properties.Add("ID", ID);

			foreach (XmlNode n in node.ChildNodes)
			{
				if (properties.ContainsKey(n.Name))
				{
					if (!n.InnerText.Equals(""))
					{
						properties[n.Name] = properties[n.Name] + ", " + n.InnerText;
					}
				}
				else
				{
					properties.Add(n.Name, n.InnerText);
				}
			}
		}

		public string GetProperty(string key)
		{
			return properties.ContainsKey(key) ? properties[key] : "";
		}

		public string GetName()
		{
			return GetProperty("NAME");
		}
		public string GetPIN()
		{
			return GetProperty("PIN");
		}
		public string GetMAC()
		{
			return GetProperty("MAC");
		}
		public string GetPaired()
		{
			return GetProperty("PAIRED");
		}
		/// <summary>
		/// Same layout as the WLAN dump, headed by NAME instead of SSID.
		/// </summary>
		public override string ToString()
		{
			return String.Format("{0}:\n", GetName()) + String.Join("\n", properties.Select(prop => 
				String.Format("    {0} = {1}", prop.Key, prop.Value)));
		}
	}
	
	/// <summary>
	/// API version as major.minor, used to gate which features the device is treated as supporting.
	/// </summary>
	[SerializableAttribute]
	public class CardVersion : DumpableObject
	{
		private uint major;
		private uint minor;

		public CardVersion()
		{
			// Defaults to 1.0
			major = 1;
			minor = 0;
		}
		
		/// <summary>
		/// "1.3" gives 1.3 and "2" gives 2.0, while "1.2.3", "-1" or "x" fall back to 1.0 with a
		/// logged error.
		/// </summary>
		public CardVersion(string versionString)
		{
			try
			{
				if (versionString.Contains('.'))
				{
					var versionParts = versionString.Split('.');
					// Splitting on '.' must yield exactly two parts; any other count throws into
					// the catch below.
					if (versionParts.Count() != 2)
					{
						throw new ApplicationException("Invalid version format");
					}
					major = uint.Parse(versionParts[0]);
					minor = uint.Parse(versionParts[1]);
				}
				else
				{
					major = uint.Parse(versionString);
					minor = 0;
				}

			}
			catch (Exception ex)
			{
				Logging.Error("Exception while trying to parse version, defaulting to 1.0", ex);
				// default to version 1.0
				major = 1;
				minor = 0;
			}
		}

		/// <summary>
		/// True for 1.1 and above within major 1; 1.0 and any other major give false.
		/// </summary>
		private bool WasRevolutionized()
		{
			// 1.1 was some kind of revolution in all possible ways it seems
			return major == 1 && minor != 0;
		}

		public bool SupportsProfileOps()
		{
			return WasRevolutionized();
		}

		public bool SupportsWifiScanning()
		{
			return WasRevolutionized();
		}

		public bool SupportsBluetoothOps()
		{
			return WasRevolutionized();
		}

		public bool SupportsRekeying()
		{
			return WasRevolutionized();
		}
		
		public bool SupportsSyslog()
		{
			// Needs Veltanex.IsVroni("") as well as 1.2 or later, so 1.3 alone is not enough.
			return Veltanex.IsVroni("") && major == 1 && minor >= 2;
		}
		
		public bool SupportsReboot()
		{
			return Veltanex.IsVroni("") && major == 1 && minor >= 2;
		}
		
		public bool NewDns()
		{
			return major == 1 && minor >= 3;
		}
		
		public bool SupportsAutoConnect()
		{
			// Each of these checks requires major == 1, so version 2.0 reports none of these
			// features; 1.5 passes this check and NewDns, but not dual connect.
			return major == 1 && minor >= 5;
		}
		
		public bool SupportsDualConnect()
		{
			return major == 1 && minor >= 6;
		}
		
	}
	
}	
