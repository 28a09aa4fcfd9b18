/*
 * Message severity levels: info, warning, and error.
 */
namespace GeodeWPF
{
    public enum MessageLevel
    {
        INFO,
        WARNING,
        ERROR
    }
}
