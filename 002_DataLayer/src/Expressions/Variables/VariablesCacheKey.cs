using System;

namespace DataLayer.Expressions.Variables
{
    /// <summary>
    /// This class is responsible for creating a key that will allow a concurrent system to store
    /// Variables that are defined but not actually saved in the system.
    ///--------------------
    ///A. Most obvious case. The variable has a value that can be updated by the user in the GUI, which will need to be stored in Cache only known to the users browser session (or stored client side if on client side of the UI),
    ///so that when that is used in a QA, it can be used as a parameter for that instance of QA. The same QA executed by another user would need to use a different instance of the Variable:
    ///i.e.
    ///key=“<Variable Id (ParameterValuesId)>/<User’sBrowserSessionId>/<IdOfQA>”.
    ///value =5
    ///
    ///B. Somewhat less obvious; the parent QA can have 2 Steps that execute another QA – both of which have a “local” form of the same variable which has a different value (ie.they are intended to be different instances of that Variable).
    ///These need to be passed in memory or stored in cache(THIS ONE AS LONG AS IT IS WITHIN THE QA DOES NOT NEED TO BE SESSION SPECIFIC).

    ///Id = “Id of the parameter, not of the main QA”.
    ///Value = whatever value was snapped when the main QA started execution. Yes, this can change during the execution of the outer QA explicitly – if the value in the UI, or in the expression which was the initial source has changed since the main QA started execution, that does not change this “processes copy”.

    ///key=“<Variable Id (ParameterValuesId)>/<IdOfParentQA>/<IdOfQA>”.
    ///value = prompted value

    ///C. Almost supported but not quite- YET. It is important to support so that this works for QA from Standard library which are not set to Allow Internal Execution.In that case, the Variables should NOT have to be Globally Editable in the global cache (intuition is that whatever actions the SR does to prompt its own parameters should be private to it.That is the distinction between Allowing Execution versus Allowing Internal Execution – you want to get the information the QA needs by “trigger” rather than “automatically” by automating the process of gathering the information using the said QA). So for flexibility, either they are not publically editable but they are editable in bethe current code, or they are editable and more cache access is done than needs to be:

    ///<Variable Id(ParameterValuesId)>/<UsersBrowserSessionId>/<IdOfQA>
    /// </summary>
    public class VariablesCacheKey
    {
        private string _keyString;
        private string _sessionId;
        private string _variableName;
        private string _compositeActionId;
        private string _tennantId;

        public VariablesCacheKey(string sessionId, string variableName, string compositeActionId, string tennantId)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                throw new ArgumentException("'sessionId' cannot be null or whitespace.", "sessionId");
            }

            if (string.IsNullOrWhiteSpace(variableName))
            {
                throw new ArgumentException("'variableName' cannot be null or whitespace.", "variableName");
            }

            if (string.IsNullOrWhiteSpace(compositeActionId))
            {
                throw new ArgumentException("'compositeActionId' cannot be null or whitespace.", "compositeActionId");
            }

            if (string.IsNullOrWhiteSpace(tennantId))
            {
                throw new ArgumentException("'tennantId' cannot be null or whitespace.", "tennantId");
            }

            _sessionId = sessionId;
            _variableName = variableName;
            _compositeActionId = compositeActionId;
            _tennantId = tennantId;
        }

        public VariablesCacheKey(string variableName, string compositeActionId, string tennantId)
        {
            if (string.IsNullOrWhiteSpace(variableName))
            {
                throw new ArgumentException("'variableName' cannot be null or whitespace.", "variableName");
            }

            if (string.IsNullOrWhiteSpace(compositeActionId))
            {
                throw new ArgumentException("'compositeActionId' cannot be null or whitespace.", "compositeActionId");
            }

            if (string.IsNullOrWhiteSpace(tennantId))
            {
                throw new ArgumentException("'tennantId' cannot be null or whitespace.", "tennantId");
            }

            _variableName = variableName;
            _compositeActionId = compositeActionId;
            _tennantId = tennantId;
        }

        public override string ToString()
        {
            if (_keyString == null)
            {
                if (string.IsNullOrEmpty(_sessionId))
                {
                    _keyString = $"{_tennantId}:{_compositeActionId}:{_variableName}";
                }
                else
                {
                    _keyString = $"{_tennantId}:{_sessionId}:{_compositeActionId}:{_variableName}";
                }
            }

            return _keyString;
        }
    }
}
