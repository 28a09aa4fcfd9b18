using GeodeWPF.Common;
using GeodeWPF.Model;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GeodeWPF.Google
{
	internal class MapTilesAttributionProvider : IAttributionProvider
	{
		/// <summary>
		/// An extents change that arrives during this wait cancels the waiting request, so rapid
		/// panning or zooming leads to one session call rather than many.
		/// </summary>
		private const double REQUEST_DELAY_SECONDS = 1.2;

		private readonly AttributionText termsText = new AttributionText("Terms", "https://cloud.google.com/maps-platform/terms", AttributionVisibility.LiveOnly);
		private readonly AttributionText privacyText = new AttributionText("Privacy", "https://www.google.com/policies/privacy/", AttributionVisibility.LiveOnly);
		/// <summary>
		/// Separator entry placed between the other texts.
		/// </summary>
		private readonly AttributionText spaceText = new AttributionText("  ", null, AttributionVisibility.LiveOnly);

		/// <summary>
		/// Frozen in the constructor so it can be read on the pool thread that builds each new
		/// AttributionInfo.
		/// </summary>
		private readonly ImageSource watermarkOnWhiteImageSource;

		private readonly MapTilesSessionManager sessionManager;

		private IMapExtentsProvider extentsProvider;

		/// <summary>
		/// Source for the request in flight; each TriggerUpdate replaces it, and the next
		/// TriggerUpdate or Deactivate cancels it.
		/// </summary>
		private CancellationTokenSource pendingSource;

		/// <summary>
		/// Extents of the newest triggered request; an event with equal extents is ignored.
		/// </summary>
		private MapExtents extentsOfLastTriggeredRequest;

		private bool deactivated;

		public MapTilesAttributionProvider(MapTilesSessionManager sessionManager, IMapExtentsProvider extentsProvider)
		{
			this.sessionManager = sessionManager;
			// The setter may start a request at once, so sessionManager must already be set;
			// because Attribution is still null here, that first request runs without the delay.
			ExtentsProvider = extentsProvider;

			watermarkOnWhiteImageSource = LoadHdpiWatermark();
			watermarkOnWhiteImageSource.Freeze();

			Attribution = new AttributionInfo(
				watermarkOnWhiteImageSource,
				new List<AttributionText>
				{
					termsText,
					spaceText,
					privacyText
				}
			);
		}

		private static ImageSource LoadHdpiWatermark()
		{
			var bitmap = new BitmapImage(new Uri("pack://application:,,,/Images/google_on_white_hdpi.png"));

			var format = PixelFormats.Bgra32;
			// Bytes per row, rounded up to whole bytes; with Bgra32's 32 bits per pixel, a
			// 100-pixel-wide image gives (3200 + 7) / 8 = 400.
			var subStride = (bitmap.PixelWidth * format.BitsPerPixel + 7) / 8;
			var bytes = new byte[subStride * bitmap.PixelHeight];
			bitmap.CopyPixels(bytes, subStride, 0);

			// Force HiDpi checks to think that 1 pixel = 2 device pixels
			var hiDpiGoogleFactor = 2.0;
			var standardDpi = 72.00900268554688;
			// standardDpi cancels out, so each DPI is the source DPI times two, e.g. 96 becomes
			// 192; WPF then draws the image at half its pixel size in device-independent units.
			var dpiX = (bitmap.DpiX / standardDpi) * hiDpiGoogleFactor * standardDpi;
			var dpiY = (bitmap.DpiY / standardDpi) * hiDpiGoogleFactor * standardDpi;

			return BitmapSource.Create(
				bitmap.PixelWidth,
				bitmap.PixelHeight,
				dpiX,
				dpiY,
				format,
				null,
				bytes,
				subStride
			);
		}

		public IMapExtentsProvider ExtentsProvider
		{
			get => extentsProvider;
			private set
			{
				// Unsubscribe from the old provider first so a replaced or cleared provider no
				// longer drives updates.
				if (extentsProvider != null)
				{
					extentsProvider.MapExtentsChanged -= ExtentsProvider_MapExtentsChanged;
				}

				extentsProvider = value;

				if (extentsProvider != null)
				{
					extentsProvider.MapExtentsChanged += ExtentsProvider_MapExtentsChanged;

					if (extentsProvider.MapExtents != null)
					{
						// Started without awaiting so the setter never blocks; TriggerUpdate
						// catches its own cancellation.
						_ = TriggerUpdate(extentsProvider.MapExtents);
					}
				}
			}
		}

		public async Task<AttributionInfo> GetAttributionAsync(CancellationToken cancellationToken)
		{
			if (Attribution != null)
			{
				return Attribution;
			}

			MapExtents extents = null;
			lock (this)
			{
				extents = ExtentsProvider?.MapExtents;
			}

			if (extents == null)
			{
				return null;
			}

			// generate copyright string, which requires an API session with copyright info
			return await GetAttributionAsync(false, extents, cancellationToken);
		}

		private async Task TriggerUpdate(MapExtents extents)
		{
			// Repeated events with unchanged extents, as judged by MapExtents.Equals, start no new
			// request.
			if (extentsOfLastTriggeredRequest != null && extentsOfLastTriggeredRequest.Equals(extents))
			{
				return;
			}

			try
			{
				// The previous source may already have been disposed by its own finally block,
				// which makes Cancel throw ObjectDisposedException.
				pendingSource?.Cancel();
			}
			catch (ObjectDisposedException)
			{ }

			pendingSource = null;

			var currentSource = new CancellationTokenSource();
			pendingSource = currentSource;

			extentsOfLastTriggeredRequest = extents;

			try
			{
				AttributionInfo newAttribution = null;
				try
				{
					// Only follow-up requests are delayed; a request made before any attribution
					// exists is not.
					var shouldDelay = Attribution != null;
					newAttribution = await GetAttributionAsync(shouldDelay, extentsOfLastTriggeredRequest, currentSource.Token);
				}
				catch (OperationCanceledException)
				{ }
				catch (AggregateException e)
				{
					// Handle swallows only cancellation children; any other inner exception makes
					// it throw a new AggregateException.
					e.Handle(eChild => eChild is OperationCanceledException);
				}
				finally
				{
					// Disposed as soon as this request ends; a later TriggerUpdate may still call
					// Cancel on it, hence the catch above.
					currentSource.Dispose();
				}

				// A cancelled or empty result leaves the current attribution in place and raises
				// no event.
				if (newAttribution != null)
				{
					Attribution = newAttribution;
					AttributionChanged?.Invoke(this, new AttributionChangeEventArgs(newAttribution));
				}
			}
			finally
			{
				// Clear the field only if no newer request has replaced it, so that newer request
				// stays cancellable.
				if (pendingSource == currentSource)
				{
					pendingSource = null;
				}
			}
		}

		private async Task<AttributionInfo> GetAttributionAsync(bool shouldDelay, MapExtents mapExtents, CancellationToken cancellationToken)
		{
			if (shouldDelay)
			{
				// Throws OperationCanceledException if a newer request or Deactivate cancels
				// during the wait.
				await Task.Delay(TimeSpan.FromSeconds(REQUEST_DELAY_SECONDS), cancellationToken);
			}

			var session = await sessionManager.GetApiSessionAsync();
			return await GetAttributionAsync(session, mapExtents, cancellationToken);
		}

		private async Task<AttributionInfo> GetAttributionAsync(MapTilesApiSession session, MapExtents extents, CancellationToken cancellationToken)
		{
			// The token is checked before and after GetViewport because that synchronous call
			// takes no token.
			return await Task.Run(() =>
			{
				cancellationToken.ThrowIfCancellationRequested();

				var viewportCopyright = session.GetViewport(
					extents.ZoomLevel,
					extents.Bounds.South, extents.Bounds.West, extents.Bounds.North, extents.Bounds.East, false
				);

				cancellationToken.ThrowIfCancellationRequested();

				var copyrightsTexts = new List<AttributionText>{
					new AttributionText(viewportCopyright.Copyright),
					spaceText,
					termsText,
					spaceText,
					privacyText
				};

				return new AttributionInfo(watermarkOnWhiteImageSource, copyrightsTexts);
			}, cancellationToken);
		}

		public AttributionInfo Attribution
		{
			// Synchronized accessors lock this instance, the same monitor that the lock(this)
			// blocks in this class use.
			[MethodImpl(MethodImplOptions.Synchronized)]
			get => attribution;

			[MethodImpl(MethodImplOptions.Synchronized)]
			private set => attribution = value;
		}
		private AttributionInfo attribution;

		public event EventHandler<AttributionChangeEventArgs> AttributionChanged;

		/// <summary>
		/// Later calls do nothing. Setting ExtentsProvider to null unsubscribes from extents
		/// changes, and any pending request is cancelled and then dropped.
		/// </summary>
		public void Deactivate()
		{
			lock (this)
			{
				if (deactivated)
				{
					return;
				}

				ExtentsProvider = null;

				try
				{
					pendingSource?.Cancel();
				}
				catch (ObjectDisposedException)
				{ }
				pendingSource = null;

				deactivated = true;
			}
		}

		private void ExtentsProvider_MapExtentsChanged(object sender, MapExtentsChangedEventArgs e)
		{
			// Each extents change starts an update without awaiting it.
			_ = TriggerUpdate(e.Extents);
		}
	}
}
