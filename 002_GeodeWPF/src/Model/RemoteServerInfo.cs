using System;
using System.Net;
using GeodeWPF.Common;
using GeodeWPF.Properties;
using GeodeWPF.Utils;

namespace GeodeWPF.Model
{
	#region RemoteServerInfo class

	/// <summary>
	/// Settings for one remote map server. Property setters go through SetProperty so bound views
	/// see changes.
	/// </summary>
	[Serializable]
	public class RemoteServerInfo : BindableBase
	{
		private string uri;
		private ICredentials credentials;
		private IWebProxy proxy;
		private string useragent;
		private TimeSpan timeout;

		/// <summary>
		///   Parameterless constructor for binding and serialization purposes.
		/// </summary>
		public RemoteServerInfo()
			: this((string) null)
		{
		}

		/// <summary>
		///   Inits a new instance set to given URI.
		/// </summary>
		/// <param name="uri">The URI.</param>
		public RemoteServerInfo(string uri)
			: this(uri, null, null, _defaultUserAgent, Settings.Default.RemoteServerTimeout)
		{
		}

		/// <summary>
		///   Inits a new instance.
		/// </summary>
		/// <param name="uri">The URI.</param>
		/// <param name="cred">The cred.</param>
		/// <param name="proxy">The proxy.</param>
		/// <param name="agent">The agent.</param>
		public RemoteServerInfo(string uri, ICredentials cred, IWebProxy proxy, string agent)
			: this(uri, cred, proxy, agent, Settings.Default.RemoteServerTimeout)
		{
		}

		/// <summary>
		///   Inits a new instance.
		/// </summary>
		/// <param name="uri">The URI.</param>
		/// <param name="cred">The cred.</param>
		/// <param name="proxy">The proxy.</param>
		/// <param name="agent">The agent.</param>
		/// <param name="timeout">The timeout.</param>
		public RemoteServerInfo(string uri, ICredentials cred, IWebProxy proxy, string agent, TimeSpan timeout)
		{
			// Credentials and proxy are stored by reference, so instances built from the same
			// objects share them.
			this.uri = uri;
			credentials = cred;
			this.proxy = proxy;
			useragent = agent;
			this.timeout = timeout;
		}

		/// <summary>
		///   Copy constructor.
		/// </summary>
		/// <param name="rsi">The source instance.</param>
		public RemoteServerInfo(RemoteServerInfo rsi)
			: this(rsi.uri, rsi.credentials, rsi.proxy, rsi.useragent, rsi.timeout)
		{
		}

		/// <summary>
		///   Gets or sets the map URI. Refers to a path on a computer, or to an HTTP location.
		/// </summary>
		/// <value>
		///   The map URI.
		/// </value>
		public string URI
		{
			get { return uri; }
			set { SetProperty(ref uri, value); }
		}

		/// <summary>
		///   Gets or sets the remote login credentials.
		/// </summary>
		/// <value>
		///   The credentials.
		/// </value>
		public ICredentials Credentials
		{
			get { return credentials; }
			set { SetProperty(ref credentials, value); }
		}

		/// <summary>
		///   Gets or sets the proxy host.
		/// </summary>
		/// <value>
		///   The proxy host.
		/// </value>
		public IWebProxy Proxy
		{
			get { return proxy; }
			set { SetProperty(ref proxy, value); }
		}

		/// <summary>
		///   Gets or sets the user-agent to send to remote requests.
		/// </summary>
		public string UserAgent
		{
			get { return useragent; }
			set { SetProperty(ref useragent, value); }
		}

		/// <summary>
		///   Gets or sets the timeout for requests to this server.
		/// </summary>
		public TimeSpan Timeout
		{
			get { return timeout; }
			set { SetProperty(ref timeout, value); }
		}

		/// <summary>
		/// Evaluated once when the class is first used, so every instance built without an explicit
		/// agent shares this value.
		/// </summary>
		private static string _defaultUserAgent = GeodeUtils.GetDefaultUserAgent();
	}

	#endregion
}
