/*
 * Child loading state: either stopped or running.
 */
namespace GeodeWPF
{
    public enum LoadChildrenStatus
    {
        STOPPED,
        RUNNING
    }
}
