namespace SaaS.WebUI.AdminUI.Controllers
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Web;
	using System.Web.Mvc;
	using System.Web.Security;
	using System.Data;
	using System.Collections;
	using System.Reflection;
	using ServiceManager.GridData;
	using ServiceManager.DataLayer;
	using ServiceManager.DataLayer.Session;
	using DataLayer;
	using SaaS.WebUI.Helpers;
	using ServiceManager.ServiceCatalog.SharedModels;
	using ServiceManager.Platform.Location;
	using ServiceManager.DataLayer.DataBase.MSSql;
	using ServiceManager.Cache;
	using System.Text.RegularExpressions;
    
	using ServiceManager.Shared;
	using V4WebUI;

	internal class EntityValidator
	{
		protected IValidationHandler ValidationHandler { get; set; }

		public EntityValidator(IValidationHandler validationHandler)
		{
			ValidationHandler = validationHandler ?? new DefaultValidationHandler();
		}

        public virtual void Check(object o, ValidationResultObjectType type, string name)
		{
		}
	}

	/// <summary>
	/// Special subclass of EntityValidator for checking objects via a given lambda
	/// </summary>
	internal class FunctionValidator : EntityValidator
	{
		private readonly OnCheck _checkObject;
		private readonly ISessionContext _sessionContext;

		// The actual delegate body
		// o: Object to be checked
		// validationHandler: Handler for errors
		// sessionContext: Optional session context needed in some cases
        public delegate void OnCheck(object o, IValidationHandler validationHandler, ISessionContext sessionContext);

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="check">Check to apply to all objects</param>
		/// <param name="validationHandler">Error handling object, can be null</param>
		/// <param name="sessionContext">Any need for a DB connection? Provide session context here</param>
        public FunctionValidator(OnCheck check, IValidationHandler validationHandler, ISessionContext sessionContext = null)
			: base(validationHandler)
		{
			_checkObject = check;
			_sessionContext = sessionContext;
		}

        public override void Check(object o, ValidationResultObjectType type, string name)
		{
			try
			{
				_checkObject(o, ValidationHandler, _sessionContext);
		}
		catch (Exception e)
		{
            ValidationHandler.Handle(o, type, name, S._S("{0} {1}: {2}", type, name, e.Message));
		}
		}
	}

	/// <summary>
	/// Special subclass of EntityValidator for checking objects via a given lambda implying that we need to handle an active connection
	/// </summary>
	internal class DBFunctionValidator : EntityValidator, INeedsDBConnection
	{
		private IConnection _connection;
		private readonly OnCheck _checkHandler;
		private readonly ISessionContext _sessionContext;

        // The actual delegate body
        // o: Object to be checked
        // validationHandler: Handler for errors
        // sessionContext: Optional session context needed in some cases
        public delegate void OnCheck(object o, IValidationHandler validationHandler, IConnection connection, ISessionContext sessionContext = null);

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="check">Check to apply to all objects</param>
		/// <param name="validationHandler">Error handling object, can be null</param>
		/// <param name="sessionContext">Any need for session context? Provide here</param>
        public DBFunctionValidator(OnCheck check, IValidationHandler validationHandler, ISessionContext sessionContext = null)
			: base(validationHandler)
		{
			_checkHandler = check;
			_sessionContext = sessionContext;
		}

        public override void Check(object o, ValidationResultObjectType type, string name)
		{
            if (_connection == null)
            {
                ValidationHandler.Handle(o, type, name, S._S("{0} {1}: {2}", type, name, S._S("Wrong usage of validator with db connection needs")));
                return;
            }
			try
			{
				_checkHandler(o, ValidationHandler, _connection, _sessionContext);
            }
            catch (Exception e)
			{
                ValidationHandler.Handle(o, type, name, S._S("{0} {1}: {2}", type, name, e.Message));
			}
		}

 		public void SetConnection(IConnection conn)
		{
			_connection = conn;
		}
    }

    /// <summary>
    /// Special subclass of EntityValidator for checking object properties
    /// </summary>
    internal class PropertyValidator : EntityValidator
    {
        public String Property;
        public String Message;
        public bool IsNullable;

        protected virtual bool CheckProperty(Object prop, Object obj, ValidationResultObjectType type, string name)
        {
            return true;
        }

        // In some cases, the property must be set first, eg PropertyFill below
        protected virtual void PreCheck(Object prop, Object obj, ValidationResultObjectType type, string name)
        {
        }

        public PropertyValidator(String p, String m, IValidationHandler validationHandler)
            : base(validationHandler)
        {
            Property = p;
            Message = m;
            IsNullable = false;
        }

        public PropertyValidator(String p, String m, bool n, IValidationHandler validationHandler)
            : base(validationHandler)
        {
            Property = p;
            Message = m;
            IsNullable = n;
        }

        protected MemberInfo GetMember(Object o, ValidationResultObjectType type, String propName)
        {
            MemberInfo[] mi = o.GetType().GetMember(propName);
            if (mi.Length == 0)
            {
                ValidationHandler.Handle(o, type, propName, S._S("Object does not support '{0}' property", propName));
                return null;
            }
            if (mi.Length > 1)
                ValidationHandler.Handle(o, type, propName, S._S("More than one '{0}' property has been found", propName));
            return mi[0];
        }

        protected Object GetProperty(Object o, ValidationResultObjectType type, String propName)
        {
            MemberInfo mi = GetMember(o, type, propName);
            if (mi is FieldInfo)
                return ((FieldInfo)mi).GetValue(o);
            if (mi is PropertyInfo)
                return ((PropertyInfo)mi).GetValue(o, null);
            ValidationHandler.Handle(o, type, propName, S._S("Problems with '{0}' property", propName));
            return null;
        }
        public override void Check(object o, ValidationResultObjectType type, string name)
        {
            Object prop = GetProperty(o, type, Property);

            PreCheck(prop, o, type, name);

            if (prop == null)
            {
                if (IsNullable)
                    return;
                ValidationHandler.Handle(o, type, name, S._S("{0} {1}: Property '{2}' may not be null", type, name, Property));
                return;
            }

            if (!CheckProperty(prop, o, type, name))
            {
                ValidationHandler.Handle(o, type, name, S._S("{0} {1}: Property '{2}' is not valid", type, name, Property));
            }
        }
    }

	/// <summary>
    /// Special subclass of PropertyValidator for checking object string properties
    /// </summary>
    internal class TextValidator : PropertyValidator
    {
        public Regex Regex;

        public TextValidator(String prop, String regex, String msg, IValidationHandler validationHandler)
                : base(prop, msg, validationHandler)
        {
            Regex = new Regex(regex);
        }

        public TextValidator(String prop, String regex, String msg, bool nullable, IValidationHandler validationHandler)
                : base(prop, msg, nullable, validationHandler)
        {
            Regex = new Regex(regex);
        }

        protected override bool CheckProperty(object prop, object obj, ValidationResultObjectType type, string name)
        {
            return Regex.Match(prop.ToString()).Success;
        }
    }

	internal class EmptyAsNullTextValidator : TextValidator
	{
		public EmptyAsNullTextValidator(String prop, String regex, String msg, IValidationHandler validationHandler)
			: base(prop, regex, msg, validationHandler)
		{
			// nop
		}

		public EmptyAsNullTextValidator(String prop, String regex, String msg, bool nullable, IValidationHandler validationHandler)
				: base(prop, regex, msg, nullable, validationHandler)
		{
			// nop
		}

		protected override bool CheckProperty(object prop, object obj, ValidationResultObjectType type, string name)
		{
			// Empty property values represent null values
			if (prop.ToString() == "")
			{
				if (!IsNullable)
                    ValidationHandler.Handle(obj, type, name, S._S("{0} {1}: Property '{2}' may not be null", type, name, Property));
				return true;
			}

			return base.CheckProperty(prop, obj, type, name);
		}
	}

    /// <summary>
    /// Special subclass of PropertyValidator for checking object reference properties
    /// </summary>
    internal class ReferenceValidator : PropertyValidator
    {
        private readonly String _dictionaryName;

        public ReferenceValidator(String prop, String inDic, String msg, IValidationHandler validationHandler)
            : base(prop, msg, validationHandler)
        {
            _dictionaryName = inDic;
        }

        public ReferenceValidator(String prop, String inDic, String msg, bool nullable, IValidationHandler validationHandler)
                : base(prop, msg, nullable, validationHandler)
        {
            _dictionaryName = inDic;
        }

        protected override bool CheckProperty(Object prop, Object obj, ValidationResultObjectType type, string name)
        {
            if (IsNullable && prop.ToString() == "") // Don't check empty GUIDs for nullable props
                return true;

            Object dic = GetProperty(obj, type, _dictionaryName);
            MemberInfo mi = GetMember(dic, type, "ContainsKey");
            if (!(mi is MethodInfo))
                ValidationHandler.Handle(obj, type, name, S._S("{0} {1}: Dictionary '{2}' is not valid", type, name, _dictionaryName));

            // Call dictionary.containsKey(prop)
            if (((MethodInfo)mi).Invoke(dic, new object[] { prop }).Equals(true))
                return true;

            else
                return false;
        }
    }

    /// <summary>
    /// Special subclass of property PropertyValidator for checking that the keys of a Dictionary are valid within a another dictionary
    /// </summary>
    internal class CorrespondentDictionariesKeysValidator : PropertyValidator
    {
        private readonly String _inDictionaryName;
        private readonly String _fromDictionaryName;

        public CorrespondentDictionariesKeysValidator(String fromDic, String inDic, String msg, IValidationHandler validationHandler)
            : base(fromDic, msg, validationHandler)
        {
            _fromDictionaryName = fromDic;
            _inDictionaryName = inDic;
        }

        public CorrespondentDictionariesKeysValidator(String fromDic, String inDic, String msg, bool nullable, IValidationHandler validationHandler)
                : base(fromDic, msg, nullable, validationHandler)
        {
            _fromDictionaryName = fromDic;
            _inDictionaryName = inDic;
        }

        protected override bool CheckProperty(Object prop, Object obj, ValidationResultObjectType type, string name)
		{
            if (IsNullable && prop.ToString() == "") // Don't check empty GUIDs for nullable props
				return true;

            GetProperty(obj, type, _fromDictionaryName);
            Object keys = GetProperty(prop, type, "Keys");
            Object indic = GetProperty(obj, type, _inDictionaryName);
            MemberInfo mi = GetMember(indic, type, "ContainsKey");
            
            // Call dictionary.containsKey(key) for each key
            if (!(mi is MethodInfo))
                ValidationHandler.Handle(obj, type, name, S._S("{0} {1}: Dictionary '{2}' is not valid", type, name, _inDictionaryName));
            MethodInfo mtd = (MethodInfo)mi;
            return ((IEnumerable)keys).Cast<Object>()
                .Select(key => mtd.Invoke(indic, new object[] { key }))
                .All(r => r.Equals(true));
        }
    }

    /// <summary>
    /// Special subclass of PropertyValidator that is there to fill the property with the value of another
    /// </summary>
    internal class PropertyFill : PropertyValidator
    {
        private readonly String _propertyToGetValueFrom;
        private readonly bool _bTreatEmptyAsNull;

        public PropertyFill(String prop, String propFrom, bool treatEmptyAsNull, IValidationHandler validationHandler)
            : base(prop, "", true, validationHandler)
        {
            _propertyToGetValueFrom = propFrom;
            _bTreatEmptyAsNull = treatEmptyAsNull;
        }

        protected override void PreCheck(Object prop, Object obj, ValidationResultObjectType type, string name)
        {
            if (prop == null || (_bTreatEmptyAsNull && prop.ToString() == "" ))
            {
                // Property is not set, get the value from the other property
                Object propToRef = GetProperty(obj, type, _propertyToGetValueFrom);
                MemberInfo mi = GetMember(obj, type, Property);
                if (mi is FieldInfo)
                    ((FieldInfo)mi).SetValue(obj, propToRef);
                else if (mi is PropertyInfo)
                    ((PropertyInfo)mi).SetValue(obj, propToRef, null);
                else
                    ValidationHandler.Handle(obj, type, name, S._S("{0} {1}: Problems with '{2}' property", type, name, Property));
            }
        }
    }
}
