/*
 * Adapts a System.Net.WebClient to the IWebClient interface by passing each call straight through
 * and re-raising the client's three download events from the wrapper.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using Jalsatro.Interfaces;

namespace Jalsatro {
	public class WebClientWrapper : IWebClient {
		private readonly WebClient webClient;

		public WebClientWrapper() {
			webClient = new WebClient();
			// The forwarders pass the original sender along, so subscribers see the inner
			// WebClient as the sender.
			webClient.DownloadDataCompleted += WebClientOnDownloadDataCompleted;
			webClient.DownloadFileCompleted += WebClientOnDownloadFileCompleted;
			webClient.DownloadProgressChanged += WebClientOnDownloadProgressChanged;
		}

		private void WebClientOnDownloadDataCompleted(object sender, DownloadDataCompletedEventArgs downloadDataCompletedEventArgs) {
			DownloadDataCompleted(sender, downloadDataCompletedEventArgs);
		}

		private void WebClientOnDownloadFileCompleted(object sender, AsyncCompletedEventArgs asyncCompletedEventArgs) {
			DownloadFileCompleted(sender, asyncCompletedEventArgs);
		}

		private void WebClientOnDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs downloadProgressChangedEventArgs) {
			DownloadProgressChanged(sender, downloadProgressChangedEventArgs);
		}
		/// <summary>
		/// Initialised with empty delegates so the forwarders can raise them without a null check.
		/// </summary>
		public event AsyncCompletedEventHandler DownloadFileCompleted = delegate { };

		public event DownloadProgressChangedEventHandler DownloadProgressChanged = delegate { };

		public event DownloadDataCompletedEventHandler DownloadDataCompleted = delegate { };

		public void Dispose() {
			// Unhooked before disposing so the inner client no longer references this wrapper's
			// handlers.
			webClient.DownloadDataCompleted -= WebClientOnDownloadDataCompleted;
			webClient.DownloadFileCompleted -= WebClientOnDownloadFileCompleted;
			webClient.DownloadProgressChanged -= WebClientOnDownloadProgressChanged;
			webClient.Dispose();
		}

		/// <summary>
		/// A cancelled async download still reports completion, with Cancelled set, through the
		/// forwarded events.
		/// </summary>
		public void CancelAsync() {
			webClient.CancelAsync();
		}

		public void DownloadFileAsync(Uri uri, string path) {
			webClient.DownloadFileAsync(uri, path);
		}

		public Task<string> DownloadStringTaskAsync(string updateUri) {
			return webClient.DownloadStringTaskAsync(updateUri);
		}

		public void DownloadFile(string requestString, string file) {
			webClient.DownloadFile(requestString,file);
		}

		public string DownloadString(string url) {
			return webClient.DownloadString(url);
		}
	}
}
