using System;

namespace DataLayer
{
    /// <summary>
    /// Flag a validator for batch, meta data or both...
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BatchModeAttriubute : Attribute
    {
        public BatchModeAttriubute(BatchModeEnum modeEnum)
        {
            _modeEnum = modeEnum;
        }

        private BatchModeEnum _modeEnum;

        public BatchModeEnum Mode
        {
            get { return _modeEnum; }
        }

    }
}
