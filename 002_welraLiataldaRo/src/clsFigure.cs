/*
 * Wraps one figure element of an XML workflow document and reads and writes its attributes, its
 * properties list and its execution children in place in the shared document. Connections are not
 * stored under the figure. They are found by searching the whole owner document for connection
 * elements whose srcParentID or trgParentID equals this figure's id attribute. Execution
 * iterations are numbered execution children: getNextExecutionIteration reuses a waiting one or
 * appends the next number, and getIteration, getWaitIteration and removeIteration look them up by
 * attribute.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using System.Collections;
using System.Drawing;

namespace welraLia.taldaRo
{
    public class clsFigure
    {
        /// <summary>
        /// The wrapped element, edited directly, so every setter's change shows at once in the
        /// owner document and in any other wrapper of the same element.
        /// </summary>
        private XmlElement _oFigureNode;

        /*Copy method */
        public clsFigure clone() {
            // The deep copy includes properties and execution children. The fresh id is set after
            // wrapping, and the wrapper shares the element, so the copy sees it; keeping the old
            // id would make connection searches by id match the original's links.
            XmlElement newFigureNode = (XmlElement) this._oFigureNode.CloneNode(true);
            clsFigure figurecopy = new clsFigure(newFigureNode);
            newFigureNode.SetAttribute("id", Guid.NewGuid().ToString());
            return figurecopy;
        }

      

        public clsFigure(XmlElement oFigureNode)
        {
            _oFigureNode = oFigureNode;
        }
        public bool removeIteration(clsExecutionIteration oIteration)
        {
            // Matches the execution child by its id attribute; only the first match is removed,
            // and false means nothing matched.
            string sXPath = string.Format("./execution[@id='{0}']", oIteration.id());
            XmlElement executionNode = _oFigureNode.SelectSingleNode(sXPath) as XmlElement;
            if (executionNode == null)
            {
                return false;
            }
            _oFigureNode.RemoveChild(executionNode);
            return true;
        }

        public string getWaitIteration()
        {
            // Takes the first execution whose stepExecStatus is wait and returns its iteration
            // attribute text, or an empty string when none waits.
            XmlElement executionNode = _oFigureNode.SelectSingleNode("./execution[@stepExecStatus='wait']") as XmlElement;
            if (executionNode == null)
            {
                return "";
            }
            string exNo = executionNode.Attributes["iteration"].Value;
            
            return exNo;
        }

        public bool moveFigure(moveDirection oDirection, int iLength)
        {
            Point oPoint = this.location;
            // Y grows downward here: from (10,20), north by 5 gives (10,15) and west by 5 gives
            // (5,20); none changes nothing, yet true is still returned.
            if (oDirection == moveDirection.north)
            {
                oPoint.Y -= iLength;
            }
            if (oDirection == moveDirection.east)
            {
                oPoint.X += iLength;
            }
            if (oDirection == moveDirection.south)
            {
                oPoint.Y += iLength;
            }
            if (oDirection == moveDirection.west)
            {
                oPoint.X -= iLength;
            }
            this.location = oPoint;
            return true;
        }

        public string id
        {
            get { return _oFigureNode.GetAttribute("id"); }
            set { _oFigureNode.SetAttribute("id", value); }
        }

        public Point location
        {
            // The point is kept as separate x and y attributes; the setter writes both as integer
            // text.
            get { return clsUtil.getPoint(_oFigureNode.GetAttribute("x"), _oFigureNode.GetAttribute("y")); }
            set
            {
                _oFigureNode.SetAttribute("x", value.X.ToString());
                _oFigureNode.SetAttribute("y", value.Y.ToString());
            }
        }

        public string name
        {
            get { return _oFigureNode.GetAttribute("name"); }
            set { _oFigureNode.SetAttribute("name", value); }
        }

        public string type
        {
            get { return _oFigureNode.GetAttribute("type"); }
            set { _oFigureNode.SetAttribute("type", value); }
        }

        public XmlElement figureNode
        {
            get { return _oFigureNode; }
            // Replacing the element makes every later call act on the new element.
            set { _oFigureNode = value; }
        }

        public clsExecutionIteration getIteration(int iterationNumber) {
            // The number becomes an attribute string match, so 3 finds iteration='3'; null when no
            // such child exists.
            XmlElement oIterationNode = (XmlElement) _oFigureNode.SelectSingleNode(string.Format("./execution[@iteration='{0}']", iterationNumber));
            if (oIterationNode == null) { return null; }
            return new clsExecutionIteration(oIterationNode);
        }

        public void setProperty(string propName, string propValue)
        {
            // Reuses the first property with this name, else creates it, adding a properties
            // element only when none exists.
            XmlElement oProperty = (XmlElement)_oFigureNode.SelectSingleNode(string.Format("./properties/property[@name='{0}']", propName));
            if (oProperty == null)
            {
                // A missing properties element is added first.
                XmlElement oProperties = (XmlElement)_oFigureNode.SelectSingleNode("./properties");
                if (oProperties == null)
                {
                    oProperties = _oFigureNode.OwnerDocument.CreateElement("properties");
                    _oFigureNode.AppendChild(oProperties);
                }
                oProperty = _oFigureNode.OwnerDocument.CreateElement("property");
                oProperties.AppendChild(oProperty);
                oProperty.SetAttribute("name", propName);
            }
            // The value is stored as text, as getProperty reads it.
            oProperty.InnerText = propValue;
        }

        public bool hasExecutionIteration()
        {
            // True when any execution child exists, whatever its status.
            XmlElement oExecutionNode = (XmlElement)_oFigureNode.SelectSingleNode("./execution");
            return !(oExecutionNode == null);
        }
        /// <summary>
        /// Returns an execution iteration from an execution node.  If there is a wait status
        /// execution node present it returns the wait status node  else creates a new
        /// execution iteration and appends it to the figure node.
        /// </summary>
        public clsExecutionIteration getNextExecutionIteration()
        {
            // A waiting iteration is handed back as is, without adding variables or messages.
            XmlElement oExecutionNode =(XmlElement) _oFigureNode.SelectSingleNode("./execution[@stepExecStatus='wait']");
            if (oExecutionNode != null) { return new clsExecutionIteration(oExecutionNode); }
            XmlNodeList oExecList = _oFigureNode.SelectNodes("./execution");
            int nextIteration = 1;
            if (oExecList.Count > 0)
            {
                // nextIteration becomes the largest iteration number, but never below 1, plus one:
                // with iterations 1 and 3 it is 4; with only 0 it is 2; with none it stays 1.
                foreach (XmlElement exNode in oExecList)
                {
                    int x = Int32.Parse(exNode.Attributes["iteration"].Value);
                    if (x > nextIteration) { nextIteration = x; }
                }
                nextIteration = nextIteration + 1;
                oExecutionNode = (XmlElement) _oFigureNode.SelectSingleNode("./execution[@iteration='" + nextIteration.ToString() + "']");
            }
            // A new execution element is created when no child has the chosen number.
            if (oExecutionNode == null) { oExecutionNode = _oFigureNode.OwnerDocument.CreateElement("execution"); }
            _oFigureNode.AppendChild(oExecutionNode);
            oExecutionNode.SetAttribute("iteration", nextIteration.ToString());
            
            // Each call appends fresh variables and messages children to the chosen execution
            // element.
            XmlNode oVariables = _oFigureNode.OwnerDocument.CreateElement("variables");
            oExecutionNode.AppendChild(oVariables);

            XmlNode oMessages = _oFigureNode.OwnerDocument.CreateElement("messages");
            oExecutionNode.AppendChild(oMessages);
            
            return new clsExecutionIteration(oExecutionNode);
        }

        /// <summary>
        /// Retrieves all inComming connections for a figure
        /// based on the xml file
        /// </summary>
        public List<clsConnection> getInComingConnections()
        {
            // Searches the whole document, not just this figure, with the id placed inside a
            // quoted XPath literal.
            XmlNodeList xmlConnections = this._oFigureNode.OwnerDocument.SelectNodes("//connection[@trgParentID='" + id + "']");
            List<clsConnection> connectionList = new List<clsConnection>();
            int xmlConnectionsCount = xmlConnections.Count;
            for (int intIndex = 0; intIndex < xmlConnectionsCount; intIndex++)
            {
                XmlElement xelConnection = xmlConnections[intIndex] as XmlElement;
                clsConnection connectionObj = new clsConnection(xelConnection);
                connectionList.Add(connectionObj);
            }
            return connectionList;
        }
        public clsConnection getExecutedConnection(clsFigure oTrgFigure)
        {
            // Returns the first connection in document order from this figure to the target, or
            // null when they are not linked.
            string sXPath = "//connection[@srcParentID='" + id + "' and @trgParentID='" + oTrgFigure.id + "']";
            XmlElement connectionNode = _oFigureNode.OwnerDocument.SelectSingleNode(sXPath) as XmlElement;
            if (connectionNode == null)
            {
                return null;
            }
            return new clsConnection(connectionNode);
        }

        public List<clsConnection> getOutGoingConnections()
        {
            XmlNodeList xmlConnections = this._oFigureNode.OwnerDocument.SelectNodes("//connection[@srcParentID='" + id + "']");
            List<clsConnection> oConnectionList = new List<clsConnection>();
            List<string> trgList = new List<string>();
            int xmlConnectionsCount = xmlConnections.Count;
            for (int intIndex = 0; intIndex < xmlConnectionsCount; intIndex++)
            {
                XmlElement xelConnection = xmlConnections[intIndex] as XmlElement;
                clsConnection connectionObj = new clsConnection(xelConnection);
                // Connections with the same label text followed by target id count as one, and
                // only the first in document order is kept: two connections labelled ok to figure
                // B give a single entry.
                string sLinkKey = connectionObj.getLabel() + connectionObj.getTargetFigure().id;
                if (!trgList.Contains(sLinkKey))
                {
                    oConnectionList.Add(connectionObj);
                    trgList.Add(sLinkKey);
                }
            }
            return oConnectionList;
        }

        public bool getOutGoingConnectionHasReturnValue(string sReturnValue)
        {
            XmlNodeList xmlConnections = this._oFigureNode.OwnerDocument.SelectNodes("//connection[@srcParentID='" + id + "']");
            foreach (XmlElement xelConnection in xmlConnections)
            {
                string strLabel = xelConnection.GetAttribute("label");
                // Each label is used as a case-insensitive regular expression pattern and is not
                // anchored, so label ok matches return value NOT OK and an empty label matches any
                // value; the first match returns true.
                if (System.Text.RegularExpressions.Regex.IsMatch(sReturnValue, strLabel, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        public bool allInComingConnectionsProcessingCompleted(int iteration,clsConnection oCurrentConnection)
        {
            // Only synchronize figures wait. For them the result is true only if every incoming
            // connection other than the one just taken, as compared with !=, reports processed for
            // this iteration; with no other incoming connections it is true.
            if (this.type != "synchronize") { return true; }
            bool isProcessed = true;
            List<clsConnection> inConnList = this.getInComingConnections();
            foreach (clsConnection oConn in inConnList)
            {
                if (oConn != oCurrentConnection)
                {
                    isProcessed = isProcessed && oConn.isProcessed(iteration);
                }
            }
            return isProcessed;
        }

        public string getProperty(string propertyName)
        {
            string sXPath = string.Format("./properties/property[@name='{0}']", propertyName);
            XmlElement propNode = _oFigureNode.SelectSingleNode(sXPath) as XmlElement;
            if (propNode == null)
            {
                // A missing property and an empty value both give an empty string; hasProperty
                // tells them apart.
                return "";
            }
            return propNode.InnerText;
        }

        public bool hasProperty(string propertyName)
        {
            XmlElement propNode = (XmlElement)_oFigureNode.SelectSingleNode(string.Format("./properties/property[@name='{0}']", propertyName));
            return !(propNode == null);
        }

        /// <summary>
        /// Creates a has table out of the properties list for a figure
        /// to be used in the executor to prepare the xml document
        /// to send for the activities
        /// </summary>
        public Hashtable getProperties()
        {
            Hashtable properties = new Hashtable();
            // Reads only the first properties element; a repeated name overwrites the earlier
            // value, so the last one wins.
            XmlElement propertiesNode = (XmlElement)_oFigureNode.SelectSingleNode("./properties");
            if (propertiesNode != null)
            {
                foreach (XmlElement propertyNode in propertiesNode.ChildNodes)
                {
                    properties[propertyNode.GetAttribute("name")] = propertyNode.InnerText;

                }
            }
            return properties;
        }

        public enum moveDirection
        {
            /// <summary>
            /// none is the first member and so the default value; moveFigure leaves the location
            /// unchanged for it.
            /// </summary>
            none,
            north,
            east,
            south,
            west
        }
    }
}
