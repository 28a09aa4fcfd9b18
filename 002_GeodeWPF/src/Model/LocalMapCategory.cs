/*
 * Container for maps grouped locally. It reports the CATEGORY container type and no data type of
 * its own. Its children can be changed through the public add, insert and remove methods, and a
 * child of any type passes validation. It persists nothing beyond what MapContainer itself reads
 * and writes, so both constructors only forward to the base.
 */
using System;
using System.Collections.Generic;
using GeodeWPFCommon;

namespace GeodeWPF.Model
{
	[Serializable]
	public class LocalMapCategory : MapContainer
	{
		#region Constructors

		public LocalMapCategory(string title) : base(title)
		{ }

		public LocalMapCategory(PersistentMapContainer pmc) : base(pmc)
		{ }

		#endregion

		#region Overrides

		public override MapContainerType ContainerType
		{
			get
			{
				return MapContainerType.CATEGORY;
			}
		}

		public override MapDataType DataType
		{
			get
			{
				return MapDataType.NONE;
			}
		}

		public override bool CanModifyChildren
		{
			get
			{
				return true;
			}
		}

		protected override void ValidateChildForAdd(MapContainer child)
		{
			// category types allow any type of child
		}

		protected override void UpdateFromData(PersistentMapContainer pmc)
		{
			// no additional state
		}

		/// <summary>
		/// A fresh empty array rather than null; GetPersistentParameterCollection would also accept
		/// null here.
		/// </summary>
		protected override ICollection<PersistentMapParam> GetPersistentParameters()
		{
			// no additional state
			return new PersistentMapParam[0];
		}

		#endregion
	}
}
