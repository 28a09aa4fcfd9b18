using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.ComponentModel.Design;
using System.Runtime.CompilerServices;

namespace c
{
	/// <summary>
	/// Discards every progress report, so an import can run without a listener; Report stays
	/// virtual so a subclass can observe progress.
	/// </summary>
	public class NullImportProgress : IProgress<Tuple<double, string>>
	{
		public virtual void Report(Tuple<double, string> v)
		{
		}
	}
}
