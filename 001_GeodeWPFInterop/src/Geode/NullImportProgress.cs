using System;

namespace Geode
{
	/// <summary>
	/// NullImportProgress is a IProgress class that doesn't report progress to anything at all.
	/// </summary>
	public class NullImportProgress :
		IProgress<Tuple<double, string>>
	{
        /// <summary>
        /// Report any progress.
        /// </summary>
        /// <param name="v">tuple of percentage progress of import in the form of 0..1, and name of thing being loaded</param>
		public void Report(Tuple<double, string> v)
		{
		}
	}
}
