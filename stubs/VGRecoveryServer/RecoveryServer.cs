// Replacement for the recovery server, which can't be had here: the calls the app makes, on
// 127.0.0.1 only, with its state in memory. JPEG recovery is not rebuilt: Recover() is a plain
// stand-in that cuts each damaged file at its first JPEG marker.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VGRecoveryServer.Common;

namespace VGRecoveryServer
{
	public class RecoveryServer
	{
		/// <summary>
		/// Bytes the client is asked to read per MOB_LOAD.
		/// </summary>
		public const int ChunkSize = 4096;
		/// <summary>
		/// The default credit pack sold through the store, and its credits.
		/// </summary>
		public const string CreditPack = "credits_10";
		public const int CreditPackCredits = 10;
		/// <summary>
		/// Repairs a trial client may start.
		/// </summary>
		public const int TrialRepairs = 1;
		/// <summary>
		/// Checkout price of each recovered image.
		/// </summary>
		public const int ImagePrice = 1;

		public bool Maintenance;
		public string MinVersion = "A2.0";
		/// <summary>
		/// Billing verification is not rebuilt: IPN_PLAYSTORE refuses unless a test's own call sets this.
		/// </summary>
		public bool AcceptIpn;

		public readonly Dictionary<string, Client> Clients = new Dictionary<string, Client>();
		public readonly List<Session> Sessions = new List<Session>();
		public readonly List<string> ClientLogs = new List<string>();
		/// <summary>
		/// The log, one line a call: command, client id or session, reply state.
		/// </summary>
		public readonly List<string> Requests = new List<string>();

		private readonly HashSet<string> issuedSessionIds = new HashSet<string>();
		private readonly Dictionary<string, Upload> tokens = new Dictionary<string, Upload>();
		private readonly JsonSerializer serializer = new JsonSerializer() { NullValueHandling = NullValueHandling.Ignore };
		private readonly Random random = new Random();
		private HttpListener listener;
		private int orders;

		public int Port { get; private set; }

		public class Client
		{
			public string Id;
			public ClientType Type;
			public int Credits;
			public int RepairsStarted;
		}

		public class Session
		{
			public string Guid;
			public string ClientId;
			public EnumState State = EnumState.INIT;
			public int Actions = (int)(ResponseTypeSessionActions.EDIT | ResponseTypeSessionActions.DELETE);
			public int Orders;
			public int? Progress;
			public string Names;
			public List<FileEntry> Files = new List<FileEntry>();
			public List<Image> Images = new List<Image>();
		}

		public class FileEntry
		{
			public string Guid = System.Guid.NewGuid().ToString("N");
			public string Name;
			public string Code;
			public long Count;
			public FileItemType Type;
			public byte[] Data;
			public long Received;
		}

		public class Image
		{
			public int Id;
			public int Group;
			public int Width;
			public int Height;
			public CheckoutState Checkout;
			public int CheckoutNumber;
			/// <summary>
			/// Percent of its bytes that lie outside the file's all-zero chunks.
			/// </summary>
			public int Completeness = 100;
			public byte[] Bytes;
		}

		private class Upload
		{
			public Session Session;
			public FileEntry Entry;
			public long Offset;
		}

		/// <summary>
		/// Starts listening on 127.0.0.1; port 0 takes a free one.
		/// </summary>
		public void Start(int port)
		{
			if (port == 0)
			{
				TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
			}
			Port = port;
			listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			Task.Run(Serve);
		}

		private async Task Serve()
		{
			while (listener.IsListening)
			{
				HttpListenerContext context;
				try { context = await listener.GetContextAsync(); }
				catch (Exception) { return; }
				_ = Task.Run(() => Handle(context));
			}
		}

		private void Handle(HttpListenerContext context)
		{
			try
			{
				byte[] body;
				using (MemoryStream buffer = new MemoryStream())
				{
					context.Request.InputStream.CopyTo(buffer);
					body = buffer.ToArray();
				}
				string path = context.Request.Url.AbsolutePath;
				string contentType = "application/json";
				byte[] reply;
				lock (this)
				{
					if (context.Request.HttpMethod == "GET")
					{
						reply = Get(path, context.Request.QueryString, ref contentType);
					}
					else if (path.EndsWith("/api"))
					{
						reply = Json(Answer(context.Request.QueryString["cmd"], null, null, new JObject(), body));
					}
					else if (path.EndsWith("/Api.ashx"))
					{
						reply = Json(Api(path, context.Request.QueryString, body));
					}
					else reply = null;
				}
				if (reply == null) context.Response.StatusCode = 404;
				else
				{
					context.Response.ContentType = contentType;
					context.Response.OutputStream.Write(reply, 0, reply.Length);
				}
			}
			catch (Exception e) { Console.WriteLine("request failed: " + e.Message); }
			finally { context.Response.Close(); }
		}

		private static byte[] Json(JObject reply)
		{
			return Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
		}

		/// <summary>
		/// A POST to Api.ashx: JSON (cmd in the body) or binary (cmd in the query, the body a chunk).
		/// </summary>
		private JObject Api(string path, System.Collections.Specialized.NameValueCollection query, byte[] body)
		{
			JObject parameter = new JObject();
			string command;
			if (query["cmd"] != null)
			{
				foreach (string key in query.AllKeys) parameter[key] = query[key];
				command = query["cmd"];
			}
			else
			{
				parameter = JObject.Parse(Encoding.UTF8.GetString(body));
				command = (string)parameter["cmd"];
				body = null;
			}
			string cid = (string)parameter["cid"], guid = (string)parameter["guid"];

			Match session = Regex.Match(path, @"/\(S\(([^)]+)\)\)/Api\.ashx$");
			if (!session.Success || !issuedSessionIds.Contains(session.Groups[1].Value))
			{
				string id = NewId("abcdefghijklmnopqrstuvwxyz012345", 24);
				issuedSessionIds.Add(id);
				JObject retry = Reply(ResponseState.OTHER_SESSION_REQUIRED);
				retry["si"] = id;
				Log(command, cid ?? guid, retry);
				return retry;
			}
			return Answer(command, cid, guid, parameter, body);
		}

		private JObject Answer(string command, string cid, string guid, JObject parameter, byte[] body)
		{
			JObject reply;
			try
			{
				reply = Call(command, cid, guid, parameter, body);
			}
			catch (Exception e)
			{
				reply = Reply(ResponseState.SERVER_ERROR);
				reply["error"] = e.Message;
			}
			Log(command, cid ?? guid, reply);
			return reply;
		}

		private void Log(string command, string who, JObject reply)
		{
			string line = command + " " + (who ?? "-") + " " + reply["st"];
			Requests.Add(line);
			Console.WriteLine(line);
		}

		private static JObject Reply(ResponseState state)
		{
			return new JObject() { { "st", state.ToString() } };
		}

		private string NewId(string alphabet, int length)
		{
			return new string(Enumerable.Range(0, length).Select(_ => alphabet[random.Next(alphabet.Length)]).ToArray());
		}

		private string NewOrder()
		{
			return "ORDER-" + (++orders);
		}

		private JObject Call(string command, string cid, string guid, JObject parameter, byte[] body)
		{
			JObject reply = Reply(ResponseState.OK);
			Client client = cid != null && Clients.TryGetValue(cid, out Client c) ? c : null;
			Session session = Sessions.FirstOrDefault(s => s.Guid == guid);
			switch (command)
			{
				case "VGRS_GETSTATE":
					return Maintenance ? Reply(ResponseState.SERVER_MAINTENANCE) : reply;
				case "MOB_CHECK_VERSION":
					return VersionNumber((string)parameter["version"]) < VersionNumber(MinVersion) ? Reply(ResponseState.VERSION_OUT_OF_DATE) : reply;
				case "MOB_GET_FREE_TRIAL":
					client = new Client() { Id = NewId("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 14), Type = ClientType.CUSTOMER_TRIAL };
					Clients.Add(client.Id, client);
					reply["cid"] = client.Id;
					return reply;
				case "MOB_CHECK_CLIENT_ID":
					if (client == null) return Reply(ResponseState.CLIENT_ID_NOT_FOUND);
					reply["type"] = (int)client.Type;
					reply["credits"] = client.Credits;
					reply["state"] = client.Type == ClientType.CUSTOMER_TRIAL && client.RepairsStarted >= TrialRepairs ? 1 : 0;
					return reply;
				case "MOB_STORE_CLIENT_LOG":
					string line = cid + " " + parameter["type"] + ": " + parameter["msg"];
					ClientLogs.Add(line);
					Console.WriteLine("client log " + line);
					return reply;
				case "MOB_GETSESSIONS":
					if (client == null) return Reply(ResponseState.NOK);
					reply["sessions"] = JArray.FromObject(SessionDiff(client, parameter["sessions"].ToObject<List<ResponseTypeSessions>>()), serializer);
					return reply;
				case "MOB_NEWSESSION":
					if (client == null) return Reply(ResponseState.NOK);
					session = new Session() { Guid = Guid.NewGuid().ToString(), ClientId = client.Id };
					Sessions.Add(session);
					reply["guid"] = session.Guid;
					return reply;
				case "MOB_GET_UPLOADSESSIONS":
					reply["sessions"] = new JArray(Sessions.Where(s => s.ClientId == cid && s.State == EnumState.LOAD && s.Files.Any(f => f.Received < f.Count)).Select(s => s.Guid));
					return reply;
				case "MOB_GETCHECKOUTDEFAULT":
					reply["orderid"] = NewOrder();
					reply["playstore"] = CreditPack;
					return reply;
				case "IPN_PLAYSTORE":
					if (!AcceptIpn || client == null) return Reply(ResponseState.NOK);
					client.Credits += CreditPackCredits;
					return reply;
			}
			if (session == null) return Reply(ResponseState.NOK);
			switch (command)
			{
				case "MOB_CLONESESSION":
					Session clone = new Session() { Guid = Guid.NewGuid().ToString(), ClientId = session.ClientId };
					clone.Files = session.Files.Select(f => new FileEntry() { Name = f.Name, Code = f.Code, Count = f.Count, Type = f.Type }).ToList();
					Sessions.Add(clone);
					reply["guid"] = clone.Guid;
					return reply;
				case "MOB_DELETESESSION":
					Sessions.Remove(session);
					return reply;
				case "MOB_GETFILES":
					reply["files"] = JArray.FromObject(session.Files.Select(f => new ResponseTypeSessionFile(f.Name, f.Guid, f.Type)));
					return reply;
				case "MOB_ADDFILES":
					List<FileEntry> added = parameter["files"].ToObject<List<RequestTypeSessionFile>>()
						.Select(r => new FileEntry() { Name = r.nm, Code = r.cd, Count = r.ct, Type = r.tp }).ToList();
					List<FileEntry> replaced = session.Files.Where(f => added.Any(a => a.Code == f.Code && a.Type == f.Type)).ToList();
					session.Files = session.Files.Except(replaced).Concat(added).ToList();
					reply["remove"] = new JArray(replaced.Select(f => f.Guid));
					reply["files"] = JArray.FromObject(added.Select(f => new ResponseTypeSessionFile(f.Name, f.Guid, f.Type)));
					return reply;
				case "MOB_REMOVEFILE":
					session.Files.RemoveAll(f => f.Guid == (string)parameter["fg"]);
					return reply;
				case "MOB_GETSESSIONCANSTART":
					return session.Files.Any(f => f.Type != FileItemType.PATTERN) && session.Files.Any(f => f.Type == FileItemType.PATTERN) ? reply : Reply(ResponseState.NOK);
				case "MOB_STARTUPLOAD":
					Client owner = Clients[session.ClientId];
					if (owner.Type == ClientType.CUSTOMER_TRIAL && owner.RepairsStarted >= TrialRepairs)
					{
						session.State = EnumState.WAIT;
						session.Actions = (int)(ResponseTypeSessionActions.PURCHASE | ResponseTypeSessionActions.DELETE);
						reply = Reply(ResponseState.RATE_LIMIT);
						reply["trial"] = TrialRepairs;
						return reply;
					}
					owner.RepairsStarted++;
					session.State = EnumState.LOAD;
					session.Actions = (int)ResponseTypeSessionActions.DELETE;
					session.Progress = 0;
					foreach (FileEntry file in session.Files)
					{
						file.Data = new byte[file.Count];
						file.Received = 0;
					}
					return reply;
				case "MOB_LOAD":
					return Load(session, parameter, body);
				case "MOB_LEAVE_UPLOADTOKEN":
					tokens.Remove((string)parameter["tk"]);
					return reply;
				case "MOB_GETGROUPCOUNT":
					reply["count"] = session.Images.Select(i => i.Group).Distinct().Count();
					return reply;
				case "MOB_GETGROUPINFO":
					List<Image> group = session.Images.Where(i => i.Group == (int)parameter["group"]).ToList();
					if (group.Count == 0) return Reply(ResponseState.NOK);
					reply["images"] = JArray.FromObject(group.Select(i => new ResponseTypeImage(i.Id, i.Width, i.Height, i.Width, i.Height, 0, ImagePrice, i.Checkout, i.Completeness)));
					return reply;
				case "MOB_TOGGLECHECKOUT":
					Image image = session.Images.First(i => i.Id == (int)parameter["i"]);
					if (image.Checkout != CheckoutState.BOUGHT) image.Checkout = image.Checkout == CheckoutState.CART ? CheckoutState.NONE : CheckoutState.CART;
					reply["checkout"] = (int)image.Checkout;
					reply["active"] = Cart(session).Any() ? 1 : 0;
					return reply;
				case "MOB_RESETCHECKOUT":
					foreach (Image i in Cart(session)) i.Checkout = CheckoutState.NONE;
					return reply;
				case "MOB_GETCHECKOUT":
					List<Image> cart = Cart(session);
					reply["images"] = cart.Count;
					reply["needed"] = cart.Count * ImagePrice;
					reply["available"] = Clients[session.ClientId].Credits;
					reply["orderid"] = NewOrder();
					reply["playstore"] = CreditPack;
					return reply;
				case "MOB_DOCHECKOUT":
					Client buyer = Clients[session.ClientId];
					cart = Cart(session);
					if (cart.Count == 0 || buyer.Credits < cart.Count * ImagePrice) return Reply(ResponseState.NOK);
					buyer.Credits -= cart.Count * ImagePrice;
					session.Orders++;
					foreach (Image i in cart)
					{
						i.Checkout = CheckoutState.BOUGHT;
						i.CheckoutNumber = session.Orders;
					}
					return reply;
			}
			return Reply(ResponseState.ERROR);
		}

		private static List<Image> Cart(Session session)
		{
			return session.Images.Where(i => i.Checkout == CheckoutState.CART).ToList();
		}

		/// <summary>
		/// "A2.0" -> 2.0: the letter names the platform (A: Android), the number the version.
		/// </summary>
		private static Version VersionNumber(string version)
		{
			return Version.Parse(version.TrimStart('A'));
		}

		/// <summary>
		/// What the client's list lacks (ADD, every field), holds but is gone (REMOVE, gd only), and
		/// holds differently (MODIFY, the changed fields only).
		/// </summary>
		private List<ResponseTypeSessions> SessionDiff(Client client, List<ResponseTypeSessions> known)
		{
			List<ResponseTypeSessions> diff = new List<ResponseTypeSessions>();
			List<Session> mine = Sessions.Where(s => s.ClientId == client.Id).ToList();
			foreach (Session s in mine)
			{
				ResponseTypeSessions k = known.FirstOrDefault(x => x.gd == s.Guid);
				if (k == null)
				{
					diff.Add(new ResponseTypeSessions(s.Guid, s.State, s.Names, s.Progress, s.Orders, s.Actions, ResponseTypeSessionsOperation.ADD));
					continue;
				}
				ResponseTypeSessions m = new ResponseTypeSessions(s.Guid,
					k.st == s.State ? null : s.State,
					k.nf == s.Names ? null : s.Names,
					k.pr == s.Progress ? null : s.Progress,
					k.or == s.Orders ? null : s.Orders,
					k.ac == s.Actions ? null : s.Actions, ResponseTypeSessionsOperation.MODIFY);
				if (m.st != null || m.nf != null || m.pr != null || m.or != null || m.ac != null) diff.Add(m);
			}
			foreach (ResponseTypeSessions k in known.Where(k => !mine.Any(s => s.Guid == k.gd)))
			{
				diff.Add(new ResponseTypeSessions() { gd = k.gd, op = ResponseTypeSessionsOperation.REMOVE });
			}
			return diff;
		}

		/// <summary>
		/// Stores the chunk sent for the token issued (the body, or md zero bytes for an empty body),
		/// then hands out the next missing chunk; NOK when nothing is missing.
		/// </summary>
		private JObject Load(Session session, JObject parameter, byte[] body)
		{
			if (tokens.TryGetValue((string)parameter["tk"] ?? "", out Upload upload) && upload.Session == session)
			{
				tokens.Remove((string)parameter["tk"]);
				int mode = (int)parameter["md"];
				byte[] chunk = body.Length == 0 && mode > 0 ? new byte[mode] : body;
				Array.Copy(chunk, 0, upload.Entry.Data, upload.Offset, chunk.Length);
				upload.Entry.Received = upload.Offset + chunk.Length;
				long total = session.Files.Sum(f => f.Count);
				session.Progress = total == 0 ? 10000 : (int)(session.Files.Sum(f => f.Received) * 10000 / total);
				if (session.Files.All(f => f.Received >= f.Count)) Recover(session);
			}
			FileEntry next = session.State == EnumState.LOAD ? session.Files.FirstOrDefault(f => f.Received < f.Count) : null;
			if (next == null) return Reply(ResponseState.NOK);
			string token = Guid.NewGuid().ToString("N");
			tokens[token] = new Upload() { Session = session, Entry = next, Offset = next.Received };
			JObject reply = Reply(ResponseState.OK);
			reply["ft"] = (int)next.Type;
			reply["fc"] = next.Code;
			reply["tk"] = token;
			reply["fg"] = next.Guid;
			reply["cr"] = next.Received;
			reply["ct"] = Math.Min(ChunkSize, next.Count - next.Received);
			return reply;
		}

		/// <summary>
		/// Plain stand-in for the recovery: a pattern must start with FF D8; each damaged file with an
		/// FF D8 marker gives one image (one group each), the bytes from that marker on, sized by its
		/// SOF0/SOF2 marker, complete but for the bytes that lie in all-zero chunks.
		/// </summary>
		private void Recover(Session session)
		{
			session.Actions = (int)(ResponseTypeSessionActions.CLONE | ResponseTypeSessionActions.DELETE);
			if (session.Files.Any(f => f.Type == FileItemType.PATTERN && !(f.Data.Length >= 2 && f.Data[0] == 0xFF && f.Data[1] == 0xD8)))
			{
				session.State = EnumState.INVALIDPATTERN;
				return;
			}
			List<string> names = new List<string>();
			foreach (FileEntry file in session.Files.Where(f => f.Type != FileItemType.PATTERN))
			{
				int start = Enumerable.Range(0, Math.Max(0, file.Data.Length - 1)).FirstOrDefault(i => file.Data[i] == 0xFF && file.Data[i + 1] == 0xD8, -1);
				if (start < 0) continue;
				Image image = new Image() { Id = session.Images.Count + 1, Group = session.Images.Count, Bytes = file.Data.Skip(start).ToArray() };
				for (int p = 2; p + 8 < image.Bytes.Length && image.Bytes[p] == 0xFF; p += 2 + (image.Bytes[p + 2] << 8 | image.Bytes[p + 3]))
				{
					if (image.Bytes[p + 1] == 0xC0 || image.Bytes[p + 1] == 0xC2)
					{
						image.Height = image.Bytes[p + 5] << 8 | image.Bytes[p + 6];
						image.Width = image.Bytes[p + 7] << 8 | image.Bytes[p + 8];
						break;
					}
				}
				// Its bytes in the file's all-zero chunks (the app sends those as a length only) are missing.
				int zero = 0;
				for (int offset = 0; offset < file.Data.Length; offset += ChunkSize)
				{
					ArraySegment<byte> chunk = new ArraySegment<byte>(file.Data, offset, Math.Min(ChunkSize, file.Data.Length - offset));
					if (offset > start && chunk.All(b => b == 0)) zero += chunk.Count;
				}
				image.Completeness = (image.Bytes.Length - zero) * 100 / image.Bytes.Length;
				session.Images.Add(image);
				names.Add(file.Name.FromBase64());
			}
			if (session.Images.Count == 0)
			{
				session.State = EnumState.EMPTY;
				return;
			}
			session.State = EnumState.FINISHED;
			session.Names = string.Join(", ", names);
			session.Actions = (int)(ResponseTypeSessionActions.VIEW | ResponseTypeSessionActions.DELETE);
		}

		/// <summary>
		/// GET: the zip of a checkout (MOB_GETDOWNLOAD), previews/ and thumbs/ of an image.
		/// </summary>
		private byte[] Get(string path, System.Collections.Specialized.NameValueCollection query, ref string contentType)
		{
			Match file = Regex.Match(path, @"/(previews|thumbs)/([^/]+)/([^/]+)$");
			if (file.Success)
			{
				Image image = Sessions.FirstOrDefault(s => s.Guid == file.Groups[2].Value)?.Images.FirstOrDefault(i => VGRSCommonUtils.GetFileNameOutOfIndex(i.Id) == file.Groups[3].Value);
				Console.WriteLine(file.Groups[1].Value + " " + file.Groups[2].Value + " " + (image != null ? "OK" : "NOK"));
				contentType = "image/jpeg";
				return image?.Bytes;
			}
			Session session = Sessions.FirstOrDefault(s => s.Guid == query["guid"]);
			if (query["cmd"] != "MOB_GETDOWNLOAD" || session == null) return null;
			contentType = "application/zip";
			using (MemoryStream zip = new MemoryStream())
			{
				using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create))
				{
					foreach (Image image in session.Images.Where(i => i.Checkout == CheckoutState.BOUGHT && i.CheckoutNumber.ToString() == query["i"]))
					{
						using (Stream entry = archive.CreateEntry(VGRSCommonUtils.GetFileNameOutOfIndex(image.Id)).Open()) entry.Write(image.Bytes, 0, image.Bytes.Length);
					}
				}
				Console.WriteLine("MOB_GETDOWNLOAD " + session.Guid + " OK");
				return zip.ToArray();
			}
		}
	}
}
