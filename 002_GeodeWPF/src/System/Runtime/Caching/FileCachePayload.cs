using System;
using System.Diagnostics.CodeAnalysis;

namespace System.Runtime.Caching
{
	/// <summary>
	/// Objects stored in file canche are wrapped in this wrapper to control expiration (by storing a policy along with it)
	/// </summary>
	[Serializable]
	public class FileCachePayload
	{	/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="payload"></param>
		public FileCachePayload(Object payload)
		{
			Payload = payload;
			// Sliding expiration stays zero here, so its setter never replaces this ten-year
			// absolute expiry.
			Policy = new SerializableCacheItemPolicy
			{
				//Set absolute exp time to default (something so becoming of a century) so that the cache will never be cleaned up 
				//based on expiration time of items stored... cache items are managed manually by caller rather than automagically
				//by the .NET runtime
				AbsoluteExpiration = DateTime.UtcNow.AddYears(10)
			};
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="payload"></param>
		/// <param name="policy"></param>
		public FileCachePayload(Object payload, SerializableCacheItemPolicy policy)
		{
			// The caller supplies the expiry rules; nothing is defaulted.
			Payload = payload;
			// The policy is kept as passed, so a null policy stays null.
			Policy = policy;
		}

		/// <summary>
		/// Gets or sets the actual payload object.
		/// </summary>
		/// <value>The actual payload object.</value>
		public object Payload
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the policy associated with object stored in cache.
		/// </summary>
		/// <value>The policy associated with object stored in cache.</value>
		public SerializableCacheItemPolicy Policy
		{
			get;
			set;
		}
	}
}
