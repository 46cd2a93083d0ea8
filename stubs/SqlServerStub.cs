// A stand-in for SQL Server: keeps the sites in memory and runs SiteSpot's stored procedures.
// It speaks TDS as System.Data.SqlClient does, unencrypted, and takes any login.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Lannovia.Gartetec.Stubs{
	///<summary>SQL Server stand-in on a loopback port.</summary>
	public static class SqlServerStub{
		static readonly string[] columns = {"siteId", "owner", "dateCreate", "viewCount", "siteType", "siteName", "description", "siteAddress", "siteLevel", "siteMark", "siteStatus", "siteState", "siteCity"};
		///<summary>Each column's type: i int, d datetime, v varchar.</summary>
		const string kinds = "ivdivvvviiivv";
		static readonly Dictionary<string, string> lookups = new Dictionary<string, string>{
			{"sp_Site_GetIdByName", "siteName"}, {"sp_Site_GetSiteDetailById", "siteId"},
			{"sp_Site_GetSiteDetailByState", "siteState"}, {"sp_Site_GetSiteDetailByCity", "siteCity"}};
		///<summary>The sites, each column's value kept as its bytes in TDS.</summary>
		static readonly List<byte[][]> sites = new List<byte[][]>();
		static int nextId = 1;

		public static void Main(string[] args){
			Console.WriteLine("SQL Server stand-in on 127.0.0.1," + Start(int.Parse(args[0])));
			Thread.Sleep(Timeout.Infinite);
		}

		///<summary>Listens on the port (0 for any free one) and returns the port.</summary>
		public static int Start(int port){
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			new Thread(() => {
				while(true){
					TcpClient client = listener.AcceptTcpClient();
					new Thread(() => Serve(client)){IsBackground = true}.Start();
				}
			}){IsBackground = true}.Start();
			return ((IPEndPoint)listener.LocalEndpoint).Port;
		}

		static void Serve(TcpClient client){
			using(client){
				NetworkStream stream = client.GetStream();
				try {
					while(true){
						MemoryStream body = new MemoryStream();
						byte[] head = new byte[8];
						do {
							stream.ReadExactly(head);
							byte[] data = new byte[(head[2] << 8 | head[3]) - 8];
							stream.ReadExactly(data);
							body.Write(data);
						} while((head[1] & 1) == 0);
						body.Position = 0;
						MemoryStream reply = new MemoryStream();
						BinaryWriter w = new BinaryWriter(reply);
						// A packet of any type other than the two tested here is parsed as a
						// stored procedure call, a SQL batch included, whereas SQL Server runs a
						// batch as T-SQL.
						if(head[0] == 0x12)
							w.Write(new byte[]{0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 14, 0, 0, 0, 0, 0, 2});
						else if(head[0] == 0x10)
							Login(w);
						else
							Call(new BinaryReader(body), w);
						Send(stream, reply.ToArray());
					}
				} catch(IOException) {
				}
			}
		}

		static void Send(Stream stream, byte[] body){
			for(int at = 0; ; at += 4000){
				int size = Math.Min(4000, body.Length - at);
				bool last = at + size == body.Length;
				stream.Write(new byte[]{4, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, 1, 0});
				stream.Write(body, at, size);
				if(last)
					return;
			}
		}

		static void Login(BinaryWriter w){
			w.Write(new byte[]{0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0});
			w.Write(new byte[]{0xAD, 18, 0, 1, 0x74, 0, 0, 4});
			Text(w, "stub");
			w.Write(1);
			Done(w, 0xFD, 0, 0);
		}

		///<summary>Runs one stored procedure call on its parameters, bound by name.</summary>
		static void Call(BinaryReader r, BinaryWriter w){
			r.ReadBytes(r.ReadInt32() - 4);
			string proc = Encoding.Unicode.GetString(r.ReadBytes(r.ReadUInt16() * 2));
			r.ReadUInt16();
			Dictionary<string, byte[]> values = new Dictionary<string, byte[]>();
			// Each parameter is read as either varchar or a type with a one-byte length, and SQL
			// Server also accepts type info with other layouts, which this loop would misread.
			while(r.BaseStream.Position < r.BaseStream.Length){
				string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
				r.ReadByte();
				bool wide = r.ReadByte() == 0xA7;
				r.ReadBytes(wide ? 7 : 1);
				byte[] length = r.ReadBytes(wide ? 2 : 1);
				int count = wide ? BitConverter.ToUInt16(length) : length[0];
				values[name.TrimStart('@')] = length.Concat(r.ReadBytes(count == 0xFFFF ? 0 : count)).ToArray();
			}
			lock(sites){
				// A procedure name that none of these branches handles gets a reply with no tokens
				// at all, where SQL Server would return error 2812 for a stored procedure it
				// cannot find.
				if(lookups.TryGetValue(proc, out string column)){
					List<byte[][]> found = sites.FindAll(site => Same(site, column, values));
					w.Write((byte)0x81);
					w.Write((ushort)columns.Length);
					for(int i = 0; i < columns.Length; i++){
						w.Write(new byte[]{0, 0, 0, 0, 1, 0});
						TypeInfo(w, kinds[i]);
						Text(w, columns[i]);
					}
					foreach(byte[][] site in found){
						w.Write((byte)0xD1);
						foreach(byte[] value in site)
							w.Write(value);
					}
					Done(w, 0xFE, 0x10, found.Count);
				} else if(proc == "sp_Site_CreateSpot"){
					if(sites.Exists(site => Same(site, "owner", values) && Same(site, "siteName", values))){
						// SQL Server's error 2601, class 14: a duplicate key in a unique index
						string message = "Duplicate key row.";
						w.Write((byte)0xAA);
						w.Write((ushort)(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 1 + 2 * proc.Length + 4));
						w.Write(2601);
						w.Write(new byte[]{1, 14, (byte)message.Length, 0});
						w.Write(Encoding.Unicode.GetBytes(message));
						w.Write((byte)0);
						Text(w, proc);
						w.Write(1);
						Done(w, 0xFE, 0x02, 0);
						return;
					}
					byte[][] created = Row(values);
					created[0] = new byte[]{4}.Concat(BitConverter.GetBytes(nextId++)).ToArray();
					sites.Add(created);
					// the output parameter @siteId, matched by name
					w.Write(new byte[]{0xAC, 12, 0});
					Text(w, "@siteId");
					w.Write(new byte[]{1, 0, 0, 0, 0, 0, 0});
					TypeInfo(w, 'i');
					w.Write(created[0]);
					Done(w, 0xFE, 0x10, 1);
				} else if(proc == "sp_Site_Update"){
					int changed = 0;
					for(int i = 0; i < sites.Count; i++)
						if(Same(sites[i], "siteId", values)){
							sites[i] = Row(values);
							changed++;
						}
					Done(w, 0xFE, 0x10, changed);
				} else if(proc == "sp_Site_Delete")
					Done(w, 0xFE, 0x10, sites.RemoveAll(site => Same(site, "siteId", values)));
			}
		}

		///<summary>A site of the given values; a column without one is NULL.</summary>
		static byte[][] Row(Dictionary<string, byte[]> values){
			byte[][] site = new byte[columns.Length][];
			for(int i = 0; i < columns.Length; i++)
				site[i] = values.TryGetValue(columns[i], out byte[] value) ? value : kinds[i] == 'v' ? new byte[]{0xFF, 0xFF} : new byte[]{0};
			return site;
		}

		static bool Same(byte[][] site, string column, Dictionary<string, byte[]> values){
			return values.TryGetValue(column, out byte[] value) && site[Array.IndexOf(columns, column)].SequenceEqual(value);
		}

		static void TypeInfo(BinaryWriter w, char kind){
			// varchar(8000) in collation 09 04 D0 00 34, int, datetime
			w.Write(kind == 'v' ? new byte[]{0xA7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34} : kind == 'i' ? new byte[]{0x26, 4} : new byte[]{0x6F, 8});
		}

		///<summary>A B_VARCHAR: length in characters, then UTF-16.</summary>
		static void Text(BinaryWriter w, string text){
			w.Write((byte)text.Length);
			w.Write(Encoding.Unicode.GetBytes(text));
		}

		static void Done(BinaryWriter w, byte token, ushort status, long count){
			w.Write(token);
			w.Write(status);
			w.Write((ushort)0);
			w.Write(count);
		}
	}
}
