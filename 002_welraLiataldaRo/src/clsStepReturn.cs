/*
 * Carries the return value and resulting state of a step's `execute` call back to the engine. The
 * engine matches the value against connection links and uses the state to stop a branch on wait or
 * error.
 */
namespace welraLia.taldaRo
{
    /// <summary>
    /// return value and state of an executed step
    /// </summary>
    public class clsStepReturn
    {
        private string _sReturnVal = "";

        private stepState _oStepState = stepState.complete;

        /// <summary>
        /// The only constructor, so both fields are always set by the caller.
        /// </summary>
        public clsStepReturn(string returnVal, stepState oStepState)
        {
            _sReturnVal = returnVal;

            _oStepState = oStepState;
        }

        public string returnVal
        {
            get
            {
                return _sReturnVal;
            }
            set
            {
                _sReturnVal = value;
            }
        }

        public stepState stepState
        {
            get
            {
                return _oStepState;
            }
            set
            {
                _oStepState = value;
            }
        }
    }
}
