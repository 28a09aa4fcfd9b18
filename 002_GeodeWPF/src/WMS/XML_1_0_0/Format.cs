namespace GeodeWPF.WMS.XML_1_0_0 {
    using System.Xml.Serialization;


    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.18020")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(IsNullable=false)]
    public partial class Format {
        
        private object[] itemsField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("BLANK", typeof(BLANK))]
        [System.Xml.Serialization.XmlElementAttribute("GIF", typeof(GIF))]
        [System.Xml.Serialization.XmlElementAttribute("GML.1", typeof(GML1))]
        [System.Xml.Serialization.XmlElementAttribute("GML.2", typeof(GML2))]
        [System.Xml.Serialization.XmlElementAttribute("GML.3", typeof(GML3))]
        [System.Xml.Serialization.XmlElementAttribute("GeoTIFF", typeof(GeoTIFF))]
        [System.Xml.Serialization.XmlElementAttribute("INIMAGE", typeof(INIMAGE))]
        [System.Xml.Serialization.XmlElementAttribute("JPEG", typeof(JPEG))]
        [System.Xml.Serialization.XmlElementAttribute("MIME", typeof(MIME))]
        [System.Xml.Serialization.XmlElementAttribute("PNG", typeof(PNG))]
        [System.Xml.Serialization.XmlElementAttribute("PPM", typeof(PPM))]
        [System.Xml.Serialization.XmlElementAttribute("SVG", typeof(SVG))]
        [System.Xml.Serialization.XmlElementAttribute("TIFF", typeof(TIFF))]
        [System.Xml.Serialization.XmlElementAttribute("WBMP", typeof(WBMP))]
        [System.Xml.Serialization.XmlElementAttribute("WMS_XML", typeof(WMS_XML))]
        [System.Xml.Serialization.XmlElementAttribute("WebCGM", typeof(WebCGM))]
        public object[] Items {
            get {
                return this.itemsField;
            }
            set {
                this.itemsField = value;
            }
        }
    }

}
