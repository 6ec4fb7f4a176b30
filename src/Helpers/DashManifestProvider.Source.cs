using System;
using System.Net;
using System.Text;
using Telvimex.Helpers;
using Windows.Media.Streaming.Adaptive;

namespace myTube.Playback.Helpers
{
	public partial class DashManifestProvider
	{
		private HttpListener listener;

		/// <summary>Makes source the current source, moving the event subscriptions to it; null clears.</summary>
		public void RegisterAdaptiveMediaSource(AdaptiveMediaSource source)
		{
			if (currentSource != null)
			{
				currentSource.DownloadRequested -= CurrentSource_DownloadRequested;
				currentSource.DownloadCompleted -= CurrentSource_DownloadCompleted;
				currentSource.DownloadFailed -= CurrentSource_DownloadFailed;
				currentSource.Diagnostics.DiagnosticAvailable -= Diagnostics_DiagnosticAvailable;
			}

			currentSource = source;
			if (source != null)
			{
				source.DownloadRequested += CurrentSource_DownloadRequested;
				source.DownloadCompleted += CurrentSource_DownloadCompleted;
				source.DownloadFailed += CurrentSource_DownloadFailed;
				source.Diagnostics.DiagnosticAvailable += Diagnostics_DiagnosticAvailable;
			}
		}

		/// <summary>Answers /manifest.xml with the current manifest (404 before there is one) until the listener closes.</summary>
		private async void serve(HttpListener l)
		{
			while (true)
			{
				HttpListenerContext c;
				try
				{
					c = await l.GetContextAsync();
				}
				catch
				{
					return;
				}

				var xml = c.Request.Url.AbsolutePath == "/manifest.xml" ? currentManifest?.ToXml().ToString() : null;
				try
				{
					c.Response.StatusCode = xml == null ? 404 : 200;
					if (xml != null)
					{
						c.Response.ContentType = "application/dash+xml";
						var b = Encoding.UTF8.GetBytes(xml);
						await c.Response.OutputStream.WriteAsync(b, 0, b.Length);
					}
					c.Response.Close();
				}
				catch (Exception ex)
				{
					// A client that dropped its connection ends its own request only.
					Helper.Write(Tag, "Manifest request failed: " + ex.Message);
					c.Response.Abort();
				}
			}
		}
	}
}
