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
    public class MD_MaintenanceInformation_Type : AbstractObject_Type {
        
        public MD_MaintenanceFrequencyCode_PropertyType maintenanceAndUpdateFrequency;
        
        public Date_PropertyType dateOfNextUpdate;
        
        public TM_PeriodDuration_PropertyType userDefinedMaintenanceFrequency;
        
        [XmlElementAttribute("updateScope")]
        public MD_ScopeCode_PropertyType[] updateScope;
        
        [XmlElementAttribute("updateScopeDescription")]
        public MD_ScopeDescription_PropertyType[] updateScopeDescription;
        
        [XmlElementAttribute("maintenanceNote")]
        public CharacterString_PropertyType[] maintenanceNote;
        
        [XmlElementAttribute("contact")]
        public CI_ResponsibleParty_PropertyType[] contact;
    }
}
