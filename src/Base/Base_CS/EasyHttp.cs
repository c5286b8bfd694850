/*
 * Sends one HTTP request through HttpWebRequest and returns an HttpResult holding the response
 * headers and body stream. QueryAsync moves the work to the thread pool. QueryAsyncInternal links
 * the caller's token with an optional timeout, may swap the host for a DnsProvider address, fills
 * the request from Params, optionally signs the body through an IAuthProvider, and writes it from
 * a Content object. HTTP error statuses and malformed URLs come back as results; other network
 * failures go to HttpFailure and are rethrown.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;

namespace Base
{
	public class EasyHttp
	{
		public static Task<HttpResult> QueryAsync(HttpMethod method, Params p, CancellationToken canceltoken = default(CancellationToken), IAuthProvider auth = null)
		{
			return Task.Run(() => QueryAsyncInternal(method, p, canceltoken, auth));
		}

		static async Task<HttpResult> QueryAsyncInternal(HttpMethod method, Params p, CancellationToken canceltoken = default(CancellationToken), IAuthProvider auth = null)
		{
			CancellationTokenSource cts;
			// cts fires on the caller's token or after TimeOut; only canceltoken makes the catch
			// below rethrow untouched, so a timeout is handled as a web failure.
			if (p.TimeOut.HasValue)
				cts = CancellationTokenSource.CreateLinkedTokenSource(canceltoken, new CancellationTokenSource(p.TimeOut.Value).Token);
			else
				cts = CancellationTokenSource.CreateLinkedTokenSource(canceltoken);

			try
			{
				var reqid = Interlocked.Increment(ref _request_id);
				var starttime = Stopwatch.StartNew();

				// e.g. HttpMethod.Post becomes "POST".
				var method_string = method.ToString().ToUpper();
				var url = p.Url;
				var uri = new Uri(url);

				var host = uri.Host;

				// resolve our dotnet dns provider
				if (DnsProvider != null)
				{
					// On success the URL is rebuilt on the resolved address, keeping scheme, a
					// non-default port such as 8443 (a default 443 is dropped), path and query;
					// req.Host then restores the original authority for the server.
					var dns = await DnsProvider.Query(host, cts.Token);

					if (dns != null && dns.IsSuccess && dns.Address != null)
					{
						host = dns.Address.ToString();

						// build the url manually
						url = uri.Scheme + "://" + host;
						if (!uri.IsDefaultPort)
							url += ":" + uri.Port;
						url += uri.PathAndQuery;
					}
				}

				// Pairs with a null key or value are dropped; the rest are URL-encoded and joined
				// with &, e.g. {a=1, b=null} appends "?a=1".
				if (p.UrlQueryString != null)
					url += "?" + string.Join("&", p.UrlQueryString
						.Where(x => x.Key != null && x.Value != null)
						.Select(x => string.Format("{0}={1}", Utils.UrlEncode(x.Key), Utils.UrlEncode(x.Value))));

				var req = (HttpWebRequest)WebRequest.Create(url);
				if (host != uri.Host)
					req.Host = uri.Authority;

				req.Method = method_string;

				req.KeepAlive = p.KeepAlive;

				if (p.Headers != null)
					foreach (var kv in p.Headers)
						if (kv.Key == null)
							continue;
						else if (kv.Value == null)
							continue;
						else
							req.Headers.Add(kv.Key, kv.Value);

				if (p.AcceptType != null)
					req.Accept = p.AcceptType;

				// An Authorization entry added from Headers is overwritten or removed here, so
				// Params.Authorization alone decides that header.
				if (p.Authorization != null)
					req.Headers["Authorization"] = p.Authorization;
				else
					req.Headers.Remove("Authorization");

				if (p.Date.HasValue)
					req.Date = p.Date.Value;

				// no expects please
				System.Net.ServicePointManager.Expect100Continue = false;

				// don't let ms wreck our cache policy
				if (p.CachePolicy != null)
					req.CachePolicy = p.CachePolicy;
				else
					req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);

				// set our own defaults for these things
				req.UserAgent = p.UserAgent ?? DefaultUserAgent;
				// Without a CookieJar, each request gets an empty container and cookies don't
				// carry between calls.
				req.CookieContainer = p.CookieJar ?? new CookieContainer();
				// Gzip is undone below by wrapping the stream when Content-Encoding names gzip.
				req.AutomaticDecompression = DecompressionMethods.None;

				// deal with content-encoding
				if (p.AllowGzipCompression)
					req.Headers["Accept-Encoding"] = "gzip";
				else
					req.Headers.Remove("Accept-Encoding");

				// ServicePoint is shared by requests to the same endpoint, so this limit outlives
				// the request.
				if (p.MinConnectionLimit.HasValue)
					req.ServicePoint.ConnectionLimit = p.MinConnectionLimit.Value;

				if (p.DisableProxy)
					req.Proxy = null;

				if (p.Content != null)
				{
					// The body is copied twice, once into memory for the hash and again to the
					// request stream, so Content must support a second copy. The signed URL is the
					// final one, after the DNS rewrite and query string. Authorize adds headers
					// through the callback; false throws BaseException.
					if (auth != null)
					{
						var content_type = "";
						if (p.Content.Headers.ContainsKey("Content-Type"))
							content_type = p.Content.Headers["Content-Type"];

						string content_hash;

						using (var mem = new MemoryStream())
						{
							await p.Content.CopyToStreamAsync(mem);

							mem.Seek(0, SeekOrigin.Begin);
							content_hash = auth.GetContentHash(mem);
						}

						var auth_success = auth.Authorize(method_string, url, content_hash, content_type, (header, val) => req.Headers.Add(header, val));
						if (!auth_success)
							throw new BaseException("unable to authorize request");
					}

					// Content-Type and Content-Length go through request properties because
					// HttpWebRequest won't take them in Headers; the length is parsed as long.
					foreach (var kv in p.Content.Headers)
						if (string.Equals(kv.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
							req.ContentType = kv.Value;
						else if (string.Equals(kv.Key, "Content-Length", StringComparison.OrdinalIgnoreCase))
							req.ContentLength = long.Parse(kv.Value);
						else
							req.Headers.Add(kv.Key, kv.Value);

					using (var r = await req.GetRequestStreamAsync())
						await p.Content.CopyToStreamAsync(r);
				}

				// A GET with the default -1 still sends AddRange(0), "Range: bytes=0-". Only an
				// explicit p.StartOffset makes a non-206 answer return an empty result below.
				var startoffset = p.StartOffset;
				if (startoffset == -1 && method == HttpMethod.Get)
					startoffset = 0;

				if (startoffset >= 0)
					req.AddRange(startoffset);

				if (p.Trace)
					Log.Trace("HTTP {0}: {1}", reqid, req.RequestUri);

				var ret = new HttpResult();

				WebResponse resp = null;
				Stream stream = null;

				// The combined token aborts only before a response arrives, while the caller's
				// token always aborts; both registrations end with this block, so reading the
				// returned body can't be aborted.
				using (cts.Token.Register(() =>
				{
					if (!req.HaveResponse)
						req.Abort();
				}))
				using (canceltoken.Register(() => req.Abort()))
				{
					try
					{
						resp = await req.GetResponseAsync();

						stream = resp.GetResponseStream();

						if (p.StartOffset != -1 && resp is HttpWebResponse && ((HttpWebResponse)resp).StatusCode != HttpStatusCode.PartialContent)
						{
							stream.Dispose();
							resp.Dispose();
							return ret;
						}

						string content_encoding = resp.Headers["Content-Encoding"] ?? "";

						if (content_encoding.IndexOf("gzip", StringComparison.OrdinalIgnoreCase) != -1)
							stream = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Decompress);

						ret.Content = stream;
						ret.Headers = resp.Headers;

						if (p.Trace)
						{
							starttime.Stop();
							Log.Trace("HTTP {0}: response took {1:n0}ms", reqid, starttime.ElapsedMilliseconds);
						}

						return ret;
					}
					catch (Exception e)
					{
						// Caller cancellation is rethrown without HttpFailure.
						if (canceltoken.IsCancellationRequested)
							throw;

						// wrap anything we know about in a web exception
						if (resp != null)
						{
							WebExceptionStatus status = WebExceptionStatus.UnknownError;
							HttpWebResponse httpresp = null;

							if (e is WebException)
							{
								var wex = e as WebException;
								status = wex.Status;
								httpresp = wex.Response as HttpWebResponse;
							}

							e = new WebException("Request failed: " + status.ToString(), e, status, httpresp);
						}

						// protocol errors still carry a response
						{
							var wex = e as WebException;
							// e.g. a 404 arrives as a ProtocolError WebException and is returned
							// with StatusCode 404, description, headers and error body.
							if (wex != null && wex.Response != null && wex.Status == WebExceptionStatus.ProtocolError)
							{
								var net_response = (HttpWebResponse)wex.Response;
								ret.StatusCode = net_response.StatusCode;
								ret.Status = net_response.StatusDescription;
								ret.Content = net_response.GetResponseStream();
								ret.Headers = net_response.Headers;

								if (p.Trace)
									Log.Trace("HTTP {0}: error {1} {2}", reqid, (int)net_response.StatusCode, net_response.StatusDescription);
								return ret;
							}
						}

						// invalid request is easy
						{
							if (e is UriFormatException || e.InnerException is UriFormatException)
							{
								ret.StatusCode = HttpStatusCode.BadRequest;
								ret.Status = e.ToString();

								if (p.Trace)
									Log.Trace("HTTP {0}: error {1} {2}", reqid, (int)ret.StatusCode, ret.Status);

								return ret;
							}
						}

						// report this exception, since it usually means our code is wrong
						if (!(e is WebException) && !(e.InnerException is WebException))
						{
							Log.WriteException("EasyHttp " + reqid, e);
							throw;
						}

						HttpFailure.Notify(url, e);

						throw;
					}
				}
			}
			finally
			{
				cts.Dispose();
			}
		}

		public static IDnsProvider DnsProvider { get; set; }

		/// <summary>
		/// Failure is one shared instance with IsSuccess false; only IsSuccess with an Address
		/// changes the request.
		/// </summary>
		public sealed class DnsResult
		{
			public bool IsSuccess { get; set; }
			public IPAddress Address { get; set; }
			public DateTime Expiration { get; set; }
			public string Info { get; set; }

			public static readonly DnsResult Failure = new DnsResult();
		}

		public interface IDnsProvider
		{
			Task<DnsResult> Query(string hostname, CancellationToken canceltoken = default(CancellationToken));
		}

		/// <summary>
		/// GetContentHash gets a stream at the start of the buffered body; contenttype is "" when
		/// the body has none.
		/// </summary>
		public interface IAuthProvider
		{
			bool Authorize(string method, string url, string contenthash, string contenttype, Action<string, string> set_header);
			string GetContentHash(Stream s);
		}

		/// <summary>
		/// Defaults: Trace, AllowGzipCompression and KeepAlive on; StartOffset -1, meaning no
		/// requested offset.
		/// </summary>
		public class Params
		{
			public Params()
			{
				Trace = true;
			}

			public string Url { get; set; }
			public Dictionary<string, string> UrlQueryString { get; set; }

			public Dictionary<string, string> Headers { get; set; }

			public Content Content { get; set; }

			public string AcceptType { get; set; }

			public string Authorization { get; set; }

			public DateTime? Date { get; set; }

			public string UserAgent { get; set; }

			public CookieContainer CookieJar { get; set; }

			public TimeSpan? TimeOut { get; set; }

			public bool Trace { get; set; }

			public bool DisableProxy { get; set; }

			public bool AllowGzipCompression { get; set; } = true;

			public System.Net.Cache.RequestCachePolicy CachePolicy { get; set; }

			public bool KeepAlive { get; set; } = true;

			public long StartOffset { get; set; } = -1;

			public int? MinConnectionLimit { get; set; }
		}

		static long _request_id;

		/// <summary>
		/// Used when Params.UserAgent is null.
		/// </summary>
		public static string DefaultUserAgent = "Zalsabex";

		// WebRequestMethods.Http.{Post,Put,Get,Delete,Head} are strings...
		public enum HttpMethod
		{
			Post,
			Put,
			Get,
			Delete,
			Head
		}

		/// <summary>
		/// As the request body, Headers become request headers; inside a multipart body, they're
		/// written into the part.
		/// </summary>
		public abstract class Content
		{
			public abstract Task CopyToStreamAsync(Stream dest);

			protected Content(string contenttype = null)
			{
				Headers = new Dictionary<string, string>();
				if (contenttype != null)
					Headers["Content-Type"] = contenttype;
			}

			public long? ContentLength
			{
				get
				{
					return _contentlength;
				}

				// Keeps Headers["Content-Length"] in step, removing it for null.
				protected set
				{
					_contentlength = value;
					if (_contentlength.HasValue)
						Headers["Content-Length"] = _contentlength.Value.ToString();
					else
						Headers.Remove("Content-Length");
				}
			}
			long? _contentlength;

			public Dictionary<string, string> Headers { get; set; }
		}

		public class MultiPartContent : Content, IEnumerable<Content>
		{
			string _boundary;
			List<Content> _contents = new List<Content>();

			public MultiPartContent(string contenttype = null)
			{
				// Format "N" gives 32 hex digits, fresh per instance.
				_boundary = Guid.NewGuid().ToString("N");
				Headers["Content-Type"] = string.Format("{0}; boundary=\"{1}\"\r\n", contenttype ?? "multipart/mixed", _boundary);
			}

			public void Add(Content content)
			{
				_contents.Add(content);
			}

			public void Remove(Content content)
			{
				_contents.Remove(content);
			}

			public void RemoveAt(int idx)
			{
				_contents.RemoveAt(idx);
			}

			public Content this[int idx]
			{
				get
				{
					return _contents[idx];
				}
			}

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return GetEnumerator();
			}

			public IEnumerator<Content> GetEnumerator()
			{
				return _contents.GetEnumerator();
			}

			/// <summary>
			/// One text/plain part with boundary B writes "\r\n--B\r\nContent-Type:
			/// text/plain\r\n\r\n", the part's bytes, then "\r\n--B--\r\n". ContentLength is never
			/// set here, so Headers has no Content-Length.
			/// </summary>
			public override async Task CopyToStreamAsync(Stream dest)
			{
				var sb = new StringBuilder();

				byte[] output;
				string str;

				foreach (var c in _contents)
				{
					// write the boundary
					sb.AppendFormat("\r\n--{0}\r\n", _boundary);

					// write headers
					foreach (var kv in c.Headers)
						sb.AppendFormat("{0}: {1}\r\n", kv.Key, kv.Value);
					sb.AppendFormat("\r\n");

					// and copy the content
					string s = sb.ToString();
					output = UTF8Encoding.UTF8.GetBytes(s);

					await dest.WriteAsync(output, 0, output.Length);

					await c.CopyToStreamAsync(dest);
					sb.Clear();
				}

				// write terminator
				sb.AppendFormat("\r\n--{0}--\r\n", _boundary);
				str = sb.ToString();
				output = UTF8Encoding.UTF8.GetBytes(str);

				await dest.WriteAsync(output, 0, output.Length);

				sb.Clear();
			}
		}

		public class MultiPartFormContent : MultiPartContent
		{
			// https://www.ietf.org/rfc/rfc2388.txt sez multipart/form-data
			public MultiPartFormContent(string contenttype = "multipart/form-data")
				: base(contenttype)
			{
			}

			/// <summary>
			/// name is unquoted and filename quoted: ("f", "a.txt") gives form-data; name=f;
			/// filename="a.txt".
			/// </summary>
			public void Add(Content content, string name, string filename = null)
			{
				if (filename == null)
					content.Headers["Content-Disposition"] = string.Format("form-data; name={0}", name);
				else
					content.Headers["Content-Disposition"] = string.Format("form-data; name={0}; filename=\"{1}\"", name, filename);

				Add(content);
			}
		}

		class StreamContent : Content
		{
			Stream _stream;

			protected StreamContent()
			{
			}

			public StreamContent(Stream stream, string contenttype = null)
				: base(contenttype)
			{
				_stream = stream;

				// Length counts from the current position: Length 100 at Position 20 gives 80;
				// non-seekable streams get none.
				if (stream.CanSeek)
					ContentLength = stream.Length - stream.Position;
			}

			public override async Task CopyToStreamAsync(Stream dest)
			{
				await _stream.CopyToAsync(dest);
				// Puts a seekable stream back at its start (100 - 80 = 20) so the body can be
				// copied again for hashing and sending.
				if (_stream.CanSeek)
					_stream.Position = _stream.Length - ContentLength.Value;
			}
		}

		class BytesContent : Content
		{
			byte[] _data;
			int _offset;
			int _length;

			protected BytesContent()
			{
			}

			public BytesContent(byte[] data, int offset, int length, string contenttype = null)
				: base(contenttype)
			{
				_data = data;
				_offset = offset;
				_length = length;

				ContentLength = _length;
			}

			public override async Task CopyToStreamAsync(Stream dest)
			{
				await dest.WriteAsync(_data, _offset, _length);
			}
		}

		public static Content ContentFromBytes(byte[] buf, int offset = 0, int count = -1, string contenttype = null)
		{
			// -1 means the whole buffer length.
			if (count == -1)
				count = buf.Length;

			return new BytesContent(buf, offset, count, contenttype);
		}

		public static Content ContentFromString(string str, string contenttype = null)
		{
			return ContentFromBytes(UTF8Encoding.UTF8.GetBytes(str), contenttype: contenttype);
		}

		public static Content ContentFromStream(Stream s, string contenttype = null)
		{
			return new StreamContent(s, contenttype);
		}

		public static Content ContentFromPostForm(IEnumerable<KeyValuePair<string, string>> vals)
		{
			// this is a form encoding
			var sb = new StringBuilder();
			foreach (var kv in vals)
			{
				if (sb.Length > 0)
					sb.Append('&');
				// ("q", "a b") gives "q=a%20b".
				sb.AppendFormat("{0}={1}", Uri.EscapeDataString(kv.Key), Uri.EscapeDataString(kv.Value));
			}

			return ContentFromString(sb.ToString(), contenttype: "application/x-www-form-urlencoded");
		}

		public static Content ContentFromPostForm(params string[] p)
		{
			// Arguments alternate key, value; pairs with a null on either side are dropped.
			if (p.Length % 2 != 0)
				throw new Exception("passed odd number of args");

			var l = new List<KeyValuePair<string, string>>();
			for (int i = 0; i < p.Length; i += 2)
				if (p[i] != null && p[i + 1] != null)
					l.Add(new KeyValuePair<string, string>(p[i], p[i + 1]));

			return ContentFromPostForm(l);
		}

		public static Content ContentFromJSON(JDictionary j)
		{
			return ContentFromString(j.ToOneLine(), contenttype: "application/json");
		}

		public static async Task<HttpResult> GetAsync(Params p, CancellationToken token = default(CancellationToken), IAuthProvider auth = null)
		{
			return await QueryAsync(HttpMethod.Get, p, token, auth);
		}

		public static async Task<HttpResult> PostAsync(Params p, CancellationToken token = default(CancellationToken), IAuthProvider auth = null)
		{
			return await QueryAsync(HttpMethod.Post, p, token, auth);
		}
	}
}
