/*
 * Resolves MX, A and PTR lookups by sending one hand-built DNS query over UDP and parsing the
 * reply byte by byte. A public lookup method picks the record type and the server, by default the
 * first of the parent's servers. Request then builds a DnsMessage query with a random transaction
 * id, sends it, and waits for a datagram from that server carrying the same id. DnsMessage parses
 * the reply header and hands the answer section to DnsRecord, one resource record at a time. The
 * socket is bound once in the constructor and shared by every request made through this resolver.
 */
using System;
using Briderix.Mail;
using System.Net;
using System.Net.Sockets;
namespace ImapCommands {
	internal class DnsResolver {
		/// <summary>
		/// Values are DNS record type codes; a query writes only the low byte of the two-byte type
		/// field, and a reply's type is read from its low byte alone.
		/// </summary>
		private enum DnsType {
			A=1,
			Canonical=5,
			PTR=12,
            MX=15
			}

		private readonly DnsClient parent;
		public readonly Socket Socket;

		public DnsResolver(DnsClient parent, Briderix.Mail.IPEndPoint localEndPoint) {
			this.parent=parent;
			// Binding fixes the local address and port for all queries, and the one-second receive
			// timeout makes ReceiveFrom throw instead of blocking when no reply comes; Request
			// turns that into an IOException.
			this.Socket=new Socket(localEndPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
			this.Socket.Bind(localEndPoint);
			this.Socket.ReceiveTimeout=1000;			
			}		                        
        public MxHost[] GetMxHostEntries(string emailAddress) {
			// Uses the first configured server, so Servers must hold at least one entry.
			return this.GetMxHostEntries(emailAddress, parent.Servers[0]);
			}

        public MxHost[] GetMxHostEntries(string emailAddress, Briderix.Mail.IPEndPoint remoteEndPoint) {
			// The 'as' cast yields null if the parsed reply is not an MxHost array.
			return this.Request(DnsType.MX, remoteEndPoint, emailAddress) as MxHost[];
			}

		public IPHostEntry GetHostEntry(string hostNameOrAddress) {
			return this.GetHostEntry(hostNameOrAddress, parent.Servers[0]);
			}


		public IPHostEntry GetHostEntry(string hostNameOrAddress, Briderix.Mail.IPEndPoint remoteEndPoint) {
			IPAddress ipAddress;
			if (IPAddress.TryParse(hostNameOrAddress, out ipAddress)) {
				return this.Request(DnsType.PTR, remoteEndPoint, hostNameOrAddress) as IPHostEntry;
				}
			else {
				return this.Request(DnsType.A, remoteEndPoint, hostNameOrAddress) as IPHostEntry;
				}
			}

		private object Request(DnsType type, Briderix.Mail.IPEndPoint remoteEndPoint, string request) {
            int pos;

            if (type == DnsType.MX) {
                //Domain for MX Lookup
                pos = request.IndexOf('@');
                if (pos != -1)
                    request = request.Substring(pos + 1);
                }

			DnsMessage message=new DnsMessage();
			// Two random bytes form the 16-bit id big-endian: 0x12 and 0x34 give 0x12 * 256 + 0x34
			// = 4660, and the receive loop compares the reply's first two bytes against it.
			byte[] id=new byte[2];
			System.Security.Cryptography.RandomNumberGenerator.Create().GetBytes(id);
			message.TransactionId=id[0] * 256 + id[1];
			message.Request=request;
			message.RecursionDesired=true;
			message.Type=type;
			byte[] buffer=new byte[512];
			System.Net.EndPoint from=new Briderix.Mail.IPEndPoint(new System.Net.IPAddress(0), 0);

			this.Socket.SendTo(message.BuildQuery(), remoteEndPoint);
			try {
				// Datagrams from another sender or with another id are discarded and the wait
				// resumes; each ReceiveFrom can time out after one second, so the loop ends with a
				// matching reply or an exception.
				do {
					this.Socket.ReceiveFrom(buffer, ref from);
					} while (!from.Equals(remoteEndPoint) || buffer[0] * 256 + buffer[1] != message.TransactionId);
				}
			catch(Exception e) {
                throw new System.IO.IOException(LocalizedStrings.LocalizeString("DnsException"), e);
				}
			// The request string passed in becomes the host name of an A result unless a CNAME
			// answer replaces it.
			DnsMessage response=new DnsMessage();
			return response.ParseResponse(request, buffer);

			}

		#region helperMessageClass

		/// <summary>
		/// Holds the header fields and question of one DNS message; BuildQuery serializes them into
		/// a query packet, and ParseResponse reads them back from a reply before dispatching on
		/// result code and type.
		/// </summary>
		private class DnsMessage {
			internal int TransactionId;
			public DnsType Type;
			public string Request;
			public bool RecursionDesired;
			public bool Truncated;
			public bool AuthoritativeAnswer;
			public byte OpCode;
			public bool Response;
			public byte Result;
			public bool RecursionAvailable;
			public int NSCount;
			public int AdditionalCount;

			/// <summary>
			/// A query is the 12-byte header, the encoded name and 4 bytes of type and class. A
			/// dotted name of n characters encodes to n + 2 bytes, because each label gets a length
			/// byte and a zero ends the name, giving 12 + n + 2 + 4 = n + 18. For PTR the name
			/// grows by ".in-addr.arpa", 13 characters, giving n + 31.
			/// </summary>
			internal byte[] BuildQuery() {
					byte[] bytes;
					if (this.Type == DnsType.PTR)
                        bytes=new byte[Request.Length + 31];
					else
                        bytes=new byte[Request.Length + 18];
					// Byte 2 holds RD (0x01), TC (0x02), AA (0x04), the opcode in 0x78 and QR in
					// 0x80; OpCode is ORed in unshifted, so it must already sit within 0x78.
					bytes[0]=(byte)(this.TransactionId >> 8);
					bytes[1]=(byte)(this.TransactionId);
					if (this.RecursionDesired) bytes[2] |= 0x1; else bytes[2] &= 0xfe;
					if (this.Truncated) bytes[2] |= 0x2; else bytes[2] &= 0xfd;
					if (this.AuthoritativeAnswer) bytes[2] |= 0x4; else bytes[2] &= 0xfb;
					bytes[2] &= 0x87; bytes[2] |= this.OpCode;
					if (this.Response) bytes[2] |= 0x80; else bytes[2] &= 0x7f;
					// Byte 3 carries the 4-bit result code in its low nibble and RA in 0x80.
					bytes[3] &= 0xF0;
					bytes[3] |= this.Result;
					if (this.RecursionAvailable) bytes[3] |= 0x80; else bytes[3] &= 0x7f;
					// The question count is 1 and the answer count stays 0 in a query.
					bytes[4]=0;
					bytes[5]=1;
					bytes[6]=0;
					bytes[7]=0;

					// The NS and additional counts are written big-endian from the fields, which
					// are 0 unless set.
					bytes[8]=(byte)(this.NSCount >> 8);
					bytes[9]=(byte)(this.NSCount);
					bytes[10]=(byte)(this.AdditionalCount >> 8);
					bytes[11]=(byte)(this.AdditionalCount);
					// Write the request type
					bytes[bytes.Length - 3]=(byte)this.Type;
					// The class is IN (1); the high bytes of type and class, and the zero ending
					// the name, are left from the array's initial zeros.
					bytes[bytes.Length - 1]=1;

					// Write the request:
					string[] parts=null;
					switch (Type) {
						case DnsType.A:
							parts=Request.Split(".".ToCharArray());
							break;
						case DnsType.PTR:
							IPAddress ip=IPAddress.Parse(Request);
							string[] ipparts=Request.Split(".".ToCharArray());
							string ptrName=ipparts[3] + "." + ipparts[2] + "." + ipparts[1] + "." + ipparts[0] + ".in-addr.arpa";
							parts=ptrName.Split(".".ToCharArray());
							break;
						case DnsType.MX:
							parts = Request.Split(".".ToCharArray());
							break;
						}

					// Each label is written as a length byte followed by its characters cast to
					// single bytes, so "example.com" becomes 7 example 3 com and the terminating
					// zero already in the array.
					int pos=12;//Length of header
					for (int e=0; e < parts.Length; e++) {
						bytes[pos++]=(byte)parts[e].Length;
						string part=parts[e];
						for (int i=0; i < part.Length; i++) {
							char ch=part[i];
							bytes[pos++]=(byte)ch;
							}
						}

					return bytes;
				}

			/// <summary>
			/// Reads the header, re-reads the question name from offset 12, and finds the answer
			/// section just after the question. The return type follows the echoed question type:
			/// IPHostEntry for A and PTR, an MxHost array for any other type. Result code 2 becomes
			/// TryAgain, 3 HostNotFound, and any other non-zero code NoRecovery.
			/// </summary>
			internal object ParseResponse(string request, byte[] bytes) {
				this.TransactionId=bytes[0]*256+bytes[1];
				this.RecursionDesired=(bytes[2] & 0x1) == 1;
				this.Truncated=(bytes[2] & 0x2) == 0x2;
				this.AuthoritativeAnswer=(bytes[2] & 0x4) == 0x4;
				this.OpCode=(byte)(bytes[2] & 0x78);
				this.Response=(bytes[2] & 0x80) == 0x2;
				this.Result=(byte)(bytes[3] & 0xf);
				this.RecursionAvailable=(bytes[3] & 0x80) == 0x1;
				int answerCount=bytes[6] * 256 + bytes[7];
				this.NSCount=bytes[8] * 256 + bytes[9];
				this.AdditionalCount=bytes[10] * 256 + bytes[11];
				// The question name is encoded two bytes longer than its dotted form, so the
				// type's low byte sits at 12 + (length + 2) + 1 = 15 + length.
				this.Request=DnsRecord.GetName(bytes, 12, string.Empty);
				this.Type=(DnsType)bytes[15 + Request.Length];

				switch (this.Result) {
					case 0:
						switch (this.Type) {
							case DnsType.A:
								// Answers start after the header (12), the encoded name (length +
								// 2) and 4 type and class bytes; for "example.com", 11 characters,
								// that is 12 + 6 + 11 = 29.
								return this.GetHostEntry(answerCount, request, bytes, 12 + 6 + Request.Length);
							case DnsType.PTR:
								return this.GetPtrEntry(answerCount, bytes, 12 + 6 + Request.Length);
                            default:
                                return this.GetMxEntries(answerCount, bytes, 12 + 6 + Request.Length);
							}
					case 2:
						throw new SocketException((int)System.Net.Sockets.SocketError.TryAgain);
					case 3:
						throw new SocketException((int)System.Net.Sockets.SocketError.HostNotFound);
					default:					
						throw new SocketException((int)System.Net.Sockets.SocketError.NoRecovery);
					}
				}

			/// <summary>
			/// Steps through answerCount records, each record's Length moving the index to the
			/// next; any non-MX record aborts with HostNotFound, and zero answers give an empty
			/// array.
			/// </summary>
			private MxHost[] GetMxEntries(int answerCount, byte[] response, int start) {
				System.Collections.Generic.List<DnsRecord> replies=new System.Collections.Generic.List<DnsRecord>(answerCount);
				int index=start;
				for (int i=0; i < answerCount; i++) {
					DnsRecord reply=new DnsRecord(response, index);
					if (reply.Type != DnsType.MX)
						throw new SocketException((int)System.Net.Sockets.SocketError.HostNotFound);
					replies.Add(reply);
					index+=reply.Length;
					}
					// CompareTo orders by preference ascending, so the lowest and most preferred
					// exchanger comes first; List.Sort is not stable, so equal preferences may
					// come back in any order.
					replies.Sort();
					MxHost[] hosts=new MxHost[answerCount];
					for (int i=0; i < answerCount; i++) {
						hosts[i]=new MxHost(replies[i].MxServer, replies[i].MxPreference);
                        }
                    return hosts;
					}

			/// <summary>
			/// Starts with the queried name as host name. A CNAME answer replaces it with that
			/// record's owner name and adds the CNAME target to the aliases, and each A answer adds
			/// an IPv4 address. Any other type aborts with HostNotFound.
			/// </summary>
			private IPHostEntry GetHostEntry(int answerCount, string request, byte[] response, int start) {
			IPHostEntry hostEntry=new IPHostEntry();
			System.Collections.Generic.List<IPAddress> addressList=new System.Collections.Generic.List<IPAddress>();
			System.Collections.Generic.List<string> aliasList=new System.Collections.Generic.List<string>();
			int index=start;

			hostEntry.HostName=request;
			for (int i=0; i < answerCount; i++) {
				//Read next entry:
				DnsRecord reply=new DnsRecord(response, index);
				if (reply.Type == DnsType.Canonical) {
					hostEntry.HostName=reply.Name;
					aliasList.Add(reply.Canonical);
					}
				else if (reply.Type == DnsType.A) {
					addressList.Add(reply.Address);  
					}
				else {
					throw new SocketException((int)System.Net.Sockets.SocketError.HostNotFound);
					}
				index+=reply.Length;
			    }
			hostEntry.Aliases=aliasList.ToArray();
			hostEntry.AddressList=addressList.ToArray();
			return hostEntry;
		    }

			/// <summary>
			/// Each PTR answer overwrites the entry, so the last one wins, and with zero answers
			/// nothing is set on the entry.
			/// </summary>
			private IPHostEntry GetPtrEntry(int answerCount, byte[] response, int start) {
				IPHostEntry hostEntry=new IPHostEntry();
				int index=start;
				for (int i=0; i < answerCount; i++) {
					DnsRecord reply=new DnsRecord(response, index);
					if (reply.Type == DnsType.PTR) {
						hostEntry.HostName=reply.HostName;
						hostEntry.AddressList=new IPAddress[1];
						string[] parts=reply.Name.Split(".".ToCharArray());
						// The address is recovered by reversing the first four labels of the owner
						// name, so "10.2.0.192.in-addr.arpa" gives 192.0.2.10.
						string address=parts[3] + "." + parts[2] + "." + parts[1] + "." + parts[0];
						hostEntry.AddressList[0]=IPAddress.Parse(address);
						}
					else {
						throw new SocketException((int)System.Net.Sockets.SocketError.HostNotFound);
						}
					index+=reply.Length;
					}
				return hostEntry;
				}
			}

		// A class to traverse a response:
		private class DnsRecord: IComparable {
			// Fields
			public string Name;
			public DnsType Type;
			public int Length;
			public int MxPreference;
			public string MxServer;
			public IPAddress Address;
			public string Canonical;
			public string HostName;

			/// <summary>
			/// Compares by MxPreference alone, smaller first; the argument must be a DnsRecord or
			/// the cast throws.
			/// </summary>
			public int CompareTo(object x) {
				if (this.MxPreference < ((DnsRecord)x).MxPreference)
					return -1;

				if (this.MxPreference == ((DnsRecord)x).MxPreference)
					return 0;

				return 1;
				}

			/// <summary>
			/// Parses one resource record in this order: owner name, type, class, TTL, data length,
			/// then type-specific data. Length is the whole record from start through its data,
			/// which callers add to reach the next record.
			/// </summary>
			internal DnsRecord(byte[] response, int start) {
				int pos=start;
				this.Name=GetName(response, pos, string.Empty);
				// Skips the owner name's labels until a zero terminator or a compression pointer,
				// so pos ends on that byte.
				while ((response[pos] & 0xC0) != 0xC0) {
					if (response[pos] == 0)
						break;
					pos+=response[pos] + 1;
					}

				// We advance past the zero or pointer byte
				if ((response[pos] & 0xC0) == 0xC0)
					pos+=3;
				else
					pos+=2;
				// A pointer takes two bytes and a terminator one, and the extra byte skipped is
				// the type's high byte, so only the type's low byte is read.
				this.Type=(DnsType)response[pos];
				// From the type's low byte these steps pass the class (2) and the TTL (4) and stop
				// on the data length's low byte, which is read big-endian with the byte before it.
				pos+=2;
				pos+=4;
				pos+=2;
				int dataLength=256 * response[pos - 1] + response[pos];
				// pos now points at the record data; an A record with a compressed name spans 2 +
				// 10 + 4 = 16 bytes.
				pos+=1;
				this.Length=(pos + dataLength) - start;
				switch (this.Type) {
					case DnsType.A:
						// A record data is four bytes, formatted as a dotted IPv4 string and
						// parsed.
						string addressString=response[pos].ToString() + "." + response[pos + 1].ToString() + "." + response[pos + 2].ToString() + "." + response[pos + 3].ToString();
						this.Address=IPAddress.Parse(addressString);
						break;
					case DnsType.MX:
						// MX data is a big-endian 16-bit preference followed by the exchanger's
						// name; bytes 0x00 0x0A give preference 10.
						this.MxPreference=256 * response[pos] + response[pos + 1];
						this.MxServer=GetName(response, pos + 2, string.Empty);
						break;
					case DnsType.PTR:
						this.HostName=GetName(response, pos, string.Empty);
						break;
					case DnsType.Canonical:
						this.Canonical=GetName(response, pos, string.Empty);
						break;
					}
				}

			/// <summary>
			/// Appends labels to name until a zero byte. On a compression pointer the remainder
			/// comes from a recursive call at the target offset, which continues the same string.
			/// The offset is the pointer's second byte plus 256 when the first byte's low bit is
			/// set.
			/// </summary>
			public static string GetName(byte[] response, int start, string name)  {
				int pos=start;

				while (response[pos] != 0) {
					//A pointer to another location in the packet
					if ((response[pos] & 0xC0) == 0xC0) {
						int offset=response[pos + 1];
						if ((response[pos] & 1) == 1)
							offset+=256;
						return GetName(response, offset, name);
						}
					int nameLength=response[pos++];
					if (name.Length != 0)
						name+=".";
					// Labels are decoded as ASCII, and the empty-name check keeps a leading dot
					// off the first label.
					name+=System.Text.Encoding.ASCII.GetString(response, pos, nameLength);
					pos+=nameLength;
					}
				return name;

				}
			}

		#endregion
		}
}
