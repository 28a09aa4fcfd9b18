namespace GeodeWPF.WCS.XML_1_1_3 {
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.opengis.net/gml")]
    public enum CurveInterpolationType {

        /// <remarks/>
        linear,

        /// <remarks/>
        geodesic,

        /// <remarks/>
        circularArc3Points,

        /// <remarks/>
        circularArc2PointWithBulge,

        /// <remarks/>
        circularArcCenterPointWithRadius,

        /// <remarks/>
        elliptical,

        /// <remarks/>
        clothoid,

        /// <remarks/>
        conic,

        /// <remarks/>
        polynomialSpline,

        /// <remarks/>
        cubicSpline,

        /// <remarks/>
        rationalSpline,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.opengis.net/gml")]
    public enum DrawingTypeType {

        /// <remarks/>
        POLYLINE,

        /// <remarks/>
        ORTHOGONAL,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.opengis.net/gml")]
    public enum AesheticCriteriaType {

        /// <remarks/>
        MIN_CROSSINGS,

        /// <remarks/>
        MIN_AREA,

        /// <remarks/>
        MIN_BENDS,

        /// <remarks/>
        MAX_BENDS,

        /// <remarks/>
        UNIFORM_BENDS,

        /// <remarks/>
        MIN_SLOPES,

        /// <remarks/>
        MIN_EDGE_LENGTH,

        /// <remarks/>
        MAX_EDGE_LENGTH,

        /// <remarks/>
        UNIFORM_EDGE_LENGTH,

        /// <remarks/>
        MAX_ANGULAR_RESOLUTION,

        /// <remarks/>
        MIN_ASPECT_RATIO,

        /// <remarks/>
        MAX_SYMMETRIES,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.opengis.net/gml")]
    public enum CompassPointEnumeration {

        /// <remarks/>
        N,

        /// <remarks/>
        NNE,

        /// <remarks/>
        NE,

        /// <remarks/>
        ENE,

        /// <remarks/>
        E,

        /// <remarks/>
        ESE,

        /// <remarks/>
        SE,

        /// <remarks/>
        SSE,

        /// <remarks/>
        S,

        /// <remarks/>
        SSW,

        /// <remarks/>
        SW,

        /// <remarks/>
        WSW,

        /// <remarks/>
        W,

        /// <remarks/>
        WNW,

        /// <remarks/>
        NW,

        /// <remarks/>
        NNW,
    }
}
