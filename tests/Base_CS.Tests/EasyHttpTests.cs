/*
 * Tests EasyHttp against a local HttpListener server that records the last request and answers
 * according to its path, plus a raw TCP server for the name resolution test. They cover query
 * strings and headers, each body builder, auth signing, custom DNS, gzip, ranges, error statuses,
 * timeouts, cancellation and failure notification. Tests that set the static hooks remove them
 * again in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Base.Tests
{
	// a server on 127.0.0.1 that keeps what it received and answers by path
	class EchoServer : IDisposable
	{
		HttpListener _listener = new HttpListener();

		public readonly string Url;
		/// <summary>
		/// Method, RawUrl, Headers and Body describe only the last request; the serving loop writes
		/// them on a background task, and tests read them after each awaited call returns.
		/// </summary>
		public string Method;
		public string RawUrl;
		public WebHeaderCollection Headers = new WebHeaderCollection();
		public byte[] Body;

		/// <summary>
		/// Gets a free loopback port by binding to port 0 and releasing it at once;
		/// FailuresThrowAndAreHeard relies on nothing listening there afterwards.
		/// </summary>
		public static int FreePort()
		{
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			var port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		public EchoServer()
		{
			Url = "http://127.0.0.1:" + FreePort() + "/";
			_listener.Prefixes.Add(Url);
			_listener.Start();
			// The loop runs on the thread pool; Dispose aborts the listener, which makes
			// GetContextAsync throw and ends the loop.
			Task.Run(_Serve);
		}

		async Task _Serve()
		{
			while (_listener.IsListening)
			{
				HttpListenerContext ctx;
				try
				{
					ctx = await _listener.GetContextAsync();
				}
				catch
				{
					return;
				}

				var req = ctx.Request;
				var resp = ctx.Response;
				var mem = new MemoryStream();
				req.InputStream.CopyTo(mem);
				Method = req.HttpMethod;
				RawUrl = req.RawUrl;
				Headers = new WebHeaderCollection { req.Headers };
				Body = mem.ToArray();

				// By default the answer echoes the request body; the paths below change it.
				var answer = Body;
				resp.Headers["X-Echo"] = "yes";
				switch (req.Url.AbsolutePath)
				{
					case "/hang":
						// Leaves the request open and unanswered, so clients time out or are
						// cancelled.
						continue;
					case "/missing":
						resp.StatusCode = 404;
						answer = Encoding.UTF8.GetBytes("nothing here");
						break;
					case "/gzip":
						var zipped = new MemoryStream();
						using (var gz = new GZipStream(zipped, CompressionMode.Compress))
							gz.Write(Encoding.UTF8.GetBytes("hello gzip"));
						resp.Headers["Content-Encoding"] = "gzip";
						answer = zipped.ToArray();
						break;
					case "/range":
						resp.StatusCode = 206;
						// Takes the start offset from a header such as bytes=4-: splitting on =
						// and - gives bytes, 4 and an empty string, so the answer is 456789.
						answer = Encoding.UTF8.GetBytes("0123456789".Substring(int.Parse(req.Headers["Range"].Split('=', '-')[1])));
						break;
					case "/norange":
						// Answers 200 with the whole body even when a range was asked for.
						answer = Encoding.UTF8.GetBytes("0123456789");
						break;
				}
				resp.ContentLength64 = answer.Length;
				// A HEAD answer still declares the length but sends no body.
				if (req.HttpMethod != "HEAD")
					resp.OutputStream.Write(answer);
				resp.Close();
			}
		}

		public void Dispose()
		{
			_listener.Abort();
		}
	}

	// EasyHttp.DnsProvider and HttpFailure.RequestFailure are static: the tests of one class never run beside each other
	public class EasyHttpTests
	{
		static string _Read(Stream s)
		{
			return new StreamReader(s).ReadToEnd();
		}

		[Fact]
		public async Task GetSendsParamsAndGivesTheAnswer()
		{
			using (var server = new EchoServer())
			{
				var result = await EasyHttp.GetAsync(new EasyHttp.Params
				{
					Url = server.Url + "echo",
					UrlQueryString = new Dictionary<string, string> { { "q", "a b&c" } },
					Headers = new Dictionary<string, string> { { "X-Custom", "custom" } },
					AcceptType = "text/plain",
					Authorization = "Bearer token",
					UserAgent = "tester",
				});

				Assert.Equal("GET", server.Method);
				// The space becomes %20 and the ampersand %26, so the value stays a single query
				// parameter.
				Assert.Equal("/echo?q=a%20b%26c", server.RawUrl);
				Assert.Equal("custom", server.Headers["X-Custom"]);
				Assert.Equal("text/plain", server.Headers["Accept"]);
				Assert.Equal("Bearer token", server.Headers["Authorization"]);
				Assert.Equal("tester", server.Headers["User-Agent"]);
				Assert.Equal(HttpStatusCode.OK, result.StatusCode);
				// An empty echoed body arrives as an empty content stream, not as null.
				Assert.Equal("", _Read(result.Content));
				Assert.Equal("yes", result.Headers["X-Echo"]);
			}
		}

		/// <summary>
		/// Sends the content to /echo with the given method, checks that the server saw that method
		/// in upper case and answered 200, and gives back the body the server received as UTF-8
		/// text.
		/// </summary>
		async Task<string> _Send(EchoServer server, EasyHttp.Content content, EasyHttp.HttpMethod method = EasyHttp.HttpMethod.Post)
		{
			var result = await EasyHttp.QueryAsync(method, new EasyHttp.Params { Url = server.Url + "echo", Content = content });
			Assert.Equal(method.ToString().ToUpper(), server.Method);
			Assert.Equal(HttpStatusCode.OK, result.StatusCode);
			return Encoding.UTF8.GetString(server.Body);
		}

		[Fact]
		public async Task BodiesAndMethods()
		{
			using (var server = new EchoServer())
			{
				var json = new JDictionary { { "n", 1 }, { "s", "x" }, { "l", new[] { 1, 2 } } };
				// The expected JSON follows insertion order and writes numbers and arrays
				// unquoted.
				Assert.Equal("{\"n\":1,\"s\":\"x\",\"l\":[1,2]}", await _Send(server, EasyHttp.ContentFromJSON(json)));
				Assert.Equal("application/json", server.Headers["Content-Type"]);

				// Arguments alternate name and value, and each value is percent-encoded: 1 2
				// becomes 1%202 and & becomes %26.
				Assert.Equal("a=1%202&b=%26", await _Send(server, EasyHttp.ContentFromPostForm("a", "1 2", "b", "&")));
				Assert.Equal("application/x-www-form-urlencoded", server.Headers["Content-Type"]);

				// Offset 2 and count 5 pick hello out of xxhelloxx.
				Assert.Equal("hello", await _Send(server, EasyHttp.ContentFromBytes(Encoding.UTF8.GetBytes("xxhelloxx"), 2, 5, "application/octet-stream")));
				Assert.Equal("application/octet-stream", server.Headers["Content-Type"]);

				Assert.Equal("streamed", await _Send(server, EasyHttp.ContentFromStream(new MemoryStream(Encoding.UTF8.GetBytes("streamed")), "text/plain"), EasyHttp.HttpMethod.Put));
				Assert.Equal("text/plain", server.Headers["Content-Type"]);

				// a stream that can't seek, as a network stream
				var unseekable = new CryptoStream(new MemoryStream(Encoding.UTF8.GetBytes("streamed")), new ToBase64Transform(), CryptoStreamMode.Read);
				// Reading through ToBase64Transform turns streamed into its base64 text, and that
				// text is what arrives.
				Assert.Equal("c3RyZWFtZWQ=", await _Send(server, EasyHttp.ContentFromStream(unseekable)));

				var form = new EasyHttp.MultiPartFormContent();
				form.Add(EasyHttp.ContentFromString("v"), "field");
				form.Add(EasyHttp.ContentFromString("data", "text/plain"), "file", "f.txt");
				var body = await _Send(server, form);
				var contenttype = server.Headers["Content-Type"];
				Assert.StartsWith("multipart/form-data; boundary=", contenttype);
				// The boundary is quoted in the header, so the text between the first pair of
				// quotes is the boundary.
				var boundary = contenttype.Split('"')[1];
				// Each part starts with CRLF, two dashes and the boundary. A part made without a
				// content type carries only Content-Length, and the body ends with the boundary,
				// two dashes and CRLF.
				Assert.Equal("\r\n--" + boundary + "\r\nContent-Length: 1\r\nContent-Disposition: form-data; name=field\r\n\r\nv"
					+ "\r\n--" + boundary + "\r\nContent-Type: text/plain\r\nContent-Length: 4\r\nContent-Disposition: form-data; name=file; filename=\"f.txt\"\r\n\r\ndata"
					+ "\r\n--" + boundary + "--\r\n", body);

				// With null content, DELETE and HEAD send an empty body.
				Assert.Equal("", await _Send(server, null, EasyHttp.HttpMethod.Delete));
				Assert.Equal("", await _Send(server, null, EasyHttp.HttpMethod.Head));
			}
		}

		/// <summary>
		/// Hashes the content as upper-case hex SHA-256 and signs by setting X-Signature to the
		/// method, hash and content type; Allow decides whether EasyHttp may send the request.
		/// </summary>
		class AuthProvider : EasyHttp.IAuthProvider
		{
			public bool Allow;

			public string GetContentHash(Stream s)
			{
				return Convert.ToHexString(SHA256.HashData(s));
			}

			public bool Authorize(string method, string url, string contenthash, string contenttype, Action<string, string> set_header)
			{
				set_header("X-Signature", method + " " + contenthash + " " + contenttype);
				return Allow;
			}
		}

		[Fact]
		public async Task AuthProviderSignsOrRefuses()
		{
			using (var server = new EchoServer())
			{
				var p = new EasyHttp.Params { Url = server.Url + "echo", Content = EasyHttp.ContentFromString("signed", "text/plain") };
				await EasyHttp.PostAsync(p, auth: new AuthProvider { Allow = true });

				var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("signed")));
				Assert.Equal("POST " + hash + " text/plain", server.Headers["X-Signature"]);
				Assert.Equal("signed", Encoding.UTF8.GetString(server.Body));

				// a stream already past its start is hashed and sent from there
				var rest = new MemoryStream(Encoding.UTF8.GetBytes("xxsigned")) { Position = 2 };
				await EasyHttp.PostAsync(new EasyHttp.Params { Url = server.Url + "echo", Content = EasyHttp.ContentFromStream(rest, "text/plain") }, auth: new AuthProvider { Allow = true });
				// The hash matches that of signed alone, so both the hash and the sent body cover
				// only the bytes from position 2 on.
				Assert.Equal("POST " + hash + " text/plain", server.Headers["X-Signature"]);
				Assert.Equal("signed", Encoding.UTF8.GetString(server.Body));

				// A refusing provider makes PostAsync throw BaseException.
				await Assert.ThrowsAsync<BaseException>(() => EasyHttp.PostAsync(p, auth: new AuthProvider { Allow = false }));
			}
		}

		/// <summary>
		/// Answers every name with the loopback address and keeps the last name asked.
		/// </summary>
		class DnsProvider : EasyHttp.IDnsProvider
		{
			public string Asked;

			public Task<EasyHttp.DnsResult> Query(string hostname, CancellationToken canceltoken)
			{
				Asked = hostname;
				return Task.FromResult(new EasyHttp.DnsResult { IsSuccess = true, Address = IPAddress.Loopback });
			}
		}

		// answers one request and gives its head: HttpListener would refuse a Host other than its own
		static async Task<string> _ServeOnce(TcpListener listener)
		{
			using (var client = await listener.AcceptTcpClientAsync())
			{
				var stream = client.GetStream();
				var reader = new StreamReader(stream);
				var head = "";
				string line;
				// Reads header lines up to the blank line that ends the head; the body is not
				// read, and the reply is an empty 200.
				while ((line = await reader.ReadLineAsync()) != "")
					head += line + "\n";
				await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\n\r\n"));
				return head;
			}
		}

		[Fact]
		public async Task DnsProviderResolvesNames()
		{
			using (var listener = new TcpListener(IPAddress.Loopback, 0))
			{
				listener.Start();
				var dns = new DnsProvider();
				EasyHttp.DnsProvider = dns;
				try
				{
					var authority = "made-up-host.invalid:" + ((IPEndPoint)listener.LocalEndpoint).Port;
					// The server task starts before the request so that an accept is already
					// pending; it is awaited only after the response has come.
					var head = _ServeOnce(listener);
					var result = await EasyHttp.GetAsync(new EasyHttp.Params { Url = "http://" + authority + "/named" });

					// Only the host name goes to the provider, while the Host header keeps the
					// name and port from the URL.
					Assert.Equal("made-up-host.invalid", dns.Asked);
					Assert.Equal(HttpStatusCode.OK, result.StatusCode);
					Assert.StartsWith("GET /named HTTP/1.1\n", await head);
					Assert.Contains("\nHost: " + authority + "\n", await head);
				}
				finally
				{
					EasyHttp.DnsProvider = null;
				}
			}
		}

		[Fact]
		public async Task GzipAndRanges()
		{
			using (var server = new EchoServer())
			{
				var zipped = await EasyHttp.GetAsync(new EasyHttp.Params { Url = server.Url + "gzip" });
				// EasyHttp asks for gzip and gives back content that is already decompressed.
				Assert.Equal("gzip", server.Headers["Accept-Encoding"]);
				Assert.Equal("hello gzip", _Read(zipped.Content));

				var range = await EasyHttp.GetAsync(new EasyHttp.Params { Url = server.Url + "range", StartOffset = 4 });
				// StartOffset 4 becomes the header bytes=4-, and the 206 answer holds the rest of
				// 0123456789.
				Assert.Equal("bytes=4-", server.Headers["Range"]);
				Assert.Equal("456789", _Read(range.Content));

				var ignored = await EasyHttp.GetAsync(new EasyHttp.Params { Url = server.Url + "norange", StartOffset = 4 });
				// When the server answers 200 to a ranged request, Content is null rather than the
				// whole body from its start.
				Assert.Null(ignored.Content);
			}
		}

		[Fact]
		public async Task ErrorStatusIsAResult()
		{
			using (var server = new EchoServer())
			{
				var result = await EasyHttp.GetAsync(new EasyHttp.Params { Url = server.Url + "missing" });

				Assert.Equal(HttpStatusCode.NotFound, result.StatusCode);
				// A 404 comes back as a result with its reason text and body instead of being
				// thrown.
				Assert.Equal("Not Found", result.Status);
				Assert.Equal("nothing here", _Read(result.Content));
			}
		}

		[Fact]
		public async Task FailuresThrowAndAreHeard()
		{
			var heard = new List<string>();
			HttpFailure.RequestFailureDelegate handler = (url, e) => heard.Add(url);
			HttpFailure.RequestFailure += handler;
			try
			{
				// Nothing listens on a port just freed, so the connection is refused.
				var refused = "http://127.0.0.1:" + EchoServer.FreePort() + "/refused";
				await Assert.ThrowsAsync<WebException>(() => EasyHttp.GetAsync(new EasyHttp.Params { Url = refused }));
				Assert.Contains(refused, heard);

				using (var server = new EchoServer())
				{
					var hang = server.Url + "hang";
					// A hung request fails with WebException once TimeOut passes, and the failure
					// handler is given its URL.
					await Assert.ThrowsAsync<WebException>(() => EasyHttp.GetAsync(new EasyHttp.Params { Url = hang, TimeOut = TimeSpan.FromMilliseconds(300) }));
					Assert.Contains(hang, heard);

					using (var cts = new CancellationTokenSource(300))
						await Assert.ThrowsAsync<WebException>(() => EasyHttp.GetAsync(new EasyHttp.Params { Url = hang }, cts.Token));
				}
			}
			finally
			{
				HttpFailure.RequestFailure -= handler;
			}

			// An exception from a handler must not escape Notify; the test passes if the call
			// returns.
			HttpFailure.RequestFailureDelegate thrower = (url, e) => throw new Exception("handler failed");
			HttpFailure.RequestFailure += thrower;
			try
			{
				HttpFailure.Notify("http://127.0.0.1/", new Exception("failed"));
			}
			finally
			{
				HttpFailure.RequestFailure -= thrower;
			}
		}
	}
}
