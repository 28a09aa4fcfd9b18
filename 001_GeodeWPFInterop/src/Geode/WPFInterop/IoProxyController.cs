/*
 * An opaque 448-byte value type laid out to match a native C++ class.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;


namespace Geode.WPFInterop;

[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 448)]
internal struct IoProxyController
{
	/// <summary>
	/// Sets 8-byte alignment; the Size attribute sets the full length.
	/// </summary>
	private long alignment;
}
