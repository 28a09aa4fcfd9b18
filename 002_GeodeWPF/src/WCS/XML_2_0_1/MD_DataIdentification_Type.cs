using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace GeodeWPF.WCS.XML_2_0_1
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [SerializableAttribute()]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace="http://www.isotc211.org/2005/gmd")]
    public class MD_DataIdentification_Type : AbstractMD_Identification_Type {
        
        [XmlElementAttribute("spatialRepresentationType")]
        public MD_SpatialRepresentationTypeCode_PropertyType[] spatialRepresentationType;
        
        [XmlElementAttribute("spatialResolution")]
        public MD_Resolution_PropertyType[] spatialResolution;
        
        [XmlElementAttribute("language")]
        public CharacterString_PropertyType[] language;
        
        [XmlElementAttribute("characterSet")]
        public MD_CharacterSetCode_PropertyType[] characterSet;
        
        [XmlElementAttribute("topicCategory")]
        public MD_TopicCategoryCode_PropertyType[] topicCategory;
        
        public CharacterString_PropertyType environmentDescription;
        
        [XmlElementAttribute("extent")]
        public EX_Extent_PropertyType[] extent;
        
        public CharacterString_PropertyType supplementalInformation;
    }
}
