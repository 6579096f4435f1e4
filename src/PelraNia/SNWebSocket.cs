/*
 * Keeps a WebSocket client connection alive and publishes each incoming text frame to subscribers.
 * Start resolves the target URI, then loops. On a worker thread it opens TCP (with TLS for wss),
 * sends a hand-built HTTP upgrade, checks for a 101 reply, and reads frames until close, error or
 * cancellation. It then waits five seconds and reconnects. Frame headers are decoded by the nested
 * Bits helper, and subscribers receive messages on whichever thread reads the socket.
 */
using TORVITRO;
using PelraNia.Implementations;
using PelraNia.Interfaces;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reactive.Subjects;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PelraNia
{
	/// <summary>
	/// WebSocket implementation for Mono (Android).
	/// </summary>
	public class SNWebSocket : ISNWebSocket
	{
		/// <summary>
		/// Either server and relativeUri are set, or absoluteUri is set, never both. Start picks
		/// the mode by whether absoluteUri is null.
		/// </summary>
		private readonly ISNServer server;
		private readonly string relativeUri;
		private readonly string absoluteUri;
		/// <summary>
		/// One subject lives for the object's lifetime, so subscribers stay attached across
		/// reconnects. It is never completed.
		/// </summary>
		private readonly Subject<string> subject = new Subject<string>();

		/// <summary>
		/// A value starting with "/" is taken as relative to the server. Anything else, including
		/// null (treated as empty for the test), is stored as an absolute URI and the server is
		/// dropped.
		/// </summary>
		public SNWebSocket(ISNServer server, string relativeOrAbsoluteUri)
		{
			if ((relativeOrAbsoluteUri ?? "").StartsWith("/"))
			{
				this.server = server;
				this.relativeUri = relativeOrAbsoluteUri;
				this.absoluteUri = null;
			}
			else
			{
				this.server = null;
				this.relativeUri = null;
				this.absoluteUri = relativeOrAbsoluteUri;
			}
		}

		public SNWebSocket(string absoluteUri)
		{
			this.absoluteUri = absoluteUri;
			this.server = null;
			this.relativeUri = null;
		}

		public IObservable<string> ObserveMessages()
		{
			return subject;
		}

		public async Task Start(CancellationToken token)
		{
			Uri uri;
            if (absoluteUri != null)
            {
				uri = new Uri(absoluteUri);
			}
			else
			{
				var serverUri = new Uri(server.ServerAddress);
				var uriBuilder = new UriBuilder();
				uriBuilder.Host = serverUri.Host;
				uriBuilder.Scheme = serverUri.Scheme == Uri.UriSchemeHttp ? "ws" : "wss";
				uriBuilder.Port = serverUri.Port;
				// The relative URI is split at '?': "/feed?x=1" gives path "/feed" and query
				// "x=1". With no '?', the query is empty.
				uriBuilder.Path = relativeUri.Split('?').FirstOrDefault();
				uriBuilder.Query = relativeUri.Split('?').Skip(1).FirstOrDefault() ?? String.Empty;
				uri = uriBuilder.Uri;
			}

			// The receive buffer starts at 1024 bytes and is passed by ref, so any growth inside
			// ReadMessages carries over to later connections.
			var bytes = new byte[1024];
			while (!token.IsCancellationRequested)
			{
				try
				{
					GGDebug.Trace("WebSocket connecting. " + uri);
					// All connection work is blocking, so it runs on a pool thread. The token is
					// checked only between frames and between handshake bytes, not during a
					// blocking read.
					await Task.Run(() =>
					{
						SNRestApiOld.Init();
						var ipHostInfo = (IPHostEntry) null;
						try
						{
							ipHostInfo = Dns.GetHostEntry(uri.Host);
                        }
                        catch (SocketException)
						{
							// solution from http://developer.xamarin.com/guides/ios/advanced_topics/networking/:
							ipHostInfo = new IPHostEntry {AddressList = Dns.GetHostAddresses(uri.Host)};
						}
						// The first resolved address is used. If resolution returns none, First
						// throws and the loop retries after the delay.
						var ipAddress = ipHostInfo.AddressList.First();
						var remoteEndPoint = new IPEndPoint(ipAddress, uri.Port);
						var tcpClient = new TcpClient();
						tcpClient.Connect(remoteEndPoint);

						Stream stream;
						if (uri.Scheme == "wss")
						{
							var networkStream = tcpClient.GetStream();
							var sslStream = new SslStream(networkStream, false, SNRestApiOld.HandleRemoteCertificateValidationCallback);
							sslStream.AuthenticateAsClient(uri.Host);
							stream = sslStream;
						}
						else
						{
							stream = tcpClient.GetStream();
						}

						// The access token is sent only when the socket was built relative to a
						// server.
						var upgradeRequest = BuildUpgradeRequest(uri, 
							this.server != null 
							? this.server.AccessToken
							: null);
						stream.Write(upgradeRequest, 0, upgradeRequest.Length);
						// The handshake reply must be consumed before frames are read, or its
						// header bytes would be parsed as frame headers.
						SkipHttpResponse(token, stream);
						ReadMessages(token, stream, subject, ref bytes);
					});
				}
				catch (Exception ex)
				{
					// Errors caused by cancellation are not logged; every other error is logged
					// and followed by a reconnect.
					if (GGUtils.FindException<OperationCanceledException>(ex) == null)
						GGDebug.LogException(ex);
				}

				// The five-second wait happens whether the previous connection ended normally or
				// failed.
				if (!token.IsCancellationRequested)
					await Task.Delay(TimeSpan.FromSeconds(5));
			}
			GGDebug.Trace("WebSocket disconnected. " + uri);
		}

		private static void ReadMessages(CancellationToken token, Stream stream, Subject<string> subject, ref byte[] bytes)
		{
			while (!token.IsCancellationRequested)
			{
				int i;
				// Each frame starts with two header bytes. For 0x81, bit 7 (fin) is 1 and bits
				// 0..3 give opcode 1, a text frame.
				Bits b0 = stream.ReadByte();
				Bits b1 = stream.ReadByte();
				var fin = b0[7];
				var opcode = b0[0, 3];
				var mask = b1[7];
				var payload_length = b1[0, 6]; // fromRFC6455: "Client-to-server masking is mandatory, whereas server-to-client masking is forbidden" (source: http://stackoverflow.com/questions/14407486/websocket-why-does-client-to-server-message-have-to-be-masked)

				// A 7-bit length of 126 means the real length follows as two big-endian bytes:
				// 0x01, 0x2C gives 300.
				if (payload_length == 0x7e)
				{
					var extended_payload_length1 = stream.ReadByte();
					var extended_payload_length2 = stream.ReadByte();
					payload_length = (extended_payload_length1 << 8) + extended_payload_length2;
				}

				// The buffer grows with 512 bytes of headroom, so a 2000-byte payload against a
				// 1024-byte buffer resizes it to 2512.
				if (bytes.Length < payload_length)
				{
					Array.Resize(ref bytes, payload_length + 512);
					GGDebug.Trace("bytes resized: " + bytes.Length);
				}

				var error = false;
				i = 0;
				// Reads until the whole payload is in the buffer. A zero-byte read means the peer
				// closed, which ends this connection.
				while (i < payload_length)
				{
					var receivedBytes = stream.Read(bytes, i, payload_length - i);
					if (receivedBytes == 0)
					{
						error = true;
						break;
					}
					if (receivedBytes + i == payload_length) break;
					i += receivedBytes;
				}
				if (error)
					break;

				// The payload is decoded before the opcode is checked, so the text is also
				// available for the close and unknown-opcode traces.
				var text = Encoding.Default.GetString(bytes, 0, payload_length);
				if (opcode == 9) // PING
				{
					// The reply is masked with a fixed four-byte key: each payload byte is XORed
					// with the key byte at its index mod 4.
					var maskingKey = new[] {0x12, 0x34, 0x56, 0x78}.Select(it => (byte) it).ToArray();
					var masked = bytes.Take(payload_length).Select((it, index) => (byte) (it ^ maskingKey[index % maskingKey.Length])).ToArray();
					// The first header byte sets opcode 0xA with fin. The second sets the 7-bit
					// length and the mask bit, and is followed by the key and then the masked
					// payload.
					var pongBytes = new Bits[]
					{
						    new Bits {[0, 3] = 0xA, [7] = 1} // PING response
						  , new Bits {[0, 6] = payload_length, [7] = 1}
					};

					var data = pongBytes.Select(it => it.ToByte()).Concat(maskingKey).Concat(masked).ToArray();
					stream.Write(data, 0, data.Length);
				}
				else if (opcode == 1)
					subject.OnNext(text);
				else if (opcode == 8) // CLOSE
				{
					GGDebug.Trace("CLOSE opcode: " + opcode + ", msg:" + text);
					break;
				}
				else
				{
					GGDebug.Assert(false, "Unknown opcode: " + opcode + ", msg:" + text);
				}
			}
		}

		/// <summary>
		/// Reads the upgrade reply one byte at a time up to the blank line, so no bytes past the
		/// headers are consumed. An early end of stream throws with the text read so far.
		/// </summary>
		private static void SkipHttpResponse(CancellationToken token, Stream stream)
		{
			var response = "";
			while (true)
			{
				token.ThrowIfCancellationRequested();
				var b = stream.ReadByte();
				if (b == -1)
					throw new EndOfStreamException(response);
				response += ((char)b).ToString();
				if (response.EndsWith("\r\n\r\n") || response.EndsWith("\n\n"))
				{
					break;
				}
			}

			var lines = response.Split("\n\r".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
			var statusLineParts = lines.FirstOrDefault()?.Split(' ');
			// Only a status line beginning "HTTP/1.1 101" is accepted. Anything else throws, with
			// the full reply as the inner exception.
			if (statusLineParts?.FirstOrDefault() != "HTTP/1.1" || statusLineParts?.Skip(1).FirstOrDefault() != "101")
			{
				throw new Exception("'HTTP/1.1 101 Switching Protocols' expected", new Exception(response));
			}
		}

		/// <summary>
		/// Builds the client handshake as UTF-8 text with bare \n line endings, ending in an empty
		/// line. The path and query come from the resolved URI.
		/// </summary>
		private static byte[] BuildUpgradeRequest(Uri uri, string accessToken)
		{
			const string VERSION = "13";
			const string key = "UIJSyw67EpFVkBmsBJAwSQ==";

			var upgradeRequestStringBuilder = new StringBuilder();
			upgradeRequestStringBuilder.AppendFormat("GET {0} HTTP/1.1\n", uri.PathAndQuery);
			upgradeRequestStringBuilder.AppendFormat("Host: {0}\n", uri.Host);
			upgradeRequestStringBuilder.AppendFormat("Sec-WebSocket-Version: {0}\n", VERSION);
			upgradeRequestStringBuilder.AppendFormat("Origin: {0}\n", uri.Scheme + "://" + uri.Host);
			upgradeRequestStringBuilder.AppendFormat("Sec-WebSocket-Key: {0}\n", key);
			if (accessToken != null)
				upgradeRequestStringBuilder.AppendFormat("Authorization: Token token=\"{0}\"\n", accessToken);
			upgradeRequestStringBuilder.AppendFormat("Connection: Upgrade\n");
			upgradeRequestStringBuilder.AppendFormat("Upgrade: WebSocket\n");
			upgradeRequestStringBuilder.AppendFormat("\n");
			var httpUpgradeRequest = upgradeRequestStringBuilder.ToString();
			var data = Encoding.UTF8.GetBytes(httpUpgradeRequest);
			return data;
		}

		// see http://tools.ietf.org/html/rfc6455#section-5.2
		public class Bits
		{
			/// <summary>
			/// Bits wraps an int and converts implicitly both ways, so a byte read from the stream
			/// can be indexed by bit and a Bits value can be used as a number.
			/// </summary>
			public static implicit operator int(Bits d)
			{
				return d.data;
			}

			public static implicit operator Bits(int d)
			{
				return new Bits
				{
					data = d
				};
			}

			public int this[int i]
			{
				get
				{
					return this[i, i];
				}
				set
				{
					this[i, i] = value;
				}
			}

			/// <summary>
			/// Bit positions count from the least significant bit, and the range i..j is inclusive:
			/// for data 0x81, [0, 3] gives 1 and [7] gives 1.
			/// </summary>
			public int this[int i, int j]
			{
				get
				{
					var mask = (1 << (j - i + 1)) - 1;
					return (data >> i) & mask;
				}
				set
				{
					// The setter clears bits i..j and writes the low bits of value there, dropping
					// any higher bits: setting [0, 3] = 0xA on 0 leaves 0x0A.
					var mask = (1 << j - i + 1) - 1;
					var clearMask = ~(mask << (i));
					data = (data & clearMask) | ((value & mask) << i);
				}
			}

			/// <summary>
			/// Only the low eight bits are kept, which is the form a frame header byte needs.
			/// </summary>
			public byte ToByte()
			{
				return (byte) (data & 0xFF);
			}

			/// <summary>
			/// Returns bits 8..15, the next byte up.
			/// </summary>
			public byte ToByte8to15()
			{
				return (byte) ((data >> 8) & 0xFF);
			}

			public override string ToString()
			{
				return "10:" + data + "; 16:" + data.ToString("x") + "; 2:" + Convert.ToString(data, 2);
			}

			private int data = 0;
		}
	}
}
