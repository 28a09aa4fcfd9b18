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
    [XmlTypeAttribute(Namespace="http://www.isotc211.org/2005/gco")]
    public class GenericName_PropertyType {
        
        [XmlElementAttribute("LocalName", typeof(CodeType1))]
        [XmlElementAttribute("ScopedName", typeof(CodeType1))]
        [XmlChoiceIdentifierAttribute("ItemElementName")]
        public CodeType1 Item;
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public ItemChoiceType10 ItemElementName;
        
        [XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string nilReason;
    }
}
