namespace GeodeWPF.WCS.XML_1_0_0 {
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.opengis.net/wcs")]
    [System.Xml.Serialization.XmlRootAttribute("supportedCRSs", Namespace="http://www.opengis.net/wcs", IsNullable=false)]
    public class SupportedCRSsType {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("requestCRSs", typeof(CodeListType))]
        [System.Xml.Serialization.XmlElementAttribute("requestResponseCRSs", typeof(CodeListType))]
        [System.Xml.Serialization.XmlElementAttribute("responseCRSs", typeof(CodeListType))]
        [System.Xml.Serialization.XmlChoiceIdentifierAttribute("ItemsElementName")]
        public CodeListType[] Items;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("ItemsElementName")]
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public ItemsChoiceType1[] ItemsElementName;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("nativeCRSs")]
        public CodeListType[] nativeCRSs;
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.opengis.net/wcs")]
    [System.Xml.Serialization.XmlRootAttribute("Service", Namespace="http://www.opengis.net/wcs", IsNullable=false)]
    public class ServiceType : AbstractDescriptionType {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("keywords")]
        public keywords[] keywords;
        
        /// <remarks/>
        public ResponsiblePartyType responsibleParty;
        
        /// <remarks/>
        public CodeListType fees;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("accessConstraints")]
        public CodeListType[] accessConstraints;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string version;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string updateSequence;
        
        public ServiceType() {
            this.version = "1.0.0";
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.opengis.net/wcs")]
    [System.Xml.Serialization.XmlRootAttribute("Capability", Namespace="http://www.opengis.net/wcs", IsNullable=false)]
    public class WCSCapabilityType {
        
        /// <remarks/>
        public WCSCapabilityTypeRequest Request;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("Format", IsNullable=false)]
        public string[] Exception;
        
        /// <remarks/>
        public System.Xml.XmlElement VendorSpecificCapabilities;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string version;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string updateSequence;
        
        public WCSCapabilityType() {
            this.version = "1.0.0";
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.opengis.net/wcs")]
    [System.Xml.Serialization.XmlRootAttribute("RangeSet", Namespace="http://www.opengis.net/wcs", IsNullable=false)]
    public class RangeSetType : AbstractDescriptionType {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("axisDescription")]
        public axisDescription[] axisDescription;
        
        /// <remarks/>
        public valueEnumType nullValues;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified, DataType="anyURI")]
        public string semantic;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="anyURI")]
        public string refSys;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string refSysLabel;
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.opengis.net/wcs")]
    [System.Xml.Serialization.XmlRootAttribute("AxisDescription", Namespace="http://www.opengis.net/wcs", IsNullable=false)]
    public class AxisDescriptionType : AbstractDescriptionType {
        
        /// <remarks/>
        public AxisDescriptionTypeValues values;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified, DataType="anyURI")]
        public string semantic;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="anyURI")]
        public string refSys;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string refSysLabel;
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.opengis.net/wcs")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.opengis.net/wcs", IsNullable=false)]
    public class GetCoverage {
        
        /// <remarks/>
        public string sourceCoverage;
        
        /// <remarks/>
        public DomainSubsetType domainSubset;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("axisSubset", IsNullable=false)]
        public RangeSubsetTypeAxisSubset[] rangeSubset;
        
        /// <remarks/>
        public InterpolationMethodType interpolationMethod;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool interpolationMethodSpecified;
        
        /// <remarks/>
        public OutputType output;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string service;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string version;
        
        public GetCoverage() {
            this.service = "WCS";
            this.version = "1.0.0";
        }
    }
}
