using System;
using System.Collections.Generic;
using System.Windows;

using GeodeWPF.Model;
using GeodeWPF.Utils;
using GeodeWPF.WebUtils;

namespace GeodeWPF.WCS
{
    /*  Contains the WCS coverage information as presented in the DescribeCoverage document.
        The document is specified over here: http://docs.opengeospatial.org/is/12-039r3/12-039r3.html
    */
    [Serializable]
    public class WCSCoverage : MapDataSetInfo
    {
        public string[] SubtypeHierarchy { get; set; }
        /// <summary>
        /// Null when no latitude/longitude resolution is known.
        /// </summary>
        public Vector? LatLonResolution { get; set; }
        public string NativeFormat { get; set; }
        public DomainDescription Domain { get; set; }
        public RangeDescription Range { get; set; }
        /// <summary>
        /// Optional in the document, so it starts empty instead of null.
        /// </summary>
        public ICollection<string> SupportedInterpolation { get; set; } = new List<string>();  // Optional
        public string[] CrsAxisLabels { get; set; }
    }

    /*  Describes the extents and transformation of the grid data.
        This class also contains the low/high limits of the grid in WCS file order.  This file order is defined
        in the AxisOrder enumeration.
    */
    [Serializable]
    public class DomainDescription
    {
        public DomainDescription()
        {
        }

        /// <summary>
        /// The per-axis arrays below are expected to have NumDimensions entries each.
        /// </summary>
        public int NumDimensions { get; set; }
        public double[] LowLimits { get; set; }
        public double[] HighLimits { get; set; }
        public string[] AxisLabels { get; set; }
        public string SrsName { get; set; }
        public double[] Origin { get; set; }
        public double[][] OffsetVectors { get; set; }

        // These values classify the WCS file axis data.
        public int[] AxisOrder { get; set; }

        /// <summary>
        /// Collects problems found in the domain description instead of throwing, so a coverage can
        /// still load with them listed.
        /// </summary>
        public List<string> ValidationProblems { get; private set; } = new List<string>();

        public int[] StartIndex { get; set; }
    }

    [Serializable]
    public class RangeDescription
    {
        public RangeDescription()
        {
        }

        public string Description { get; set; }
        public string UnitOfMeasurement { get; set; }
        public int SignificantFigures { get; set; }
        public double MinValue { get; set; }
        public double MaxValue { get; set; }
        public double BlankValue { get; set; }
    }

    /*  Contains common members/methods of WCS map containers */
    [Serializable]
    public abstract class WCSMapContainer : MapContainer
    {
        protected WCSMapContainer(string title) : base(title) { }
        protected WCSMapContainer(PersistentMapContainer pmc) : base(pmc) { }
        protected override void UpdateFromData(PersistentMapContainer pmc) { }

        /// <summary>
        /// Download size limits bound each requested grid dimension, in cells.
        /// </summary>
        public override int MinDownloadSize => 32;
        public override int MaxDownloadSize => 16384;
        public override bool IsTileBased => false;
        public override bool CanModifyChildren => false;
        /// <summary>
        /// The children are fixed by this container, so any add through the public interface is
        /// refused.
        /// </summary>
        protected override void ValidateChildForAdd(MapContainer child)
        {
            throw new InvalidOperationException("Unable to modify children of this container through the public interface.");
        }
        public override RemoteProtocol Protocol => RemoteProtocol.WCS;
        /// <summary>
        /// The largest grid, in cells per side, that one data request may ask for; subclasses can
        /// narrow it.
        /// </summary>
        public virtual System.Drawing.Size MaxDataRequestSize => new System.Drawing.Size(16384, 16384);
    }
}
