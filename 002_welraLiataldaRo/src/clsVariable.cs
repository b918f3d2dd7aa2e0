using System;

using System.Xml;

namespace welraLia.taldaRo
{
    /// <summary>
    /// variable object with name and data value
    /// </summary>
    public class clsVariable
    {
        //---properties
        private string _name = "";

        /// <summary>
        /// The data type is only a name, such as "String", "Number" or "Date"; the value is always
        /// kept as text.
        /// </summary>
        private string _dataType = "";

        private string _varValue = "";
        
        /// <summary>
        /// starting varible constructor
        /// </summary>
        /// <param name="name">name of the variable</param>
        /// <param name="dataType">data type such as String, Number or Date</param>
        /// <param name="varValue">value of variable</param>
        public clsVariable(string name, string dataType, string varValue)
        {
            _name = name;

            _dataType = dataType;

            _varValue = varValue;
        }

        //---getter and setter for all the properties
        public string name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        public string dataType
        {
            get
            {
                return _dataType;
            }
            set
            {
                _dataType = value;
            }
        }

        public string varValue
        {
            get
            {
                return _varValue;
            }
            set
            {
                _varValue = value;
            }
        }
       
        /// <summary>
        /// Output the variable and content to XML
        /// </summary>
        /// <returns></returns>
        public string toXML()
        {
            // Gives one element, e.g. <variable name="total"
            // dataType="Number"><![CDATA[0]]></variable>.
            XmlDocument dom = new XmlDocument();

            //--- do not include newlines or tabs like " < variable"
            dom.LoadXml("<variable/>");

            XmlElement root = dom.DocumentElement;

            // ---  add attributes  <variable name = "" dataType = "" >
            root.SetAttribute("name", _name);

            root.SetAttribute("dataType", _dataType);

            //--- add value as CDATA (escape characters)
            XmlCDataSection oCData = dom.CreateCDataSection(_varValue);

            // The value goes into CDATA so markup characters need no escaping, but a value
            // containing "]]>" makes CreateCDataSection throw.
            root.AppendChild(oCData);

            //--- return outerXML 
            return dom.OuterXml;
        }
    }
}
