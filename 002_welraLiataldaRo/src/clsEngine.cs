/*
 * Runs one workflow instance. It loads a model from instance XML, then walks its figures along
 * outgoing connections and calls each step's `execute` method, which it loads by reflection from
 * the DLL configured for the figure's type. processFromStart seeds the variables and expands
 * dynamic sub-workflow figures before it runs the start figure's branches. processFromFigure
 * resumes from a given figure using a result value, and completeWaitingStep marks a waiting
 * iteration done. processFigure recurses depth-first through each connection whose link matches
 * the step's return value, is blank, or is an `eval:` expression that comes out true. After each
 * step the shared variable list is written back to the model's master variables. The model status
 * ends as error, sleeping while any wait step remains, or finish.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using System.Reflection;
using System.IO;

namespace welraLia.taldaRo
{
    public class clsEngine
    {
        /// <summary>
        /// Created and loaded in the constructor; every processing method reads and changes this
        /// one model.
        /// </summary>
        private clsUIModel _oModel;

        /// <summary>
        /// Passed into every clsEngineContext that this engine creates.
        /// </summary>
        private executionMode _oExecMode;
        private clsConfig _oConfig;
        private string _instanceID;
        
        //cache methods associated to a dll to avoid multiple performance impacts   
        Dictionary<string, object> oDLLCache = new Dictionary<string, object>();     

        /// <summary>
        /// Keyed by step namespace, like oDLLCache; the cached path in processFigure needs the key
        /// in both. One step instance is reused for every figure whose step shares that namespace.
        /// </summary>
        Dictionary<string, MethodInfo> oMethodCache = new Dictionary<string, MethodInfo>();

        /// <summary>
        /// The model is built with the config and filled from instanceXML before anything else can
        /// run. The instance ID is later copied onto the model as modelID by processFromStart.
        /// </summary>
        public clsEngine(string instanceXML, clsConfig oConfig, string instanceID)
        {
            _oModel = new clsUIModel(oConfig);
            
            _oModel.loadModelXML(instanceXML);

            _oConfig = oConfig;

            _instanceID = instanceID;
        }

        public executionMode executionMode
        {
            get
            {
                return _oExecMode;
            }
            set
            {
                _oExecMode = value;
            }
        }

        public string instanceID
        {
            get
            {
                return _instanceID;
            }
        }

        /// <summary>
        /// Finds the figure by ID and the iteration by number, marks it complete, stores the return
        /// value and logs endDateTime. It does not follow any connections, and it always returns
        /// true.
        /// </summary>
        public bool completeWaitingStep(string stepID, int iteration, string stepReturnValue)
        {          
            
            clsFigure oFigure = getUIModel().getFigure(stepID);
            
            clsExecutionIteration oExecIteration = oFigure.getIteration(iteration);

            oExecIteration.setProperty("stepExecStatus", stepState.complete.ToString());

            oExecIteration.returnValue = stepReturnValue;

            oExecIteration.addMessage("endDateTime", DateTime.Now.ToString());

            return true;
        }

        public bool processFromFigure(clsFigure oCurrentFigure, string resultValue)
        {
            
            // Trimmed here so that " Yes " still matches a link of "yes". A null resultValue
            // throws at this point.
            resultValue = resultValue.Trim();
            
            _oModel.status = executionStatus.executing;
            
            //---get all master variables
            SortedList<string,clsVariable> oVarsDic =  _oModel.getMasterVariables();

            //---loop through each connection
            List<clsConnection> oOutGoingConnections = oCurrentFigure.getOutGoingConnections();
            // The connection count is read once, before any branch runs.
            int connCount = oOutGoingConnections.Count;
            
            // Any value set in the loop is replaced further down by a model-wide wait check.
            bool isWaiting = false;

            bool hasError = false;

            for (int i = 0; i < connCount; i++)
            {
                //---process target figure connected to approporaite switch
                clsConnection oCurrentConnection = oOutGoingConnections[i];
                
                // Fetched before the link test, but only marked processed when the branch is
                // taken.
                clsExecutionIteration nextIteration = oCurrentConnection.getNextExecutionIteration();
                
                clsFigure oTargetFigure = oCurrentConnection.getTargetFigure();

                string link = oCurrentConnection.getProperty("link").Trim();
                
                bool hasEvalString = link.StartsWith("eval:");

                bool evalReturn = false;
                
                if (hasEvalString)
                {
                    string errorMsg = "";

                    // Removes every occurrence of `eval:`, not just the prefix, before the text is
                    // evaluated against the master variables.
                    string evalString = link.Replace("eval:", "");
                    
                    try
                    {
                        object oEval = clsEval.Eval(evalString, oVarsDic, ref errorMsg);
                        
                        // A null result counts as false.
                        if (oEval == null)
                        {
                            evalReturn = false;                            
                        }
                        else
                        {
                            // Boolean.Parse accepts "True" or "false" in any case; any other text
                            // throws, and the catch below turns that into false.
                            evalReturn = Boolean.Parse(oEval.ToString());                            
                        }                        
                    }
                    catch(Exception ex)
                    {
                        evalReturn = false;
                        
                        errorMsg = ex.Message;
                    }                                        
                }

                // A branch is taken on a case-insensitive text match, on an empty link, or on a
                // true eval. For example, a step result of "approved" takes links "Approved" and
                // "", and skips "rejected". Every matching connection runs, not just the first.
                if (link.ToLower() == resultValue.ToLower() || link.Trim().Length == 0 || (hasEvalString && evalReturn != false))
                {                    
                
                    nextIteration.setProperty("processed", "1");
                
                    // A null context makes processFigure build a fresh one for each branch taken
                    // here.
                    stepState returnStatus = processFigure(oTargetFigure, oCurrentConnection, oVarsDic, null);    

                    if (returnStatus == stepState.wait)
                    {
                        isWaiting = true;
                    }

                    if (returnStatus == stepState.error)
                    {                        
                        hasError = true;                        
                    }
                }                
            }

            // An error overrides waiting, and the method still returns true; the outcome is
            // carried by the model status.
            if (hasError)
            {
                _oModel.status = executionStatus.error;

                return true;
            }

            // Checks the whole model, so waits left from earlier runs keep the instance sleeping.
            isWaiting = _oModel.hasWaitSteps();

            if (isWaiting)
            {
                _oModel.status = executionStatus.sleeping;
            }
            else
            {
                _oModel.status = executionStatus.finish;
            }

            return true;
        }

        /// <summary>
        /// Starts a run from the model's start figure. Supplied startup values take part in the
        /// variable setup, and the method returns false only through the catch at its end.
        /// </summary>
        public bool processFromStart(Hashtable oStartupVars)
        {
            try
            {
                if (oStartupVars == null)
                {
                    oStartupVars = new Hashtable();
                }

                // Supplied names are matched without regard to case, as the variables are.
                Hashtable oSuppliedVars = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
                // If two supplied keys differ only by case, the later entry in enumeration order
                // overwrites the earlier one.
                foreach (DictionaryEntry item in oStartupVars) oSuppliedVars[item.Key] = item.Value;
                oStartupVars = oSuppliedVars;

                clsFigure oStartFigure = _oModel.getStartFigure();

                // The model takes the engine's instance ID before execution begins.
                _oModel.modelID = this._instanceID; //update process instance ID

                _oModel.status = executionStatus.executing;

                // Case-insensitive, so "Total" and "total" name the same variable throughout the
                // run.
                SortedList<string, clsVariable> oVarsDic = new SortedList<string, clsVariable>(StringComparer.InvariantCultureIgnoreCase);

                //---load variables from start into hashtable
                string oVars = oStartFigure.getProperty("variables");

                //---execution iteration used for passing variables back and forth
                clsExecutionIteration oIteration = oStartFigure.getNextExecutionIteration();

                //---log entry - figure is executing
                oIteration.addMessage("startDateTime", DateTime.Now.ToString());

                // Each executed iteration takes a new ID from the model's counter.
                oIteration.setProperty("id", _oModel.getNextExecutionID().ToString());
                
                if (oVars != null)
                {
                    if (oVars.Length > 0)
                    {
                        // Declarations look like "name:type|name:type". An entry with no colon
                        // makes oVarInfo[1] throw, and the run then ends through the outer catch.
                        string[] aVars = oVars.Split('|');

                        
                        for (int i=0; i < aVars.Length; i++)
                        {
                            string[] oVarInfo = aVars[i].Split(':');

                            string varName = oVarInfo[0];
                            string varDataType = oVarInfo[1];

                            // Starts empty; only the String, Number and Date types are given a
                            // value below.
                            clsVariable oVar = new clsVariable(varName, varDataType, "");

                            if (oStartupVars.ContainsKey(varName))
                            {
                                // A supplied value is used only for String, Number and Date
                                // declarations; any other declared type stays "", and the loop
                                // below will not add it again.
                                switch (varDataType)
                                {
                                    case "String":
                                    case "Number":
                                    case "Date":
                                        {
                                            // A null supplied value throws here and ends the run
                                            // in error.
                                            oVar.varValue = oStartupVars[varName].ToString();

                                            // A blank supplied value falls back to the type
                                            // default: "" for String, "0" for Number, and the
                                            // current time for Date.
                                            if (string.IsNullOrWhiteSpace(oVar.varValue))
                                            {
                                                switch (varDataType)
                                                {
                                                    case "String":
                                                        {
                                                            oVar.varValue = "";
                                                            break;
                                                        }
                                                    case "Number":
                                                        {
                                                            oVar.varValue = "0";
                                                            break;
                                                        }
                                                    case "Date":
                                                        {
                                                            // Formatted with the current culture's date format.
                                                            oVar.varValue = DateTime.Now.ToString();
                                                            break;
                                                        }
                                                }
                                            }
                                            break;
                                        }
                                }
                            }
                            else
                            {
                                //---need to have a default value based on variable datatype

                                switch (varDataType)
                                {
                                    case "String":
                                        {
                                            oVar.varValue = "";
                                            break;
                                        }
                                    case "Number":
                                        {
                                            oVar.varValue = "0";
                                            break;
                                        }
                                    case "Date":
                                        {
                                            oVar.varValue = DateTime.Now.ToString();
                                            break;
                                        }
                                }
                            }


                            // The indexer is used, so a name declared twice keeps its last
                            // declaration.
                            oVarsDic[varName] = oVar;
                        }
                    }
                }

                //---add passed in variables from the hash
                bool hasStartupVariables = false;

                // Supplied names that were not declared are added as String variables with their
                // given value.
                foreach (DictionaryEntry item in oStartupVars)
                {
                    if (!oVarsDic.ContainsKey(item.Key.ToString()))
                    {                        
                        clsVariable oVar = new clsVariable(item.Key.ToString(), "String", item.Value.ToString());

                        oVarsDic.Add(item.Key.ToString(), oVar);
                    }

                    if (!hasStartupVariables)
                    {
                        // In this pattern "." matches any character, so "variableX" also sets the
                        // flag. Only supplied values are tested here, but the pass below checks
                        // every variable.
                        hasStartupVariables = Regex.IsMatch(item.Value.ToString(), "variable.", RegexOptions.IgnoreCase);                        
                    }
                }

                if (hasStartupVariables)
                {
                    //---loop through all attributes to see if some have "variable." as a value
                    foreach (KeyValuePair<String, clsVariable> oItem in oVarsDic)
                    {
                        clsVariable oVar = oItem.Value;

                        if (Regex.IsMatch(oVar.varValue.ToString(), "variable.", RegexOptions.IgnoreCase))
                        {                            
                            // Every case-insensitive match of the pattern is removed. For example,
                            // "Variable.total" leaves "total".
                            string startVarName = Regex.Replace(oVar.varValue.ToString(), "variable.", "", RegexOptions.IgnoreCase);

                            // An unknown name leaves the reference text as the value. This is a
                            // single pass in sorted key order, so a target that is itself still a
                            // reference may be copied unresolved.
                            if (oVarsDic.ContainsKey(startVarName))
                            {
                                clsVariable oStartVar = oVarsDic[startVarName];
                                
                                oVar.varValue = oStartVar.varValue; //copy variable from startup
                            }
                        }
                    }
                }



                // The resolved variables are stored on the start iteration and then made the
                // model's master variables.
                oIteration.updateVariables(oVarsDic);

                //---update masters
                _oModel.updateMasterVariables(oVarsDic);

                //---log entry - figure completion
                oIteration.addMessage("endDateTime", DateTime.Now.ToString());


                // The start step is marked complete before any branch runs.
                oIteration.setProperty("stepExecStatus", stepState.complete.ToString());

                //---process start figure
                List<clsConnection> oOutGoingConnections = oStartFigure.getOutGoingConnections();
                int connCount = oOutGoingConnections.Count;

                //--first build dynamic workflow
                for (int i = 0; i < connCount; i++)
                {
                    //---process target figure connected to approporaite switch
                    clsConnection oCurrentConnection = oOutGoingConnections[i];

                    clsFigure oTargetFigure = oCurrentConnection.getTargetFigure();

                    // Dynamic sub-workflow targets are expanded before anything runs, so their
                    // clones exist when the branches below are processed.
                    if (oTargetFigure.type == "dynamicsubworkflow")
                    {                        
                        buildDynamicSubWorkflowSteps(oTargetFigure, oCurrentConnection, oVarsDic);                        
                    }
                }


                // Stays notCompleted when the start figure has no connections, and the status then
                // depends only on hasWaitSteps.
                stepState oStepState = stepState.notCompleted;


                // Read again after the expansion above, which adds connections to the model.
                oOutGoingConnections = oStartFigure.getOutGoingConnections();
                connCount = oOutGoingConnections.Count;

               

                for (int i = 0; i < connCount; i++)
                {
                    //---process target figure connected to approporaite switch
                    clsConnection oCurrentConnection = oOutGoingConnections[i];

                    clsExecutionIteration nextIteration = oCurrentConnection.getNextExecutionIteration();

                    // The connection is marked processed before its target runs, so the target's
                    // incoming-connection check can count it.
                    nextIteration.setProperty("processed", "1");

                    clsFigure oTargetFigure = oCurrentConnection.getTargetFigure();

                    //---process connections
                    oStepState = processFigure(oTargetFigure, oCurrentConnection, oVarsDic, null);

                    // Stops at the first error, and later connections are not run.
                    if (oStepState == stepState.error)
                    {
                        break;
                    }
                }

                // As in processFromFigure, an error wins, and sleep versus finish is decided by
                // whether any step in the whole model is still waiting, not by the last branch.
                if (oStepState == stepState.error)
                {
                    _oModel.status = executionStatus.error;
                }
                else if (_oModel.hasWaitSteps())
                {
                    _oModel.status = executionStatus.sleeping;
                }
                else
                {
                    _oModel.status = executionStatus.finish;
                }
            }
            catch(Exception ex)
            {
                // Any failure ends the run in error and is written to a file in the temp folder;
                // the method then returns false.
                _oModel.status = executionStatus.error;

                // Writes one fixed file in the temp folder and overwrites it on each failure.
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "welraLiaErrors.txt"), ex.Message + Environment.NewLine + ex.StackTrace);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Expands one dynamic sub-workflow figure into one figure per key. The original keeps the
        /// first key, and each further key gets a clone wired with a copy of the first incoming
        /// connection and copies of all outgoing connections. The "dynaBuilt" flag makes repeat
        /// calls return at once.
        /// </summary>
        public void buildDynamicSubWorkflowSteps(clsFigure oCurrentFigure, clsConnection oCurrentConnection, SortedList<string,clsVariable> oVarsDic)
        {            
            // The flag makes this method a no-op on a figure that has already been expanded or was
            // cloned by it.
            if (oCurrentFigure.getProperty("dynaBuilt") == "yes")
            {
                return;
            }
           
            // Built with no iteration and used only to read processed properties.
            clsEngineContext oEngineContext = new clsEngineContext(this._instanceID, _oModel, null, oCurrentFigure, oCurrentConnection, oVarsDic, _oConfig.connectString, this.executionMode);
            
            string dynamicKeys = oEngineContext.getProcessedProperty("dynamicKeys");

            // Commas are tried first, then semicolons. For example, "a;b;c" splits on commas into
            // one entry and on semicolons into three. An empty string gives a single key "" and no
            // clones.
            string[] aDynamicKeys = dynamicKeys.Split(',');

            if (aDynamicKeys.Length == 1)
            {
                aDynamicKeys = dynamicKeys.Split(';');
            }

            if (aDynamicKeys.Length == 0)
            {
                return;
            }

            //---just get the first incoming connection
            List<clsConnection> aIncomingConn = oCurrentFigure.getInComingConnections();

            // Only the first incoming connection is copied; a figure with no incoming connection
            // throws here.
            clsConnection oCurrentIncomingConnection = aIncomingConn[0];

            // Read before any clones are added, so the copied connections are not copied again.
            List<clsConnection> aOutGoingConnections = oCurrentFigure.getOutGoingConnections();

            
            clsFigure oSrcFigure = oCurrentIncomingConnection.getSourceFigure();

            // Set before cloning, and set again on each clone below.
            oCurrentFigure.setProperty("dynaBuilt", "yes");

            oCurrentFigure.setProperty("dynaKey", aDynamicKeys[0]);

            for (int i = 1; i < aDynamicKeys.Length; i++)
            {
                //---create duplicate symbol and duplicate connections
                clsFigure oNewFigure = oCurrentFigure.clone();

                _oModel.addFigure(oNewFigure);

                oNewFigure.setProperty("dynaBuilt", "yes");

                oNewFigure.setProperty("dynaKey", aDynamicKeys[i]);

                clsConnection oNewConnection = oCurrentIncomingConnection.clone();

                // Each copied incoming connection is pointed at its own clone.
                oNewConnection.trgParentID = oNewFigure.id;

                _oModel.addConnection(oNewConnection);

                if (aOutGoingConnections.Count > 0)
                {
                    //---if there are any out going base connections
                    //---create a connection to source
                    for (int j = 0; j < aOutGoingConnections.Count; j++)
                    {
                        clsConnection oNewOutConnection = aOutGoingConnections[j];

                        clsConnection oNewConnectionToOut = oNewOutConnection.clone();

                        // Each copied outgoing connection now starts from the clone and keeps the
                        // original target.
                        oNewConnectionToOut.srcParentID = oNewFigure.id;

                        _oModel.addConnection(oNewConnectionToOut);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the enum name of the model's status.
        /// </summary>
        public string getStatus
        {
            get
            {
                return _oModel.status.ToString();
            }
        }

        /// <summary>
        /// Sets the model status directly, without any processing.
        /// </summary>
        public void setStatus(executionStatus oStatus)
        {
            _oModel.status = oStatus;
        }

        /// <summary>
        /// Returns the model, including the execution state recorded so far, as XML.
        /// </summary>
        public string getProcessXML()
        {
            return _oModel.getModelXML();
        }                

        public clsUIModel getUIModel()
        {
            return _oModel;
        }

        /// <summary>
        /// Runs one figure and, through recursion, the figures downstream of it. It stops with wait
        /// when this iteration's other incoming connections are not done yet. Otherwise it calls
        /// the step and stores the variables and return value. It then follows matching
        /// connections, passing the same context down the chain. Returns wait if any branch waits,
        /// error at once on the first error, and otherwise the state of the last branch that ran.
        /// </summary>
        public stepState processFigure(clsFigure oCurrentFigure, clsConnection oCurrentConnection, SortedList<string, clsVariable> oVarsDic, clsEngineContext oEngineContext = null)
        {
            clsExecutionIteration oIteration = oCurrentFigure.getNextExecutionIteration();

            int iterationNumber = oIteration.iterationNumber();

            //---check for any pending waits

            if (!oCurrentFigure.allInComingConnectionsProcessingCompleted(iterationNumber, oCurrentConnection))
            {
                // This is a join: the figure waits until every incoming connection for this
                // iteration has completed.
                oIteration.setProperty("stepExecStatus", stepState.wait.ToString());

                return stepState.wait;                
            }

            //---log entry - figure is executing
            oIteration.addMessage("startDateTime", DateTime.Now.ToString());

            //---get unique execution ID            
            oIteration.setProperty("id", _oModel.getNextExecutionID().ToString());

            
            // The step configuration is chosen by the figure's type name.
            clsStep oStep = _oConfig.getStep(oCurrentFigure.type);

            
            if (oEngineContext == null)
            {
                oEngineContext = new clsEngineContext(_instanceID, _oModel, oIteration, oCurrentFigure, oCurrentConnection, oVarsDic, _oConfig.connectString, this.executionMode);
            }
            else
            {
                // A context passed in from a parent call is reused and repointed at this figure,
                // so state it carries flows down the branch.
                oEngineContext.executingIteration = oIteration;
                
                oEngineContext.figure = oCurrentFigure;

                oEngineContext.connection = oCurrentConnection;
            }

            
            object oInst = null;
            MethodInfo oInfo = null;
            
            // On first use, the assembly is loaded from the configured DLL path, the type is
            // created through its parameterless constructor, and its public `execute` method is
            // found. Both are then cached under the namespace, not the DLL path.
            if (oDLLCache.ContainsKey(oStep.@namespace) && oMethodCache.ContainsKey(oStep.@namespace))
            {
                oInst = oDLLCache[oStep.@namespace];
                
                oInfo = oMethodCache[oStep.@namespace];
            }
            else
            {
                Assembly oAssem = Assembly.LoadFrom(oStep.DLL);
                
                Type oType = oAssem.GetType(oStep.@namespace);
                
                oInst = Activator.CreateInstance(oType);
                
                oInfo = oType.GetMethod("execute");

                oDLLCache[oStep.@namespace] = oInst;

                oMethodCache[oStep.@namespace] = oInfo;
            }


            object[] aParams = new object[1];

            aParams[0] = oEngineContext;

            
            // Exceptions thrown inside `execute` come out of Invoke wrapped in a
            // TargetInvocationException and propagate out of this method.
            clsStepReturn oStepRet = (clsStepReturn)(oInfo.Invoke(oInst, aParams));

            
            //end execution
            string returnValue = oStepRet.returnVal;
           
            // Variables are saved for wait and error results too, before the state check below.
            oIteration.updateVariables(oVarsDic);

            //---update masters
            _oModel.updateMasterVariables(oVarsDic);

            oIteration.returnValue = returnValue;
            
            // A waiting step gets no endDateTime here; completeWaitingStep adds it later.
            if (oStepRet.stepState != stepState.wait)
            {
                //---log entry - figure completion
                oIteration.addMessage("endDateTime", DateTime.Now.ToString());
            }

            string logMessage = oEngineContext.getProcessedProperty("logMessage");

            if (logMessage.Trim().Length > 0)
            {
                //---log entry to the execution iteration
                oIteration.addMessage("logMessage", logMessage);
            }

            // The step's own state is recorded before any connection is followed.
            oIteration.setProperty("stepExecStatus", oStepRet.stepState.ToString());
            

            // Wait and error stop the branch: the transaction is cleared and no outgoing
            // connection is followed.
            if (oStepRet.stepState == stepState.wait || oStepRet.stepState == stepState.error)
            {
                oEngineContext.clearTransaction();
                
                return oStepRet.stepState;
            }

            //---process connex            
            List<clsConnection> oOutGoingConnections = oCurrentFigure.getOutGoingConnections();
            int connCount = oOutGoingConnections.Count;
            
            List<clsConnection> oAllLinkConnections = new  List<clsConnection>();

            // Only links that are exactly "loop" or "loopCompleted" survive for loop figures, so a
            // blank link is not followed here. The step's return value then picks which of the two
            // runs.
            if (oCurrentFigure.type == "loop")
            {
                for (int i = 0; i < connCount; i++)
                {
                    clsConnection oLinkConnection = oOutGoingConnections[i];

                    if (oLinkConnection.getProperty("link") == "loop" || oLinkConnection.getProperty("link") == "loopCompleted")
                    {
                        oAllLinkConnections.Add(oLinkConnection);
                    }
                }
                
                oOutGoingConnections = oAllLinkConnections;
            }

            connCount = oOutGoingConnections.Count;

            stepState ret = stepState.notCompleted;

            bool isWaiting = false;

            for (int i = 0; i < connCount; i++)
            {
                //---process target figure connected to approporaite switch
                clsConnection oCurrentConnect = oOutGoingConnections[i];

                clsExecutionIteration nextIteration = oCurrentConnect.getNextExecutionIteration();

                string link = oCurrentConnect.getProperty("link").Trim();

                bool hasEvalString = link.StartsWith("eval:");

                bool evalReturn = false;
                
                if (hasEvalString)
                {
                    string errorMsg = "";

                    string evalString = link.Replace("eval:", "");
                    
                    try
                    {
                        object oEval = clsEval.Eval(evalString, oVarsDic, ref errorMsg);
                        
                        if (oEval == null)
                        {
                            evalReturn = false;                            
                        }
                        else
                        {
                            evalReturn = Boolean.Parse(oEval.ToString());                            
                        }                        
                    }
                    catch(Exception ex)
                    {
                        evalReturn = false;
                        
                        errorMsg = ex.Message;
                    }
                }

                clsFigure oTargetFigure = oCurrentConnect.getTargetFigure();
                
                // Same rule as in processFromFigure: a case-insensitive match on the return value,
                // an empty link, or a true eval.
                if (link.ToLower() == returnValue.Trim().ToLower() || link.Trim().Length == 0 || (hasEvalString && evalReturn != false))
                {
                    //---this is a with or without conditions step with no link conditions                    
                    nextIteration.setProperty("processed", "1");

                    ret = processFigure(oTargetFigure, oCurrentConnect, oVarsDic, oEngineContext);

                    // The first error aborts the rest of the branches and clears the transaction.
                    if (ret == stepState.error)
                    {
                        oEngineContext.clearTransaction();
                        
                        return ret;
                    }

                    if (ret == stepState.wait)
                    {
                        isWaiting = true;
                    }
                }                
            }

            // Wait if any branch waits, else the state of the last branch that ran, or
            // notCompleted if no connection matched.
            return isWaiting ? stepState.wait : ret;
        }
        
    }
}
