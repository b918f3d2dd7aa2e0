/*
 * Supports a workflow decision engine that keeps its diagram, configuration and run history as
 * XML. clsArrowHead reads the last segment of a connector line and works out the three points of
 * the arrowhead polygon at the line's end. clsConfig looks up and caches step definitions from the
 * configuration document. clsEngineContext carries the state of a running step: its variables,
 * current figure, iteration, connection string and an optional ambient transaction. It also
 * expands variable tokens in figure properties. clsEval compiles a C# expression at run time
 * against the workflow variables, and clsExecutionIteration reads and writes one execution record
 * in place in the history document.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Data;
using System.Data.SqlClient;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Globalization;
using System.Reflection;
using System.Transactions;
using Microsoft.CSharp;

namespace welraLia.taldaRo
{
    /// <summary>
    /// Computes an arrowhead for a connector line element whose child nodes are its points and
    /// whose parent carries "router" and "trgParentID" attributes.
    /// </summary>
    internal class clsArrowHead
    {
        /// <summary>
        /// Tip of the arrowhead. The constructor sets it to the same point as oEndPoint, so
        /// getCoordinates builds the base points around the tip.
        /// </summary>
        public Point oStartPoint;
        public Point oEndPoint;
        /// <summary>
        /// Which side the line arrives from. It selects where getCoordinates places the two base
        /// points relative to the tip.
        /// </summary>
        public arrowHeadFrom arrowHeadDirection;
        /// <summary>
        /// Router name from the parent element. Only "FanConnectionRouter" switches getCoordinates
        /// to angled heads.
        /// </summary>
        public string arrowType = "";

        private Point _oPicDelta;
        private XmlElement _oLine;

        /// <summary>
        /// Needs at least two point children. With fewer, the object keeps its default points,
        /// direction and an empty arrowType.
        /// </summary>
        public clsArrowHead(XmlElement oLine, Point oPicDelta)
        {
            this._oLine = oLine;
            this._oPicDelta = oPicDelta;

            XmlNodeList oPoints = oLine.ChildNodes;
            int nPoints = oPoints.Count;
            // Returning here happens before the parent attributes are read, so a line with fewer
            // than two points never touches "router" or "trgParentID".
            if (nPoints < 2) return;

            arrowType = oLine.ParentNode.Attributes.GetNamedItem("router").Value;
            // Only the last segment, from the second-to-last point to the last point, decides the
            // direction. Earlier bends in the line are ignored.
            XmlElement oStartLine = (XmlElement)oPoints[nPoints - 2];
            XmlElement oEndLine = (XmlElement)oPoints[nPoints - 1];

            // Both points are read together with the picture offset passed to the constructor, so
            // the head lands in the same shifted frame as the line.
            Point oStart = clsUtil.getPoint(oStartLine.GetAttribute("x"), oStartLine.GetAttribute("y"), oPicDelta);
            Point oEnd = clsUtil.getPoint(oEndLine.GetAttribute("x"), oEndLine.GetAttribute("y"), oPicDelta);

            string parentID = oLine.ParentNode.Attributes["trgParentID"].Value;
            XmlElement oParent = (XmlElement)oLine.OwnerDocument.SelectSingleNode("//figure[@id='" + parentID + "']");

            this.oStartPoint = oEnd;
            this.oEndPoint = oEnd;

            // A vertical segment is named by where it comes from: moving toward larger Y gives
            // north and toward smaller Y gives south. For example, (100,20) to (100,50) gives
            // north.
            if (oStart.X == oEnd.X)
            {
                if (oStart.Y < oEnd.Y) { this.arrowHeadDirection = arrowHeadFrom.north; return; }
                if (oStart.Y > oEnd.Y) { this.arrowHeadDirection = arrowHeadFrom.south; return; }
            }

            // A horizontal segment moving toward larger X comes from the west, and one moving
            // toward smaller X comes from the east.
            if (oStart.Y == oEnd.Y)
            {
                if (oStart.X < oEnd.X) { this.arrowHeadDirection = arrowHeadFrom.west; return; }
                if (oStart.X > oEnd.X) { this.arrowHeadDirection = arrowHeadFrom.east; return; }
            }

            // Diagonal segments are classed by their horizontal movement first, so any rightward
            // or leftward drift wins over vertical movement.
            if (oEnd.X > oStart.X) this.arrowHeadDirection = arrowHeadFrom.west;
            else if (oStart.X > oEnd.X) this.arrowHeadDirection = arrowHeadFrom.east;
            else if (oEnd.X > oStart.Y) this.arrowHeadDirection = arrowHeadFrom.north;
            else if (oStart.Y > oEnd.Y) this.arrowHeadDirection = arrowHeadFrom.south;
        }

        /// <summary>
        /// Returns the three-point arrowhead polygon in the order base, base, tip. For a north head
        /// at tip (100,50) this gives (95,40), (105,40), (100,50): the base sits 10 units back
        /// along the incoming side and 5 units to each side.
        /// </summary>
        public Point[] getCoordinates()
        {
            Point oP1 = new Point();
            Point oP2 = new Point();
            Point oP3 = this.oEndPoint;

            switch (this.arrowHeadDirection)
            {
                case arrowHeadFrom.north:
                    oP1 = new Point(this.oStartPoint.X - 5, this.oStartPoint.Y - 10);
                    oP2 = new Point(this.oStartPoint.X + 5, this.oStartPoint.Y - 10);
                    break;
                case arrowHeadFrom.east:
                    oP1 = new Point(this.oStartPoint.X + 10, this.oStartPoint.Y - 5);
                    oP2 = new Point(this.oStartPoint.X + 10, this.oStartPoint.Y + 5);
                    break;
                case arrowHeadFrom.south:
                    oP1 = new Point(this.oStartPoint.X - 5, this.oStartPoint.Y + 10);
                    oP2 = new Point(this.oStartPoint.X + 5, this.oStartPoint.Y + 10);
                    break;
                case arrowHeadFrom.west:
                    oP1 = new Point(this.oStartPoint.X - 10, this.oStartPoint.Y - 5);
                    oP2 = new Point(this.oStartPoint.X - 10, this.oStartPoint.Y + 5);
                    break;
            }

            Point[] oPoints = new Point[] { oP1, oP2, oP3 };
            // Any router other than the fan router uses the axis-aligned heads above. Fan
            // connectors can arrive at any slope, so their head is rotated to match.
            if (this.arrowType != "FanConnectionRouter") return oPoints;

            XmlNodeList oLines = this._oLine.ChildNodes;
            // The slope is taken from the first point to the last point of the whole line, not
            // from the last segment.
            Point oStart = clsUtil.getPoint(oLines[0].Attributes.GetNamedItem("x").Value, oLines[0].Attributes.GetNamedItem("y").Value);
            Point oEnd = clsUtil.getPoint(oLines[oLines.Count - 1].Attributes.GetNamedItem("x").Value, oLines[oLines.Count - 1].Attributes.GetNamedItem("y").Value);

            // Atan only returns angles between minus and plus half pi, so it loses which way the
            // line runs. The direction cases below restore that by adding or subtracting the
            // offsets.
            double angle = Math.Atan((oEnd.Y - oStart.Y) / (double)(oEnd.X - oStart.X));

            // Each base point lies 11.2 units from the tip, turned 0.45 radians to either side of
            // the line. For tip (100,50) with angle 0 and direction east, P1 rounds to (110,55)
            // and P2 to (110,45), which is close to the straight east head.
            switch (this.arrowHeadDirection)
            {
                case arrowHeadFrom.north:
                case arrowHeadFrom.east:
                    oP1.X = (int)Math.Round(oP3.X + 11.2 * Math.Cos(angle + 0.45));
                    oP1.Y = (int)Math.Round(oP3.Y + 11.2 * Math.Sin(angle + 0.45));
                    oP2.X = (int)Math.Round(oP3.X + 11.2 * Math.Cos(angle - 0.45));
                    oP2.Y = (int)Math.Round(oP3.Y + 11.2 * Math.Sin(angle - 0.45));
                    break;
                case arrowHeadFrom.south:
                case arrowHeadFrom.west:
                    oP1.X = (int)Math.Round(oP3.X - 11.2 * Math.Cos(angle - 0.45));
                    oP1.Y = (int)Math.Round(oP3.Y - 11.2 * Math.Sin(angle - 0.45));
                    oP2.X = (int)Math.Round(oP3.X - 11.2 * Math.Cos(angle + 0.45));
                    oP2.Y = (int)Math.Round(oP3.Y - 11.2 * Math.Sin(angle + 0.45));
                    break;
            }

            // oP1 and oP2 are structs holding copies, so the array must be written again to pick
            // up the rotated values.
            oPoints[0] = oP1;
            oPoints[1] = oP2;
            oPoints[2] = oP3;
            return (oPoints);
        }
    }

    /// <summary>
    ///  Configuration class for the Decision Engine.
    /// </summary>
    public class clsConfig
    {
        private string _connectString = "";
        private XmlDocument _oXMLDoc;
        /// <summary>
        /// Caches step objects by name. A name that is not found is not cached, so repeated misses
        /// query the document again each time.
        /// </summary>
        private Dictionary<string, clsStep> oInternalCache = new Dictionary<string, clsStep>();

        public clsConfig(XmlDocument oXMLConfigFile, string connectionString)
        {
            this._oXMLDoc = oXMLConfigFile;
            this._connectString = connectionString;
        }

        public string connectString { get { return (this._connectString); } }

        /// <summary>
        /// Returns an XML Document containing the configuration file.
        /// </summary>
        public XmlDocument configFile()
        {
            return (this._oXMLDoc);
        }

        /// <summary>
        /// An empty name means the "Start" step. The method returns null when no item element has
        /// that name attribute.
        /// </summary>
        public clsStep getStep(string stepName)
        {
            if (stepName.Length == 0) stepName = "Start";

            if (this.oInternalCache.ContainsKey(stepName))
                return (this.oInternalCache[stepName]);

            // The search covers the whole document, so the first item element anywhere with a
            // matching name is used.
            XmlNode docNode = this._oXMLDoc.SelectSingleNode("//item[@name='" + stepName + "']");
            if (docNode == null) return (null);

            clsStep oStep = new clsStep(docNode);
            this.oInternalCache[stepName] = oStep;

            return (oStep);
        }
    }

    /// <summary>
    /// Encapsulates state information while the Decision Engine is executing.
    /// </summary>
    public class clsEngineContext
    {
        /// <summary>
        /// Variables keyed by name. Being a SortedList, its keys come back in sorted order, which
        /// getProcessedProperty relies on.
        /// </summary>
        private SortedList<string, clsVariable> _oVarDic;
        private clsUIModel _oModel;
        private clsExecutionIteration _oExecIter;
        private clsFigure _oFigure;
        private clsConnection _oConnection;
        private string _instanceID;
        private executionMode _oExecMode;
        private string _connectionString = "";
        /// <summary>
        /// Ambient transaction scope opened by beginTransaction. It is released by endTransaction,
        /// which commits, or by clearTransaction, which does not.
        /// </summary>
        private TransactionScope _oTranScope;
        private bool _bHasTran;

        /// <summary>
        /// Creates a new instance of Engine Context. 
        /// </summary>
        /// <param name="instanceID">Workflow instance ID</param>
        /// <param name="oModel">UI Model</param>
        /// <param name="oExecIter">Execution Iteration</param>
        /// <param name="oFigure">Figure</param>
        /// <param name="oConnection">Connection</param>
        /// <param name="oVarDic">Collection of variables</param>
        /// <param name="oExecMode">Execution Mode</param>
        public clsEngineContext(string instanceID, clsUIModel oModel, clsExecutionIteration oExecIter, clsFigure oFigure, clsConnection oConnection, SortedList<string, clsVariable> oVarDic, string sConnectionString, executionMode oExecMode)
        {
            this._oModel = oModel;
            this._oExecIter = oExecIter;
            this._oFigure = oFigure;
            this._oConnection = oConnection;
            this._oVarDic = oVarDic;
            this._instanceID = instanceID;
            this._connectionString = sConnectionString;
            this._oExecMode = oExecMode;
        }

        /// <summary>
        /// Returns the type of database connection being used.  The connection object transparently adapts to whichever database is being used.
        /// </summary>
        public connectionType getConnectionType()
        {
            // Checks are case-insensitive substring tests run in this order, so the first provider
            // name found wins. A connection string matching none of them is treated as SQL Server.
            if (this._connectionString.ToLower().Contains("mysqlclient")) return connectionType.MYSQL;
            if (this._connectionString.ToLower().Contains("sqloledb")) return connectionType.SQL;
            if (this._connectionString.ToLower().Contains("oraoledb")) return connectionType.ORACLE;
            if (this._connectionString.ToLower().Contains("microsoft.ace")) return connectionType.MSACCESS;

            return connectionType.SQL;
        }

        /// <summary>
        /// Returns the SQL expression for the database's current time, chosen by the provider
        /// detected from the connection string.
        /// </summary>
        public string getDateForDB()
        {
            connectionType connType = this.getConnectionType();

            if (connType == connectionType.SQL) return ("GETDATE()");
            if (connType == connectionType.ORACLE) return ("SYSDATE");
            if (connType == connectionType.MSACCESS) return ("NOW()");
            if (connType == connectionType.MYSQL) return ("NOW()");

            return (String.Format("'{0}'", DateTime.Now.ToString()));
        }

        /// <summary>
        /// Turns a date string into a literal for the detected database. For Oracle and MySQL the
        /// string is parsed with the current culture and written back in year-month-day order, so a
        /// string that cannot be parsed throws there. For SQL Server and Access it is only wrapped
        /// in quotes.
        /// </summary>
        public string getDateForDB(string dateStr)
        {
            connectionType connType = this.getConnectionType();

            if (connType == connectionType.SQL) return (String.Format("'{0}'", dateStr));
            if (connType == connectionType.MSACCESS) return (String.Format("'{0}'", dateStr));
            if (connType == connectionType.ORACLE)
            {
                DateTime testDate = DateTime.Parse(dateStr);
                string convertedStr = testDate.ToString("yyyy-M-dd HH:mm:ss");
                return (String.Format("to_date('{0}', 'YYYY-MM-DD HH24:MI:SS')", convertedStr));
            }
            if (connType == connectionType.MYSQL)
            {
                DateTime testDate = DateTime.Parse(dateStr);
                string convertedStr = testDate.ToString("yyyy-M-dd HH:mm:ss");
                return (String.Format("'{0}'", convertedStr));
            }

            return (String.Format("'{0}'", dateStr));
        }

        /// <summary>
        /// Opens or joins an ambient transaction at read-uncommitted isolation. Connections opened
        /// afterwards on this thread can enlist in it until endTransaction or clearTransaction is
        /// called.
        /// </summary>
        public void beginTransaction()
        {
            TransactionOptions oTransOptions = new TransactionOptions();
            oTransOptions.IsolationLevel = System.Transactions.IsolationLevel.ReadUncommitted;

            this._oTranScope = new TransactionScope(TransactionScopeOption.Required, oTransOptions);
            this._bHasTran = true;
        }

        /// <summary>
        /// Disposes of the transaction and allows work to be saved.
        /// </summary>
        public void endTransaction()
        {
            if (this._oTranScope != null)
            {
                // Complete must come before Dispose. Disposing a TransactionScope that was not
                // completed rolls the work back.
                this._oTranScope.Complete();
                this._oTranScope.Dispose();
            }

            this._bHasTran = false;
        }

        /// <summary>
        /// Disposes of the transaction and doesn't save any changes.
        /// </summary>
        public void clearTransaction()
        {
            // Disposing without calling Complete rolls back the ambient transaction.
            if (this._oTranScope != null) this._oTranScope.Dispose();

            this._bHasTran = false;
        }

        /// <summary>
        /// Returns the execution mode.
        /// </summary>
        public executionMode executionMode
        {
            get { return (this._oExecMode); }
        }

        /// <summary>
        /// Database connection string.
        /// </summary>
        public string connectionString
        {
            get { return (this._connectionString); }
        }

        /// <summary>
        /// Worklfow instance ID.
        /// </summary>
        public string instanceID
        {
            get { return (this._instanceID); }
        }

        /// <summary>
        /// Connection object.
        /// </summary>
        public clsConnection connection
        {
            get { return (this._oConnection); }
            // The setter lets the engine swap the connection on the same context object between
            // steps.
            set { _oConnection = value; }
        }

        /// <summary>
        /// Returns a variable with the supplied name.
        /// </summary>
        /// <param name="variableName">Variable name.</param>
        public clsVariable getVariable(string variableName)
        {
            // Lookup uses the SortedList's comparer, and a missing name returns null rather than
            // throwing.
            if (!this._oVarDic.ContainsKey(variableName)) return null;
            return (this._oVarDic[variableName]);
        }

        /// <summary>
        /// All workflow variables.
        /// </summary>
        public SortedList<string, clsVariable> variables
        {
            get { return (this._oVarDic); }
        }

        /// <summary>
        /// All figure properties.
        /// </summary>
        public Hashtable figureProperties
        {
            // Delegates to the current figure, so these figure members reflect whichever figure
            // was last assigned to the figure property.
            get { return (this._oFigure.getProperties()); }
        }

        /// <summary>
        /// Returns true if the supplied property exists in the figure.
        /// </summary>
        /// <param name="propertyName">Property Name.</param>
        public bool figureHasProperty(string propertyName)
        {
            return (this._oFigure.hasProperty(propertyName));
        }

        /// <summary>
        /// Sets a specified property in the figure.
        /// </summary>
        /// <param name="propertyName">Property Name.</param>
        /// <param name="propertyValue">New property value.</param>
        public void setFigureProperty(string propertyName, string propertyValue)
        {
            this._oFigure.setProperty(propertyName, propertyValue);
        }

        /// <summary>
        /// Gets a figure property.
        /// </summary>
        /// <param name="propertyName">Property Name.</param>
        public string getFigureProperty(string propertyName)
        {
            return (this._oFigure.getProperty(propertyName));
        }

        /// <summary>
        /// Returns a property in the figure with all the variable tokens replaced with their actual values.
        /// </summary>
        /// <param name="propertyName">Property Name.</param>
        public string getProcessedProperty(string propertyName)
        {
            return (this.getProcessedProperty(propertyName, null));
        }

        /// <summary>
        /// Returns a property in the figure with all the variable tokens replaced with their actual values.  Each supplied replacement is applied to the variable values first.
        /// </summary>
        /// <param name="propertyName">Property Name.</param>
        /// <param name="oReplacements">Replacements to apply to the variable values.</param>
        public string getProcessedProperty(string propertyName, Hashtable oReplacements)
        {
            string str = this._oFigure.getProperty(propertyName);
            // A missing, empty or whitespace-only property yields an empty string.
            if (string.IsNullOrWhiteSpace(str)) return ("");

            // The dot is a regex wildcard, so this quick check matches "variable" followed by any
            // character. Text without such a match is returned unchanged.
            if (!Regex.IsMatch(str, @"variable.", RegexOptions.IgnoreCase))
                return (str);

            IList<string> oVarKeys = this._oVarDic.Keys;

            // Walking the keys from last to first handles longer names before their prefixes. With
            // "amount" and "amountTotal", "variable.amountTotal" is replaced first, so the
            // "amount" pass cannot consume part of it.
            for (int i = oVarKeys.Count - 1; i > -1; i--)
            {
                clsVariable oVar = this._oVarDic[oVarKeys[i]];
                string val = oVar.varValue.ToString();

                if (oReplacements != null && oReplacements.Count > 0)
                    foreach (DictionaryEntry oEntry in oReplacements)
                        val = val.Replace(oEntry.Key.ToString(), oEntry.Value.ToString());

                if (Regex.IsMatch(str, @"variable." + oVar.name, RegexOptions.IgnoreCase))
                    str = Regex.Replace(str, @"variable." + oVar.name, val.Replace("$", "$$"), RegexOptions.IgnoreCase);
            }

            return (str);
        }



        /// <summary>
        /// The current figure that is executing.
        /// </summary>
        public clsFigure figure
        {
            // The setter lets the engine move this context to the next figure without building a
            // new one.
            get { return (this._oFigure); }
            set { _oFigure = value; }
        }

        /// <summary>
        /// The current execution iteration that is executing.
        /// </summary>
        public clsExecutionIteration executingIteration
        {
            get { return (this._oExecIter); }
            set { this._oExecIter = value; }
        }

        /// <summary>
        /// The UI model.
        /// </summary>
        public clsUIModel model
        {
            get { return (this._oModel); }
        }
    }

    /// <summary>
    /// Polymorphic expression parser.  Allows for arbitrary C# to be executed during runtime.
    /// </summary>
    public class clsEval
    {
        /// <summary>
        /// Compiles the expression into a fresh in-memory library containing a single EvalCode
        /// method, then runs it by reflection. It returns the expression's boxed value. On a
        /// compile error it returns null and fills sError with the first error.
        /// </summary>
        public static object Eval(string sExpression, SortedList<string, clsVariable> oVars, ref string sError)
        {
            // The "variable." prefixes are stripped so tokens become plain C# identifiers. These
            // match the local variables declared below.
            sExpression = Regex.Replace(sExpression, @"variable.", "", RegexOptions.IgnoreCase);

            CSharpCodeProvider codeProvider = new CSharpCodeProvider();
            CompilerParameters parameters = new CompilerParameters();
            parameters.ReferencedAssemblies.Add("System.dll");
            parameters.CompilerOptions = "/t:library";
            parameters.GenerateInMemory = true;

            StringBuilder sb = new StringBuilder("");
            sb.Append("using System;\n");
            sb.Append("namespace CSCodeEvaler { \n");
            sb.Append("public class CSCodeEvaler { \n");
            sb.Append("public object EvalCode() { \n");

            string sExpressionLC = sExpression.ToLower();
            IList<string> oVarKeys = oVars.Keys;

            // A local is declared only for variables whose name appears, ignoring case, somewhere
            // in the expression. This keeps the generated code small.
            for (int i = oVarKeys.Count - 1; i > -1; i--)
            {
                clsVariable oVar = oVars[oVarKeys[i]];
                if (!sExpressionLC.Contains(oVarKeys[i].ToLower())) continue;

                string sVarVal = oVar.varValue.ToString();

                if (oVar.dataType == "Number")
                {
                    double number = 0;
                    if (Double.TryParse(sVarVal, out number)) sb.Append(String.Format("double {0} = {1}; \n", oVar.name, number.ToString(CultureInfo.InvariantCulture)));
                }
                // The value is emitted as a verbatim string with quotes doubled. A value
                // containing a quote still forms a valid literal.
                if (oVar.dataType == "String") sb.Append(String.Format("string {0} = @\"{1}\"; \n", oVar.name, oVar.varValue.ToString().Replace("\"", "\"\"")));

                if (oVar.dataType == "Date")
                {
                    // The date is only checked here. The generated code parses it again with
                    // DateTime.Parse when EvalCode runs.
                    DateTime date = DateTime.Now;
                    if (DateTime.TryParse(sVarVal, out date))
                        sb.Append(String.Format("DateTime {0} = DateTime.Parse(@\"{1}\"); \n", oVar.name, sVarVal.Replace("\"", "\"\"")));
                }
            }

            // For example, "variable.total > 10" with Number total 12 becomes "double total = 12;"
            // followed by "return(total > 10);", and that evaluates to true.
            sb.Append("return(" + sExpression + "); \n");
            sb.Append("} \n");
            sb.Append("} \n");
            sb.Append("} \n");

            CompilerResults results = codeProvider.CompileAssemblyFromSource(parameters, sb.ToString());

            // Only the first compiler error is reported, even when there are several.
            if (results.Errors.Count > 0)
            {
                sError = String.Format("Error ({0}) evaluating: {1}", results.Errors[0].ErrorText, sExpression);
                return null;
            }

            Assembly compiledAssembly = results.CompiledAssembly;
            // The names here must match the namespace and class written into the generated source
            // above.
            object evaluator = compiledAssembly.CreateInstance("CSCodeEvaler.CSCodeEvaler");
            Type evaluatorType = evaluator.GetType();
            MethodInfo evalMethod = evaluatorType.GetMethod("EvalCode");

            object result = evalMethod.Invoke(evaluator, null);
            return (result);
        }
    }

    /// <summary>
    /// Contains an execution iteration.
    /// </summary>
    public class clsExecutionIteration
    {
        /// <summary>
        /// The execution element being wrapped. Every getter and setter reads or writes it directly
        /// in the shared document, so changes show up in the document straight away.
        /// </summary>
        private XmlElement _oIteration;
        private XmlDocument _ownerDoc;

        public clsExecutionIteration(XmlElement oIteration)
        {
            this._oIteration = oIteration;
            this._ownerDoc = oIteration.OwnerDocument;
        }

        /// <summary>
        /// The execution element is nested inside its figure element, so the figure is taken from
        /// the parent.
        /// </summary>
        public clsFigure getFigure()
        {
            return (new clsFigure(this._oIteration.ParentNode as XmlElement));
        }

        /// <summary>
        /// Neighbours are found by id minus one or plus one anywhere in the document. Null means no
        /// such execution exists, or for previous, that the id would be negative.
        /// </summary>
        public clsExecutionIteration getPreviousExecutionIteration()
        {
            int prevIteration = this.id() - 1;
            if (prevIteration < 0) return (null);

            XmlElement oPrevIter = this._ownerDoc.SelectSingleNode(String.Format("//execution[@id='{0}']", prevIteration)) as XmlElement;
            if (oPrevIter == null) return (null);

            return (new clsExecutionIteration(oPrevIter));
        }

        public clsExecutionIteration getNextExecutionIteration()
        {
            int nextIteration = this.id() + 1;

            XmlElement oNextIter = this._ownerDoc.SelectSingleNode(String.Format("//execution[@id='{0}']", nextIteration)) as XmlElement;
            if (oNextIter == null) return (null);

            return (new clsExecutionIteration(oNextIter));
        }

        public int id()
        {
            // Throws if the "id" attribute is missing or not an integer, and so do the neighbour
            // lookups that call this.
            return (int.Parse(this._oIteration.GetAttribute("id")));
        }

        public int iterationNumber()
        {
            return (int.Parse(this._oIteration.GetAttribute("iteration")));
        }

        public string returnValue
        {
            get { return (this._oIteration.GetAttribute("returnValue")); }
            set { this._oIteration.SetAttribute("returnValue", value); }
        }

        public void setProperty(string propertyName, string propertyValue)
        {
            this._oIteration.SetAttribute(propertyName, propertyValue);
        }

        public string getProperty(string propertyName)
        {
            return (this._oIteration.GetAttribute(propertyName));
        }

        /// <summary>
        /// Adds a message under a key, or replaces the text of an existing one. Apostrophes are
        /// removed from the text. The iteration must already contain a messages child.
        /// </summary>
        public void addMessage(string msgKey, string msgValue)
        {
            msgValue = msgValue.Replace("'", "");

            XmlNode oMessages = this._oIteration.SelectSingleNode("./messages");
            XmlElement oExec = (XmlElement)this._oIteration.SelectSingleNode(String.Format("./messages/message[@key='{0}']", msgKey));
            // A new message gets index count plus one, so the first is "1". A replaced message
            // keeps its old index, because RemoveAll also drops its attributes.
            string sIndex = (oMessages.ChildNodes.Count + 1).ToString();
            if (oExec == null)
                oExec = this._ownerDoc.CreateElement("message");
            else { sIndex = oExec.GetAttribute("index"); oExec.RemoveAll(); }

            XmlCDataSection oCDATA = this._ownerDoc.CreateCDataSection(msgValue);
            oExec.AppendChild(oCDATA);
            oExec.SetAttribute("key", msgKey);
            oExec.SetAttribute("index", sIndex);

            // Appending a node that is already in the list moves it, so a replaced message ends up
            // last while keeping its index.
            oMessages.AppendChild(oExec);
        }

        /// <summary>
        /// Sets an attribute on a named child of the iteration, creating the child when it is
        /// missing.
        /// </summary>
        public void addChildProperty(string childName, string propertyName, string propertyValue)
        {
            XmlNode oChild = this._oIteration.SelectSingleNode("./" + childName);
            if (oChild == null)
            {
                oChild = this._ownerDoc.CreateElement(childName);
                this._oIteration.AppendChild(oChild);
            }

            ((XmlElement)oChild).SetAttribute(propertyName, propertyValue);
        }

        /// <summary>
        /// Creates or overwrites one variable value. A variables child must already exist when the
        /// variable is new.
        /// </summary>
        public void updateVariable(string variableName, string variableValue)
        {
            XmlNode oVariableElem = this._oIteration.SelectSingleNode("./variables/variable[@name='" + variableName + "']");
            if (oVariableElem == null)
            {
                XmlNode oVariables = this._oIteration.SelectSingleNode("./variables");
                oVariableElem = this._ownerDoc.CreateElement("variable");
                oVariables.AppendChild(oVariableElem);
            }

            ((XmlElement)oVariableElem).SetAttribute("name", variableName);
            oVariableElem.InnerText = variableValue;
        }

        /// <summary>
        /// Writes each variable's value into the iteration, adding entries for new names. Entries
        /// whose names are absent from the list are left untouched.
        /// </summary>
        public void updateVariables(SortedList<string, clsVariable> oVarsDic)
        {
            if (oVarsDic == null) return;

            XmlNode oVarsElem = this._oIteration.SelectSingleNode("./variables");

            foreach (KeyValuePair<string, clsVariable> oItem in oVarsDic)
            {
                clsVariable oVar = oItem.Value;

                XmlElement oVariableElem = (XmlElement)this._oIteration.SelectSingleNode("./variables/variable[@name='" + oVar.name + "']");
                if (oVariableElem == null)
                {
                    oVariableElem = this._ownerDoc.CreateElement("variable");
                    oVarsElem.AppendChild(oVariableElem);
                    oVariableElem.SetAttribute("name", oVar.name);
                }
                // InnerText replaces any existing children with a single text node holding the
                // value.
                oVariableElem.InnerText = oVar.varValue;
            }
        }
    }
}
