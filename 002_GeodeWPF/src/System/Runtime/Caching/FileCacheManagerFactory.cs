/*
 * Maps a FileCacheManagers value to a manager: Basic and any unlisted value yield a
 * BasicFileCacheManager, while Hashed throws NotImplementedException.
 */
using System;

namespace System.Runtime.Caching
{
	public class FileCacheManagerFactory
	{
		public static FileCacheManager Create(FileCacheManagers type)
		{
			FileCacheManager manager;

			switch (type)
			{
				case FileCacheManagers.Basic:
					manager = new BasicFileCacheManager();
					break;
				case FileCacheManagers.Hashed:
					throw new NotImplementedException("Not implemented-- see HashedFileCacheManager.cs");
				default:
					manager = new BasicFileCacheManager();
					break;
			}

			return manager;
		}
	}
}
