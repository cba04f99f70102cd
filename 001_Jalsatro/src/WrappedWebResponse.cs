/*
 * Keeps the response and HTTP status code from a WebException and disposes the response when done.
 */
using System;
using System.Net;

namespace Jalsatro {
	public class WrappedWebResponse : IDisposable {
		private WebResponse _response;

		public WrappedWebResponse() {}

		public WrappedWebResponse(WebException response) {
			_response = response.Response;
			var httpWebResponse = _response as HttpWebResponse;
			if (httpWebResponse != null) {
				StatusCode = httpWebResponse.StatusCode;
			}

			// A TestWebException's own status code takes precedence over the one read from the
			// response.
			if (response is TestWebException) {
				StatusCode = ((TestWebException)response).Response.StatusCode;
			}
		}

		public HttpStatusCode StatusCode { get; set; }

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing) {
			// The reference is cleared, so a second Dispose does nothing.
			if (disposing && _response != null) {
				_response.Dispose();
				_response = null;
			}
		}
	}
}
