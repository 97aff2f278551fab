/*
 * Base class for HTTP helpers: one handler keeps cookies and follows redirects, and a single
 * HttpClient is built over it on first use, so cookies from a response are sent with later
 * requests.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace QuaraNo.Common.WebClient
{
	public abstract class WebClientHelperBase : IDisposable
	{
		protected readonly HttpClientHandler ClientHandler;

		public readonly Uri BaseAddress;

		public virtual bool UseCancellationTimeoutOnSend { get; set; } = true;

		public virtual int CancellationRequestTimeout { get; set; } = 600;

		public virtual int DefaultRequestTimeout { get; set; } = 100;

		public WebClientHelperBase(Uri baseAddress)
		{
			this.BaseAddress = baseAddress;

			this.ClientHandler = new HttpClientHandler()
			{
				UseCookies = true,
				CookieContainer = new CookieContainer(),
				AllowAutoRedirect = true
			};
		}

		private HttpClient? _httpClient;

		protected virtual HttpClient Client
		{
			get
			{
				// BaseAddress and DefaultRequestTimeout are read only when the client is created,
				// so a timeout set after the first Client access has no effect; the default of 100
				// gives a 100-second timeout.
				if (this._httpClient == null)
				{
					this._httpClient = new HttpClient(this.ClientHandler)
					{
						BaseAddress = this.BaseAddress,
						Timeout = TimeSpan.FromSeconds(this.DefaultRequestTimeout),
						DefaultRequestHeaders = { Connection = { "keep-alive" } }
					};
				}

				return this._httpClient;
			}
		}

		public virtual void Dispose()
		{
			this.ClientHandler?.Dispose();
			this.Client?.Dispose();
		}
	}
}
