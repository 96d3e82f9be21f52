using System;
using System.Collections.Generic;
using System.Reflection;

namespace DataLayer.SimpleParser
{
    /// <summary>
    /// The default resolver.
    /// </summary>
    /// <remarks>
    /// This resolver does not have any predefined fields or functions.
    /// </remarks>
    public sealed class Resolver : IResolver
    {
        private Dictionary<String, ITypeValue> _Fields;
        private Dictionary<String, Delegate[]> _Functions;

        /// <summary>
        /// The default constructor.
        /// </summary>
        public Resolver()
        {
            _Fields = new Dictionary<String, ITypeValue>(StringComparer.OrdinalIgnoreCase);
            _Functions = new Dictionary<String, Delegate[]>(StringComparer.OrdinalIgnoreCase);
        }

        #region Implementations for IResolver

        /// <summary>
        /// Get a value-type-value object by a name.
        /// </summary>
        /// <param name="name">Identifer.</param>
        /// <returns>
        /// The value-type-value object corresponding to the given identifier.
        /// </returns>
        public ITypeValue GetField(String name)
        {
            ITypeValue value;

            if (String.IsNullOrEmpty(name) || !_Fields.TryGetValue(name, out value))
            {
                return null;
            }
            return value;
        }

        /// <summary>
        /// Get a method by a name and a list of argument types.
        /// </summary>
        /// <param name="name">Identifer.</param>
        /// <param name="argTypes">Argument types.</param>
        /// <returns>
        /// The method corresponding to the given identifier and argument types.
        /// </returns>
        /// <remarks>
        /// If more than one method is overloaded with the same identifer, this method will
        /// return the most matching one. If there are more than one method with the same number
        /// of arguments as arguments given, this method will pick the one whose parameter types/// match the argument type list.
        /// </remarks>
        public Delegate GetFunction(String name, Type[] argTypes)
        {
            Delegate[] methods;
            if (String.IsNullOrEmpty(name) || !_Functions.TryGetValue(name, out methods) || methods == null)
            {
                return null;
            }
            if (argTypes == null)
            {
                argTypes = new Type[0];
            }
            // priority 1:
            for (var i = 0; i < methods.Length; i++)
            {
                ParameterInfo[] pis = methods[i].Method.GetParameters();
                if (argTypes.Length != pis.Length)
                {
                    continue;
                }
                var j = 0;
                for (; j < argTypes.Length && argTypes[j] == pis[j].ParameterType; j++) ;
                if (j == argTypes.Length)
                {
                    return methods[i];
                }
            }
            // priority 2:
            for (var i = 0; i < methods.Length; i++)
            {
                ParameterInfo[] pis = methods[i].Method.GetParameters();
                if (argTypes.Length != pis.Length)
                {
                    continue;
                }
                var j = 0;
                for (; j < argTypes.Length && (argTypes[j] == pis[j].ParameterType || pis[j].ParameterType.IsAssignableFrom(argTypes[j])); j++) ;
                if (j == argTypes.Length)
                {
                    return methods[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Get a value-type-value object by a name and a list of argument value-type-value objects.
        /// </summary>
        /// <param name="identifier">Function name.</param>
        /// <param name="args">Argument value-type-value object list.</param>
        /// <returns>
        /// A value-type-value object corresponding to the given identifier and argument value-type-value object list.
        /// </returns>
        public ITypeValue GetFunctionValue(String identifier, ITypeValue[] args)
        {
            Type[] argTypes = new Type[args == null ? 0 : args.Length];
            for (var i = 0; i < argTypes.Length; i++)
            {
                argTypes[i] = args[i].Type;
            }
            var method = GetFunction(identifier, argTypes);
            if (method == null)
            {
                return null;
            }
            Type returnType = method.Method.ReturnType, genericType;
            if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                genericType = typeof(MethodClosure2<>).MakeGenericType(returnType.GetGenericArguments()[0]);
            }
            else
            {
                genericType = typeof(MethodClosure<>).MakeGenericType(returnType);
            }
            return (ITypeValue)Activator.CreateInstance(genericType, identifier, method, args ?? new ITypeValue[0]);
        }

        #endregion Implementations for IResolver

        #region Add(s) Predefines

        /// <summary>
        /// Add a field.
        /// </summary>
        /// <param name="name">The name of the field.</param>
        /// <param name="value">Value-type-value object.</param>
        public void AddField(String name, ITypeValue value)
        {
            if (String.IsNullOrEmpty(name) || value == null)
            {
                throw new ArgumentNullException();
            }
            if (_Fields.ContainsKey(name))
            {
                throw new ArgumentException(S._S("Value for '{0}' is exist already.", name));
            }
            if (_Functions.ContainsKey(name))
            {
                throw new ArgumentException(S._S("A function with given name '{0}' exist. A value cann't be defined for this name.", name));
            }
            _Fields.Add(name, value);
        }

        /// <summary>
        /// Add a method. If methods of the same name are added more than once, they will be overloaded.
        /// </summary>
        /// <param name="name">The name of the method.</param>
        /// <param name="method">The method.</param>
        public void AddMethod(String name, Delegate method)
        {
            if (String.IsNullOrEmpty(name) || method == null)
            {
                throw new ArgumentNullException();
            }
            if (_Fields.ContainsKey(name))
            {
                throw new ArgumentException(S._S("Value for '{0}' exist already. A function cann't be defined for this name.", name));
            }
            Delegate[] methods;

            _Functions.TryGetValue(name, out methods);
            if (methods == null)
            {
                _Functions.Add(name, new Delegate[] { method });
                return;
            }
            ParameterInfo[] pis = method.Method.GetParameters();
            for (var i = 0; i < methods.Length; i++)
            {
                ParameterInfo[] pisi = methods[i].Method.GetParameters();
                if (pis.Length != pisi.Length)
                {
                    continue;
                }
                var j = 0;
                for (; j < pis.Length && pis[j].ParameterType == pisi[j].ParameterType; j++) ;
                if (j == pis.Length)
                {
                    throw new ArgumentException(S._S("Method '{0}' already has a definition for '{1}'.", name, method.Method.ToString()));
                }
            }
            var list = new List<Delegate>(methods);
            list.Add(method);
            _Functions[name] = list.ToArray();
        }

        #endregion Add(s) Predefines

        #region Classes for global defined functions

        internal sealed class MethodClosure<T> : ITypeValue<T>
        {
            private String _Name;
            private Delegate _Method;
            private ITypeValue[] _Args;

            public MethodClosure(String name, Delegate method, ITypeValue[] args)
            {
                _Name = name;
                _Method = method;
                _Args = args;
            }

            #region ITypeValue<T> Members

            public Type Type
            {
                get { return typeof(T); }
            }

            public Object GetValue()
            {
                T value;
                if (!GetValue(out value))
                {
                    return null;
                }
                return value;
            }

            public bool GetValue(out T value)
            {
                Object[] myArgs = new Object[_Args.Length];
                for (var i = 0; i < myArgs.Length; i++)
                {
                    myArgs[i] = _Args[i].GetValue();
                    if (myArgs[i] == null && _Args[i].Type.IsValueType)
                    {
                        value = default(T);
                        return false;
                    }
                }
                value = (T)_Method.DynamicInvoke(myArgs);
                return true;
            }

            #endregion ITypeValue<T> Members
        }

        internal sealed class MethodClosure2<T> : ITypeValue<T> where T : struct
        {
            private String _Name;
            private Delegate _Method;
            private ITypeValue[] _Args;

            public MethodClosure2(String name, Delegate method, ITypeValue[] args)
            {
                _Name = name;
                _Method = method;
                _Args = args;
            }

            #region ITypeValue<T> Members

            public Type Type
            {
                get { return typeof(T); }
            }

            public Object GetValue()
            {
                T value;
                if (!GetValue(out value))
                {
                    return null;
                }
                return value;
            }

            public bool GetValue(out T value)
            {
                Object[] myArgs = new Object[_Args.Length];
                for (var i = 0; i < myArgs.Length; i++)
                {
                    myArgs[i] = _Args[i].GetValue();
                    if (myArgs[i] == null && _Args[i].Type.IsValueType)
                    {
                        value = default(T);
                        return false;
                    }
                }
                T? v2 = (T?)_Method.DynamicInvoke(myArgs);
                if (!v2.HasValue)
                {
                    value = default(T);
                    return false;
                }
                value = v2.Value;
                return true;
            }

            #endregion ITypeValue<T> Members
        }

        #endregion Classes for global defined functions
    }
}
