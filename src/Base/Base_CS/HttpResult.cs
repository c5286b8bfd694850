/*
 * Holds one HTTP response: a status code that is OK unless set, the reason text, the body stream
 * and the headers.
 */
using System.IO;
using System.Net;

namespace Base
{
	public class HttpResult
	{
		public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;
		public string Status { get; set; }
		public Stream Content { get; set; }
		public WebHeaderCollection Headers { get; set; }
	}
}
