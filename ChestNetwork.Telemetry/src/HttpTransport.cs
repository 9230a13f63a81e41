using System;
using System.IO;
using System.Net;

namespace ChestNetwork.Telemetry
{
	/// A POST to a collector URL. No auth, no proxy configuration, a timeout — and never a throw
	/// from sending, because a game's update loop is not where a 500 is worth a stack trace.
	public sealed class HttpTransport : ITransport
	{
		readonly Uri _endpoint;
		readonly int _timeoutMs;
		readonly string _userAgent;

		public HttpTransport(Uri endpoint, TimeSpan timeout, string userAgent)
		{
			_endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
			// A zero or negative timeout becomes 1 ms, because a zero timeout would make every
			// post fail.
			_timeoutMs = (int)Math.Max(1, timeout.TotalMilliseconds);
			_userAgent = userAgent ?? string.Empty;
		}

		public bool Send(byte[] body)
		{
			try
			{
#pragma warning disable SYSLIB0014
				var request = (HttpWebRequest)WebRequest.Create(_endpoint);
#pragma warning restore SYSLIB0014
				request.Method = "POST";
				request.ContentType = "application/json";
				request.UserAgent = _userAgent;
				request.Timeout = _timeoutMs;
				request.ReadWriteTimeout = _timeoutMs;
				// Content-Length is set before the stream is opened, so the body goes out
				// unchunked.
				request.ContentLength = body.Length;
				request.KeepAlive = false;
				// A redirect we did not ask for is not worth following on a game's exit path.
				request.AllowAutoRedirect = false;

				using (var stream = request.GetRequestStream())
				{
					stream.Write(body, 0, body.Length);
				}
				// GetResponse throws on a 4xx or 5xx, which lands in the catch. With redirects
				// off, a 3xx comes back here and fails the 2xx test.
				using (var response = (HttpWebResponse)request.GetResponse())
				{
					// Integer division by 100 accepts the whole 200–299 range.
					return (int)response.StatusCode / 100 == 2;
				}
			}
			catch (Exception)
			{
				// Unreachable, a 4xx, a timeout: the batch is reported as not sent.
				return false;
			}
		}
	}
}
