using System;

namespace DataLayer.SimpleParser
{
    /// <summary>
    /// value provider, that converts result of a value from another value provider
    /// </summary>
    /// <typeparam name="F">value type, values are converted from</typeparam>
    /// <typeparam name="T">value type, values are converted to</typeparam>
    [Serializable]
    public sealed class Converter<F, T> : ITypeValue<T>
    {
        #region Members

        private ITypeValue<F> _Value;
        private Func<F, T> _Convert;

        #endregion

        #region Properties

        public System.Type Type
        {
            get { return typeof(T); }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// creates converter value provider
        /// </summary>
        /// <param name="value"></param>
        /// <param name="convert"></param>
        public Converter(ITypeValue<F> value, Func<F, T> convert)
        {
            if ((value == null) || (convert == null))
            {
                throw new ArgumentNullException();
            }

            _Value = value;
            _Convert = convert;
        }

        /// <summary>
        /// gets the value of this value provider, returns null if no value 
        /// </summary>
        /// <returns></returns>
        public object GetValue()
        {
            F value;

            if (!_Value.GetValue(out value))
            {
                return (null);
            }

            return (_Convert(value));
        }

        /// <summary>
        /// gets the value of this value provider if value is not null 
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool GetValue(out T value)
        {
            F srcvalue;

            if (!_Value.GetValue(out srcvalue))
            {
                value = default(T);
                return (false);
            }

            value = _Convert(srcvalue);
            return (true);
        }

        #endregion
    }

    /// <summary>
    /// value provider, that keeps a constant value
    /// </summary>
    /// <typeparam name="T"></typeparam>
    [Serializable]
    public sealed class ConstantValue<T> : ITypeValue<T>
    {
        #region Defaults

        public static readonly ConstantValue<T> NullValue = new ConstantValue<T>();

        #endregion

        #region Members

        private bool _IsSet;
        private T _Value;

        #endregion

        #region Properties

        public Type Type
        {
            get { return typeof(T); }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// creates constant value prodvider
        /// </summary>
        public ConstantValue()
        {
            Clear();
        }

        /// <summary>
        /// creates constant value prodvider
        /// </summary>
        /// <param name="value"></param>
        public ConstantValue(T value)
        {
            SetValue(value);
        }

        /// <summary>
        /// clears the value
        /// </summary>
        public void Clear()
        {
            _IsSet = false;
            _Value = default(T);
        }

        /// <summary>
        /// sets the constant value
        /// </summary>
        /// <param name="value"></param>
        public void SetValue(T value)
        {
            _IsSet = true;
            _Value = value;
        }

        /// <summary>
        /// gets the value of this value provider, returns null if no value 
        /// </summary>
        /// <returns></returns>
        public object GetValue()
        {
            if (!_IsSet)
            {
                return (null);
            }
            return (_Value);
        }

        /// <summary>
        /// gets the value of this value provider if value is not null
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool GetValue(out T value)
        {
            if (!_IsSet)
            {
                value = default(T);
                return (false);
            }

            value = _Value;
            return (true);
        }

        #endregion
    }

    /// <summary>
    /// value containing a method, that returns a value
    /// </summary>
    /// <typeparam name="T"></typeparam>
    [Serializable]
    public sealed class FunctionValue<T> : ITypeValue<T>
    {
        #region Members

        private Func<T> _Method;

        #endregion

        #region Properties

        public Type Type
        {
            get { return typeof(T); }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// creates function value
        /// </summary>
        /// <param name="method"></param>
        public FunctionValue(Func<T> method)
        {
            if (method == null)
            {
                throw new ArgumentNullException();
            }
            _Method = method;
        }

        /// <summary>
        /// gets the value of this value provider, returns null if no value 
        /// </summary>
        /// <returns></returns>
        public object GetValue()
        {
            return (_Method());
        }

        /// <summary>
        /// gets the value of this value provider if value is not null
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool GetValue(out T value)
        {
            value = _Method();
            return (true);
        }

        #endregion
    }
}
