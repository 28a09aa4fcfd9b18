/*
 * Describes imported vector shapes and how they are delivered. Each ImportObj subtype's Accept
 * calls the IImportObjVisitor overload for its own type, so a visitor can handle points, polylines
 * and polygons without type checks. An IObjectImporter receives each object through OnImportObject
 * and each problem as a message through OnImportError.
 */
using System.Collections.Generic;

namespace GeodeWPFInterop.IO
{
    public abstract class ImportObj
    {
        public abstract void Accept(IImportObjVisitor visitor);
    };

    public class ImportPoint : ImportObj
    {
        public ImportPoint(double x, double y)
        {
            // Coordinates are stored as a WPF Point, and X and Y read them back unchanged.
            m_point = new System.Windows.Point(x, y);
        }

        public override void Accept(IImportObjVisitor visitor)
        {
            visitor.Visit(this);
        }
        private System.Windows.Point m_point;
        public double X { get { return m_point.X; } }
        public double Y { get { return m_point.Y; } }
    }

    public class ImportPolyline : ImportObj
    {
        public ImportPolyline(IList<System.Windows.Point> points)
        {
            // Keeps the caller's list itself, so later changes to that list show through Points.
            m_points = points;
        }

        public override void Accept(IImportObjVisitor visitor)
        {
            visitor.Visit(this);
        }

        private System.Collections.Generic.IList<System.Windows.Point> m_points;
        public IList<System.Windows.Point> Points { get { return m_points; } }
    }

    public class ImportPolygon : ImportObj
    {
        public ImportPolygon(IList<System.Windows.Point> points)
        {
            m_points = points;
        }

        public override void Accept(IImportObjVisitor visitor)
        {
            visitor.Visit(this);
        }

        private System.Collections.Generic.IList<System.Windows.Point> m_points;
        public IList<System.Windows.Point> Points { get { return m_points; } }
    }

    public interface IImportObjVisitor
    {
        void Visit(ImportPoint point);

        void Visit(ImportPolyline polyline);

        void Visit(ImportPolygon polygon);
    };


    public interface IObjectImporter
    {
        void OnImportObject(ImportObj obj);

        void OnImportError(string errorMsg);
    }

};
