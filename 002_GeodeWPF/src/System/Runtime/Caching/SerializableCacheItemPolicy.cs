using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace System.Runtime.Caching
{
	/// <summary>
	/// Don't use CacheItemPolicy from .NET 4(beta 1 or later) Framework 
	/// </summary>
	[Serializable]
	public class SerializableCacheItemPolicy
	{
		/// <summary>
		/// Written as the first eight bytes of each policy; any other value read back yields a
		/// default policy, so changing it discards every stored one.
		/// </summary>
		protected const UInt64 CACHE_VERSION = 402653184UL; //1m * 384;

		/// <summary>
		/// Holder for sliding expiration
		/// </summary>
		private TimeSpan _slidingExpiration;

		/// <summary>
		/// Absolute is copied before sliding because a positive sliding value overwrites it with
		/// now plus the sliding span.
		/// </summary>
		public SerializableCacheItemPolicy(CacheItemPolicy policy)
		{
			this.AbsoluteExpiration = policy.AbsoluteExpiration;
			this.SlidingExpiration = policy.SlidingExpiration;
		}

		public SerializableCacheItemPolicy()
		{
			// Zero leaves AbsoluteExpiration at default(DateTimeOffset).
			SlidingExpiration = default(TimeSpan);
		}

		/// <summary>
		/// Gets or sets the absolute expiration.
		/// </summary>
		/// <value>The absolute expiration.</value>
		public DateTimeOffset AbsoluteExpiration
		{
			get;
			set;
		}

		/// <summary>
		/// Native .NET sliding expiration ignores sliding expiration. This utilizes sliding
		/// expiration by keeping track of "last interacted" versus "expires in" and 
		/// updated absolute expiration accordingly. 
		/// So that policy thinks "this item is absolute expires in X", we store item expiration
		/// as "last used" time + expires in. Policy tells us "expires in" and all "last used"
		/// timestamps are stored inside $SERIALIZABLE file. Upon initial policy creation from
		/// deserialized $SERIALIZABLE, SlidingExpiration will be set to 0 and absolute expiration
		/// honored. Upon fetch retrieval from cache, SlidingExpiration will be non-zero, and assuming
		/// item has not expired, absolute expiration is updated based on last interaction time.
		/// </summary>
		/// <value>The sliding expiration.</value>
		public TimeSpan SlidingExpiration
		{
			get
			{
				return _slidingExpiration;
			}
			set
			{
				_slidingExpiration = value;
				// Only a positive span moves the expiry: 30 minutes set at 12:00 UTC gives 12:30
				// UTC; zero or negative keeps the current one.
				if (_slidingExpiration > TimeSpan.Zero)
				{
					this.AbsoluteExpiration = DateTimeOffset.UtcNow.Add(_slidingExpiration);
				}
			}
		}

		/// <summary>
		/// We store "key" in serialized policy file because computationally it's quick and 
		/// the information is useful if the policy file gets corrupted or missing; we know what
		/// file item to garbage collect and cleanup.
		/// </summary>
		/// <value>The key.</value>
		public string Key
		{
			get;
			set;
		}

		/// <summary>
		/// We use our own serialization style for policy serialization. I thought about
		/// serializing all fields but there is no ensurance of order that getters/setters 
		/// are located when we need an optimal way to deserialize stream length. Adding munition
		/// to fields would be a silent breaking change.
		/// 
		/// NOTE: Make certain to update StreamLength if editing these
		/// serialize / deserialize methods.
		/// </summary>
		/// <param name="writer"></param>
		public void Serialize(BinaryWriter writer)
		{
			// Field order and types must match Deserialize exactly: UInt64, Int64, double, double,
			// string.
			writer.Write(CACHE_VERSION);
			writer.Write(AbsoluteExpiration.DateTime.ToBinary());
			writer.Write(AbsoluteExpiration.Offset.TotalMilliseconds);
			writer.Write(SlidingExpiration.TotalMilliseconds);
			// BinaryWriter rejects a null string, so Key must be set before serializing.
			writer.Write(Key);
		}

		public static SerializableCacheItemPolicy Deserialize(BinaryReader reader, Int64 streamLength)
		{
			//Policy length can not be less than 8 bytes... as it contains version info(which we ignore at this time) 
			if (streamLength < 8L) 
			{
				return new SerializableCacheItemPolicy();
			}

			try
			{
				//First 8 bytes are the cache version... We don't rely on CACHE_VERSION from cache object since that could result
				//in a chicken / egg upon serialization / deserialization version mismatch.
				var version = reader.ReadUInt64();

				if (version != CACHE_VERSION)
				{
                    return new SerializableCacheItemPolicy();
				}

				var streamPolicy = new SerializableCacheItemPolicy();
				var dateTime = DateTime.FromBinary(reader.ReadInt64());
				var dateTimeOffset = new DateTimeOffset(dateTime, TimeSpan.FromMilliseconds(reader.ReadDouble()));

				streamPolicy.AbsoluteExpiration = dateTimeOffset;

				//Sliding expiration is that what set for the item going to cache.
				streamPolicy._slidingExpiration = TimeSpan.FromMilliseconds(reader.ReadDouble());
				streamPolicy.Key = reader.ReadString();
				return streamPolicy;
			}
			catch (Exception ex)
			{
				//These exceptions could occur during deserialization of policy state. Deserializtion happens for every get/put. Flush the policy and recreate
				// another common exception whose cause may vary is "FileStream" being disposed... possible if there's an outside process
				// (like us unit testing) vigillant with their flush handle.
				if (ex is EndOfStreamException || ex is IOException || ex is ObjectDisposedException)
				{
                    return new SerializableCacheItemPolicy();
				}

				// Any other exception propagates to the caller.
				throw;
			}
		}
	}
}
