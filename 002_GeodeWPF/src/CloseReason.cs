/*
 * Lists three close reasons: unknown, canceled, or download complete.
 */
namespace GeodeWPF
{
    public enum CloseReason
    {
        UNKNOWN,
        CANCELED,
        DOWNLOAD_COMPLETE
    }
}
