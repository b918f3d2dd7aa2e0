/*
 * Read-only wrapper over a step definition node from the configuration. Each property reads a
 * named attribute every time it is accessed, and the engine uses `namespace` and `DLL` to load the
 * step's type. A missing attribute makes its property throw.
 */
using System.Collections;

using System.Xml;

namespace welraLia.taldaRo
{
    /// <summary>
    /// wrapper for clsStep object
    /// </summary>
    public class clsStep
    {
        /// <summary>
        /// The node is kept as given; changes to it show in later reads.
        /// </summary>
        private XmlNode _oNode;

        public clsStep(XmlNode oItem)
        {
            _oNode = oItem;
        }

        public string name
        {
            get
            {
                return _oNode.Attributes["name"].Value;
            }
        }

        public string label
        {
            get
            {
                return _oNode.Attributes["label"].Value;
            }
        }

        public string image
        {
            get
            {
                return _oNode.Attributes["image"].Value;
            }
        }

        /// <summary>
        /// Prefixed with @ because namespace is a C# keyword.
        /// </summary>
        public string @namespace 
        {
            get
            {
                return _oNode.Attributes["namespace"].Value;
            }
        }

        public string DLL
        {
            get
            {
                return _oNode.Attributes["DLL"].Value;
            }
        }

        /// <summary>
        /// Maps the name attribute of each ./returns/return child to its inner text. A repeated
        /// name keeps its last text, and a node with no returns gives an empty table.
        /// </summary>
        public Hashtable returnValues()
        {
            Hashtable oRetVals = new Hashtable();

            XmlNodeList oItems = _oNode.SelectNodes("./returns/return");

            foreach (XmlNode item in oItems)
            {
                oRetVals[item.Attributes["name"].Value] = item.InnerText;
            }

            return oRetVals;
        }
    }
}
