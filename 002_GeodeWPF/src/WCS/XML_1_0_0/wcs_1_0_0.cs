namespace GeodeWPF.WCS.XML_1_0_0 {
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.w3.org/1999/xlink")]
    public enum actuateType {

        /// <remarks/>
        onLoad,

        /// <remarks/>
        onRequest,

        /// <remarks/>
        other,

        /// <remarks/>
        none,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.opengis.net/wcs")]
    public enum valueRangeTypeClosure {

        /// <remarks/>
        closed,

        /// <remarks/>
        open,

        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("open-closed")]
        openclosed,

        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("closed-open")]
        closedopen,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.w3.org/1999/xlink")]
    public enum typeType {

        /// <remarks/>
        simple,

        /// <remarks/>
        extended,

        /// <remarks/>
        title,

        /// <remarks/>
        resource,

        /// <remarks/>
        locator,

        /// <remarks/>
        arc,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.opengis.net/wcs")]
    public enum CapabilitiesSectionType {

        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("/")]
        Item,

        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("/WCS_Capabilities/Service")]
        WCS_CapabilitiesService,

        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("/WCS_Capabilities/Capability")]
        WCS_CapabilitiesCapability,

        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("/WCS_Capabilities/ContentMetadata")]
        WCS_CapabilitiesContentMetadata,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.opengis.net/wcs", IncludeInSchema=false)]
    public enum ItemsChoiceType1 {

        /// <remarks/>
        requestCRSs,

        /// <remarks/>
        requestResponseCRSs,

        /// <remarks/>
        responseCRSs,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.opengis.net/wcs")]
    [System.Xml.Serialization.XmlRootAttribute("interpolationMethod", Namespace="http://www.opengis.net/wcs", IsNullable=false)]
    public enum InterpolationMethodType {

        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("nearest neighbor")]
        nearestneighbor,

        /// <remarks/>
        bilinear,

        /// <remarks/>
        bicubic,

        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("lost area")]
        lostarea,

        /// <remarks/>
        barycentric,

        /// <remarks/>
        none,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.opengis.net/wcs")]
    public enum MetadataLinkTypeMetadataType {

        /// <remarks/>
        TC211,

        /// <remarks/>
        FGDC,

        /// <remarks/>
        other,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.w3.org/1999/xlink")]
    public enum showType {

        /// <remarks/>
        @new,

        /// <remarks/>
        replace,

        /// <remarks/>
        embed,

        /// <remarks/>
        other,

        /// <remarks/>
        none,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.opengis.net/wcs", IncludeInSchema=false)]
    public enum ItemsChoiceType {

        /// <remarks/>
        individualName,

        /// <remarks/>
        organisationName,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.opengis.net/gml")]
    public enum TimeIndeterminateValueType {

        /// <remarks/>
        after,

        /// <remarks/>
        before,

        /// <remarks/>
        now,

        /// <remarks/>
        unknown,
    }
}
