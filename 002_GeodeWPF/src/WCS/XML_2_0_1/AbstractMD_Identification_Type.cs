using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace GeodeWPF.WCS.XML_2_0_1
{
    [XmlIncludeAttribute(typeof(MD_ServiceIdentification_Type))]
    [XmlIncludeAttribute(typeof(MD_DataIdentification_Type))]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [SerializableAttribute()]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace="http://www.isotc211.org/2005/gmd")]
    public abstract class AbstractMD_Identification_Type : AbstractObject_Type {
        
        public CI_Citation_PropertyType citation;
        
        public CharacterString_PropertyType @abstract;
        
        public CharacterString_PropertyType purpose;
        
        [XmlElementAttribute("credit")]
        public CharacterString_PropertyType[] credit;
        
        [XmlElementAttribute("status")]
        public MD_ProgressCode_PropertyType[] status;
        
        [XmlElementAttribute("pointOfContact")]
        public CI_ResponsibleParty_PropertyType[] pointOfContact;
        
        [XmlElementAttribute("resourceMaintenance")]
        public MD_MaintenanceInformation_PropertyType[] resourceMaintenance;
        
        [XmlElementAttribute("graphicOverview")]
        public MD_BrowseGraphic_PropertyType[] graphicOverview;
        
        [XmlElementAttribute("resourceFormat")]
        public MD_Format_PropertyType[] resourceFormat;
        
        [XmlElementAttribute("descriptiveKeywords")]
        public MD_Keywords_PropertyType[] descriptiveKeywords;
        
        [XmlElementAttribute("resourceSpecificUsage")]
        public MD_Usage_PropertyType[] resourceSpecificUsage;
        
        [XmlElementAttribute("resourceConstraints")]
        public MD_Constraints_PropertyType[] resourceConstraints;
        
        [XmlElementAttribute("aggregationInfo")]
        public MD_AggregateInformation_PropertyType[] aggregationInfo;
    }
}
