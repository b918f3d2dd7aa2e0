/*
 * Gives read-only access to one execution iteration of one step in an instance's process XML. The
 * constructor copies the instance XML into its own XmlDocument. It then finds the figure by id and
 * that figure's execution element for the given iteration. Every property and list below reads
 * from those two nodes, so the data is a snapshot taken at construction, and later changes to the
 * instance are not seen.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Xml;
using System.Xml.XPath;


namespace welraLia.valtaLio
{
    public class deStepExecutionInfo
    {
        deInstance m_oInstance;
        XmlElement m_oStepNode;
        XmlElement m_oExecIterNode;
        string m_stepID = "";
        int m_iterationNumber = -1;
        /// <summary>
        /// A private document, loaded once in the constructor, that holds the snapshot.
        /// </summary>
        XmlDocument m_oXmlDoc = new XmlDocument();

        public deStepExecutionInfo(deInstance oInstance, string stepID, int iterationNumber)
        {
            m_oInstance = oInstance;
            m_stepID = stepID;
            m_iterationNumber = iterationNumber;
            
            Hashtable oHashTable=oInstance.getProperties(new string[]{"instanceXML"});
            string xml = oHashTable["INSTANCEXML"].ToString();
            m_oXmlDoc.LoadXml(xml);
            // If no figure has this id, the node is null and the next line throws a
            // NullReferenceException. A missing iteration leaves m_oExecIterNode null, which
            // iterationCount handles, but most other members need it.
            m_oStepNode = (XmlElement)m_oXmlDoc.SelectSingleNode(string.Format("//figure[@id='{0}']", stepID));
            m_oExecIterNode = (XmlElement) m_oStepNode.SelectSingleNode(string.Format("./execution[@iteration='{0}']",iterationNumber));
        }

        /// <summary>
        /// Counts every execution element under the figure, which is all iterations of the step,
        /// not just this one. A figure with iterations 1, 2 and 3 gives 3. It returns 0 when the
        /// requested iteration is missing, even if others exist.
        /// </summary>
        public int iterationCount
        {
            get
            {
                if (m_oExecIterNode == null)
                {
                    return 0;
                }
                return m_oExecIterNode.ParentNode.SelectNodes("./execution").Count;
            }
        }

        public String stepName
        {
            get
            {
                return m_oStepNode.Attributes["name"].Value;
            }
        }

        public String stepType
        {
            get
            {
                return m_oStepNode.Attributes["type"].Value; 
            }
        }

        public string instanceID
        {
            get
            {
                return m_oInstance.instanceID;
            }
        }

        public deInstance instance
        {
            get
            {
                return m_oInstance;
            }
        }

        public string stepID
        {
            get
            {
                return m_stepID;
            }
        }

        public int iterationNumber
        {
            get
            {
                return m_iterationNumber;
            }
        }

        /// <summary>
        /// Parsed from the execution element's id attribute.
        /// </summary>
        public long executionID
        {
            get
            {
                return long.Parse(m_oExecIterNode.Attributes["id"].Value);
            }
        }

        /// <summary>
        /// Variables belong to this iteration. A repeated name keeps the last value seen.
        /// </summary>
        public SortedList<string, string> getVariableList()
        {
            SortedList<string, string> retList = new SortedList<string, string>();
            XmlNodeList oVariableNodes = m_oExecIterNode.SelectNodes("./variables/variable");
            foreach (XmlElement oVariableNode in oVariableNodes)
            {
                retList[oVariableNode.GetAttribute("name")] = oVariableNode.InnerText;
            }
            return retList;
        }

        public SortedList<string, string> getPropertyList()
        {
            SortedList<string, string> retList = new SortedList<string, string>();
            // The leading ../ reads properties from the figure, so every iteration of the step
            // returns the same list.
            XmlNodeList oPropertyNodes = m_oExecIterNode.SelectNodes("../properties/property");
            foreach (XmlElement oPropertyNode in oPropertyNodes)
            {
                retList[oPropertyNode.GetAttribute("name")] = oPropertyNode.InnerText;
            }
            return retList;
        }

        /// <summary>
        /// Only messages keyed logMessage are included, ordered by their index attribute. A
        /// repeated index keeps the last text.
        /// </summary>
        public SortedList<int, string> getMessageList()
        {
            SortedList<int, string> retList = new SortedList<int, string>();
            XmlNodeList oMessageNodes = m_oExecIterNode.SelectNodes("./messages/message[@key='logMessage']");
            foreach (XmlElement oMessageNode in oMessageNodes)
            {
                retList[int.Parse(oMessageNode.GetAttribute("index"))] = oMessageNode.InnerText;
            }
            return retList;
        }

        public String returnValue
        {
            get
            {
                // XmlElement.GetAttribute returns an empty string when the attribute is absent.
                return m_oExecIterNode.GetAttribute("returnValue");
            }
        }

        public String stepExecStatus
        {
            get
            {
                return m_oExecIterNode.GetAttribute("stepExecStatus");
            }

        }

        public String startDateTime
        {
            get
            {
                // Start, end and error texts are stored as keyed message elements, and each reads
                // as "" when its message is absent.
                XmlElement oMessageNode = (XmlElement)m_oExecIterNode.SelectSingleNode("./messages/message[@key='startDateTime']");
                if (oMessageNode != null)
                {
                    return oMessageNode.InnerText;
                }
                return "";
            }
        }

        public String endDateTime
        {
            get
            {
                XmlElement oMessageNode = (XmlElement) m_oExecIterNode.SelectSingleNode("./messages/message[@key='endDateTime']");
                if (oMessageNode != null)
                {
                    return oMessageNode.InnerText;
                }
                return "";
            }
        }

        public String errorMessage
        {
            get
            {
                XmlElement oErrorNode = (XmlElement) m_oExecIterNode.SelectSingleNode("./messages/message[@key='error']");
                if (oErrorNode != null)
                {
                    return oErrorNode.InnerText;
                }
                return "";
            }
        }
    }

}
