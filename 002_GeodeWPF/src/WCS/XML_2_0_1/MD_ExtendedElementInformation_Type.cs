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
    public class MD_ExtendedElementInformation_Type : AbstractObject_Type {
        
        public CharacterString_PropertyType name;
        
        public CharacterString_PropertyType shortName;
        
        public Integer_PropertyType domainCode;
        
        public CharacterString_PropertyType definition;
        
        public MD_ObligationCode_PropertyType obligation;
        
        public CharacterString_PropertyType condition;
        
        public MD_DatatypeCode_PropertyType dataType;
        
        public CharacterString_PropertyType maximumOccurrence;
        
        public CharacterString_PropertyType domainValue;
        
        [XmlElementAttribute("parentEntity")]
        public CharacterString_PropertyType[] parentEntity;
        
        public CharacterString_PropertyType rule;
        
        [XmlElementAttribute("rationale")]
        public CharacterString_PropertyType[] rationale;
        
        [XmlElementAttribute("source")]
        public CI_ResponsibleParty_PropertyType[] source;
    }
}
