/*
 * Returns one fixed LicensingInfo through the async provider interface, sleeping for the
 * configured delay on the first call only.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GeodeWPF.Licensing
{
	public class MockLicensingProvider : ILicensingProvider
	{
		public MockLicensingProvider(LicensingInfo licensingInfo) : this(licensingInfo, TimeSpan.Zero)
		{
		}

		public MockLicensingProvider(LicensingInfo licensingInfo, TimeSpan asyncDelay)
		{
			this.licensingInfo = licensingInfo;
			this.mockAsyncDelay = asyncDelay;
		}

		private readonly LicensingInfo licensingInfo;
		private readonly TimeSpan mockAsyncDelay;
		private int hasDelayedAtomic; // Atomic access with Interlocked
		private static readonly TimeSpan debugMockTimeSpanDelay = TimeSpan.FromSeconds(5);

		public Task<LicensingInfo> GetLicensingInfoAsync()
		{
			return Task.Run(() =>
			{
				// CompareExchange flips the flag from 0 to 1 once, so only the first call to get
				// here sleeps; a concurrent second caller returns at once without waiting for it.
				if (Interlocked.CompareExchange(ref hasDelayedAtomic, 1, 0) == 0)
				{
					Thread.Sleep(mockAsyncDelay);
				}
				return licensingInfo;
			});
		}
	}
}
