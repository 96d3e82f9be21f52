/*
 * Holds one permission entry's right bits as a default value and a current value, both starting as
 * None, with metadata taken from a ModuleRightDefinitionAttribute.
 * ApplyDefaultValue(SecurityRight) sets both values, DisableAll clears only the current bits, and
 * GetModuleRightInfoItem copies the metadata and current bits into a ModuleRightInfoItem.
 */
using System;
using DataLayer;

namespace DataLayer.Security.AccessRights
{
	/// <summary>
	/// This class defines the properties and a "feature map" for an entry in a permission list, 
	/// for a current logged in user.
	/// </summary>
	public class ModuleRightDefinition
	{

		/// <summary>
		/// Contains the default bits
		/// </summary>
		protected SecurityRight DefaultValue=SecurityRight.None;

		/// <summary>
		/// Contains the currently "active" bits
		/// </summary>
		protected SecurityRight CombinedValue=SecurityRight.None;

		/// <summary>
		/// Stays null after the parameterless constructor, so ID, Name, Description, Alias,
		/// ViewVerb and GetModuleRightInfoItem need it set first.
		/// </summary>
		protected ModuleRightDefinitionAttribute Information=null;

		public SecurityRight Value
		{
			get { return CombinedValue; }
			set { CombinedValue=value; }
		}

		public string ID { get { return Information.ID; } }

		public string Name { get { return Information.Name; } }

		public string Description { get { return S._S(Information.Description); } }

		public string Alias { get { return S._S(Information.Alias); } }

		public string ViewVerb { get { return Information.ViewVerb; } }

		public string SettingType { get; private set; }

		public ModuleRightDefinition()
		{
			// Uses the runtime type, so a derived class reports its own class name.
			SettingType=GetType().Name;
		}

		public ModuleRightDefinition(ModuleRightDefinitionAttribute defaults)
		{
			SettingType=GetType().Name;
			try
			{
				Information=defaults;
			}
			catch(Exception)
			{
				throw new Exception(S._S("Class not properly attributed !"));
			}
		}

		public virtual void ApplyDefaultValue(Attribute defaults)
		{
			throw new NotImplementedException("Can't apply default values");
		}

		/// <summary>
		/// Sets both values, so afterwards the current bits equal the default.
		/// </summary>
		public virtual void ApplyDefaultValue(SecurityRight defaults)
		{
			DefaultValue=defaults;
			CombinedValue=defaults;
		}

		public virtual bool IsDefault()
		{
			// The base class reports default whatever the current bits are.
			return true;
		}

		public virtual void EnableAll()
		{
			throw new NotImplementedException("Can't enable features !");
		}

		public virtual void DisableAll()
		{
			CombinedValue=SecurityRight.None;
		}

		public ModuleRightInfoItem GetModuleRightInfoItem()
		{
			// Value carries the current combined bits as an int, not DefaultValue.
			return new ModuleRightInfoItem()
			{
				Alias=Alias, 
				Description=Description,
				Name=Name,
				Type=SettingType,
				Value=(int)Value,
			};
		}
	}
}
