using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Xml.Serialization;
using System.IO;

namespace Connect.Client.QueryParser.Configuration
{
    [GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [SerializableAttribute()]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(AnonymousType = true)]
    [XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class PropertyMappingCfg
    {
        private PropertyMappingCfgPropertyMapping[] propertyMappingField;

        [XmlElementAttribute("PropertyMapping")]
        public PropertyMappingCfgPropertyMapping[] PropertyMapping
        {
            get
            {
                return this.propertyMappingField;
            }
            set
            {
                this.propertyMappingField = value;
            }
        }
    }

    [GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [SerializableAttribute()]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(AnonymousType = true)]
    public class PropertyMappingCfgPropertyMapping
    {
        private PropertyMappingCfgPropertyMappingSubstitute[] substituteField;

        private string nameField;

        [XmlElementAttribute("Substitute")]
        public PropertyMappingCfgPropertyMappingSubstitute[] Substitute
        {
            get
            {
                return this.substituteField;
            }
            set
            {
                this.substituteField = value;
            }
        }

        [XmlAttributeAttribute()]
        public string Name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }
    }

    [GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [SerializableAttribute()]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(AnonymousType = true)]
    public class PropertyMappingCfgPropertyMappingSubstitute
    {
        private string nameField;

        [XmlAttributeAttribute()]
        public string Name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }
    }


    internal static class PropertyMappingCfgUtil
    {
        static Dictionary<string, PropertyMapping> s_propToPropertyMapping;

        static PropertyMappingCfgUtil()
        {
            s_propToPropertyMapping = new Dictionary<string, PropertyMapping>();

            PropertyMappingCfg propertyMappingCfg = null;
            // Get Config
            using (Stream configStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Connect.Client.QueryParser.Configuration.PropertyMappingCfg.xml"))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(PropertyMappingCfg));
                propertyMappingCfg = serializer.Deserialize(configStream) as PropertyMappingCfg;
            }

            
            foreach (PropertyMappingCfgPropertyMapping mapping in propertyMappingCfg.PropertyMapping)
            {
                List<string> list = new List<string>(mapping.Substitute.Length);
                foreach (PropertyMappingCfgPropertyMappingSubstitute substitute in mapping.Substitute)
                {
                    list.Add(substitute.Name);
                }
                
                s_propToPropertyMapping.Add(mapping.Name.ToUpperInvariant(), new PropertyMapping { Name = mapping.Name, SubstituteList = list.AsReadOnly() });
            }
        }

        internal static PropertyMapping GetPropertyMapping(string propertyName)
        {
            if (s_propToPropertyMapping.ContainsKey(propertyName.ToUpperInvariant()))
                return s_propToPropertyMapping[propertyName.ToUpperInvariant()];

            return null;
        }
    }

    /// <summary>
    /// OData Property Name mapping tables object class
    /// </summary>
    internal class PropertyMapping
    {

        public string Name { get; set; }

        public System.Collections.ObjectModel.ReadOnlyCollection<string> SubstituteList { get; set; }
        
    }
}
