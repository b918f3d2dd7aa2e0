using System;
using System.Xml;

namespace welraLia.taldaRo
{
    /// <summary>
    /// One link of the process model: a connection element with srcParentID, trgParentID, label
    /// and router, its properties, the points of its line and one execution child per run of its
    /// source figure.
    /// </summary>
    public class clsConnection
    {
        private XmlElement _oConnectionNode;

        public clsConnection(XmlElement oConnectionNode)
        {
            _oConnectionNode = oConnectionNode;
        }

        internal XmlElement connectionNode
        {
            get { return _oConnectionNode; }
        }

        public string srcParentID
        {
            get { return _oConnectionNode.GetAttribute("srcParentID"); }
            set { _oConnectionNode.SetAttribute("srcParentID", value); }
        }

        public string trgParentID
        {
            get { return _oConnectionNode.GetAttribute("trgParentID"); }
            set { _oConnectionNode.SetAttribute("trgParentID", value); }
        }

        public clsFigure getSourceFigure()
        {
            return getFigure(srcParentID);
        }

        public clsFigure getTargetFigure()
        {
            return getFigure(trgParentID);
        }

        private clsFigure getFigure(string figureID)
        {
            XmlElement oFigureNode = _oConnectionNode.OwnerDocument.SelectSingleNode(string.Format("//figure[@id='{0}']", figureID)) as XmlElement;
            if (oFigureNode == null) { return null; }
            return new clsFigure(oFigureNode);
        }

        /// <summary>
        /// The text of properties/property[@name], or "" when the connection has no such property.
        /// </summary>
        public string getProperty(string propertyName)
        {
            XmlElement oProperty = _oConnectionNode.SelectSingleNode(string.Format("./properties/property[@name='{0}']", propertyName)) as XmlElement;
            if (oProperty == null) { return ""; }
            return oProperty.InnerText;
        }

        public string getLabel()
        {
            return _oConnectionNode.GetAttribute("label");
        }

        /// <summary>
        /// A deep copy in the same document with no parent yet; the model adds it with addConnection.
        /// </summary>
        public clsConnection clone()
        {
            return new clsConnection((XmlElement)_oConnectionNode.CloneNode(true));
        }

        /// <summary>
        /// Appends a new execution child numbered one past the highest iteration, so the link's
        /// iterations follow the runs of its source figure.
        /// </summary>
        public clsExecutionIteration getNextExecutionIteration()
        {
            int nextIteration = 1;
            foreach (XmlElement oExecNode in _oConnectionNode.SelectNodes("./execution"))
            {
                int iteration = Int32.Parse(oExecNode.GetAttribute("iteration"));
                if (iteration >= nextIteration) { nextIteration = iteration + 1; }
            }

            XmlElement oExecutionNode = _oConnectionNode.OwnerDocument.CreateElement("execution");
            oExecutionNode.SetAttribute("iteration", nextIteration.ToString());
            _oConnectionNode.AppendChild(oExecutionNode);

            return new clsExecutionIteration(oExecutionNode);
        }

        /// <summary>
        /// True when the link was taken in the given iteration.
        /// </summary>
        public bool isProcessed(int iteration)
        {
            return _oConnectionNode.SelectSingleNode(string.Format("./execution[@iteration='{0}' and @processed='1']", iteration)) != null;
        }

        public bool removeIteration(int iteration)
        {
            XmlElement oExecutionNode = _oConnectionNode.SelectSingleNode(string.Format("./execution[@iteration='{0}']", iteration)) as XmlElement;
            if (oExecutionNode == null) { return false; }
            _oConnectionNode.RemoveChild(oExecutionNode);
            return true;
        }
    }
}
