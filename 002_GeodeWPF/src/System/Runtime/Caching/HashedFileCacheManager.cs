/*
 * Empty abstract base for hashed managers, adding nothing to FileCacheManager.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security;
using System.Security.Cryptography;

namespace System.Runtime.Caching
{
	public abstract class HashedFileCacheManager : FileCacheManager
	{
	}
}
