/*
 * Reasons a container is unsupported: the wrong export mode, or an unknown protocol.
 */
namespace GeodeWPF.Model
{
    public enum UnsupportedMapContainerReason
	{
		Unknown,
		NotDemExportMode,
		NotImgExportMode,
		UnknownRemoteProtocol
	}
}
