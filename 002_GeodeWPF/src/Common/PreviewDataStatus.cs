/*
 * Preview data status values: downloading, processing, or ready.
 */
namespace GeodeWPF.Common
{
    public enum PreviewDataStatus
    {
		DOWNLOADING,
		PROCESSING,
		READY
    }
}
