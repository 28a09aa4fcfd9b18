/*
 * Map source validation states: required, running, failed, or succeeded.
 */
namespace GeodeWPF
{
    public enum MapSourceValidationStatus
    {
        REQUIRED,
        RUNNING,
        FAILED,
        SUCCEEDED
    }
}
