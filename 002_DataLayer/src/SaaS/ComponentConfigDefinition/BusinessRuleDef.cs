/*
 * Business rules as metadata: a set of trigger event flags, optional field-level trigger
 * conditions, an optional conditional expression and an action definition whose concrete type
 * depends on ActionType. BusinessRuleDefJsonConverter reads ActionType first, creates the matching
 * QuickActionMetaData subtype, and then lets Newtonsoft fill in the rest. Both converters decline
 * writing, so output uses default serialization. Trigger values read from date tokens are kept as
 * DateTime. DesignerBusinessRuleDef copies a rule and adds its condition printed as text.
 */
using MetaDataDefinition.Attributes;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SaaS.Shared.Configuration;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using JsonReadWrite;
using JsonReadWrite.Converters;
using JsonReadWrite.Extensions;
using DataLayer.Extensions;
using DataLayer.Expressions;
using DataLayer;
using static DataLayer.ExpressionStatus;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;

namespace SaaS.ComponentConfigDefinition
{
    /// <summary>
    /// One field-level condition. Which of FromValue and ToValue matter depends on Type, as
    /// ToString shows.
    /// </summary>
    public class BusinessRuleTriggerCondition : INonCacheableMetadata, System.ICloneable
    {
        public string FieldName;

        public BusinessRuleTriggerConditionType Type;

        [JsonConverter(typeof(BusinessRuleTriggerValueJsonConverter))]
        public object FromValue;

        [JsonConverter(typeof(BusinessRuleTriggerValueJsonConverter))]
        public object ToValue;

        /// <summary>
        /// Shallow copy: FromValue and ToValue objects are shared with the original.
        /// </summary>
        public object Clone()
        {
            return new BusinessRuleTriggerCondition()
            {
                FieldName = FieldName,
                FromValue = FromValue,
                ToValue = ToValue,
                Type = Type
            };
        }

        /// <summary>
        /// Changed prints only field and type. ChangedFrom shows FromValue, ChangedTo and SetTo
        /// show ToValue, and any other type shows both as from--&gt;to. Example: field Status, type
        /// ChangedTo, value Closed gives Status ChangedTo 'Closed'.
        /// </summary>
        public override string ToString()
        {
            if (Type == BusinessRuleTriggerConditionType.Changed)
            {
                return string.Format("{0} {1}", FieldName, Type);
            }
            return string.Format("{0} {1} '{2}'", FieldName, Type,
                Type == BusinessRuleTriggerConditionType.ChangedFrom ? FromValue :
                Type == BusinessRuleTriggerConditionType.ChangedTo || Type == BusinessRuleTriggerConditionType.SetTo ? ToValue : FromValue + "-->" + ToValue);
        }
    }

    public class BusinessRuleTriggerConditionOld
    {
        public string TriggerFieldName;
        public bool CheckFromValue;
        public object TriggerFromValue;
        public bool CheckToValue;
        public object TriggerToValue;
    }

    [DebuggerDisplay("{Name}  (BusinessRuleDef)")]
    [JsonConverter(typeof(BusinessRuleDefJsonConverter))]
    public class BusinessRuleDef: IBusinessRuleDef, INonCacheableMetadata, System.ICloneable, IPermission
    {
        /// <summary>
        /// Each value is a distinct power of two, so one rule can listen to several events.
        /// Example: Insert | Update is 17.
        /// </summary>
        [System.Flags]
        public enum Event
        {
            Insert = 1, 
            UpdateField = 2, 
            Delete = 4, 
            Initialize = 8,
            Update = 16,
            InitializeField = 32,
            Link = 64,
            Unlink = 128,
            BeforeInsert = 256,
            AfterInsert = 512,
            AfterUpdate = 1024,
            Modify = 2048,
            Remove = 4096,
            RelationshipInsert = 8192,
            RelationshipDelete = 16384,
            AfterCreateRecordRelationship = 32768,
            AfterRemoveRecordRelationship = 65536,
            AfterCommitCreatedRecord = 131072,
            AfterCommitUpdatedRecord = 262144,
            AfterCommitDeletedRecord = 524288,
            AfterCreatedRecordInQueue = 1048576,
            AfterUpdatedRecordInQueue = 2097152,
            AfterUpdatedRecordInQueueAsync = 4194304
        }

        [IdAttribute]
        public string Name { get; set; }

        public string Description { get; set; }

        public Event TriggerEvent;

        public string ActionType;

        public string ObjectId;

        /// <summary>
        /// Starts empty, but Clone and the designer copy keep null if it was set to null.
        /// </summary>
        public List<BusinessRuleTriggerCondition> TriggerConditions = new List<BusinessRuleTriggerCondition>();

        [ObjectTypeFieldAttribute]
        public string TableRef;

        public string OtherTableRef;

        public string RelationshipTag;

        public bool Disable;

        /// <summary>
        /// Names ResolveType below as the method that picks the concrete type of ActionDefinition
        /// from ActionType.
        /// </summary>
        [TypeResolver(Type = typeof(BusinessRuleDef), Method = "ResolveType", ForMember = "ActionDefinition")]
        public QuickActionMetaData ActionDefinition;
        /// <summary>
        /// Copies the condition list but shares its condition objects. ActionDefinition and
        /// ConditionalExpression are cloned when present.
        /// </summary>
        public object Clone()
        {
            return new BusinessRuleDef()
            {
                Name = Name,
                Description = Description,
                TriggerEvent = TriggerEvent,
                ActionType = ActionType,
                ObjectId = ObjectId,
                TriggerConditions = TriggerConditions == null ? null : new List<BusinessRuleTriggerCondition>(TriggerConditions),
                TableRef = TableRef,
                OtherTableRef = OtherTableRef,
                RelationshipTag = RelationshipTag,
                Disable = Disable,
                ActionDefinition = ActionDefinition?.Clone() as QuickActionMetaData,
                ConditionalExpression = ConditionalExpression?.Clone() as ExpressionMetaData,
                Permissions = Permissions,
                DiagramDef = DiagramDef,
            };
        }

        /// <summary>
        /// Expects args.Container to be a BusinessRuleDef whose ActionType is already known; the
        /// cast throws for any other container.
        /// </summary>
        public static void ResolveType(object eventSource, TypedObjectJsonSink.ResolveTypeArgs args)
        {
            var businessRule = (BusinessRuleDef)args.Container;
            var actionType = businessRule.ActionType;
            args.ActualMemberType = QuickActionMetaData.GetRuntimeTypeByActionType(actionType);
        }

        public ExpressionMetaData ConditionalExpression { get; set; }

        public Permissions? Permissions { get; set; }

        /// <summary>
        /// Nullable in the database and skipped by JsonReadWrite serialization.
        /// </summary>
        [DBField(Nullable = true)]
        [JsonReadWrite.JsonIgnore]
        public string DiagramDef { get; set; }
    }

    public class BusinessRuleDefJsonConverter : JsonConverter
    {
        /// <summary>
        /// IsAssignableFrom also accepts derived types such as DesignerBusinessRuleDef.
        /// </summary>
        private readonly Type CanConvertTypeCache = typeof(BusinessRuleDef);
        private static readonly IConfigurationProvider _config = ConfigurationFactory.GetConfiguration();

        /// <summary>
        /// Returning false makes Newtonsoft write rules with its default writer, so WriteJson is
        /// never reached.
        /// </summary>
        public override bool CanWrite
        {
            get { return false; }
        }

        public override bool CanConvert(Type objectType)
        {
            return CanConvertTypeCache.IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            // The whole object is loaded first, so ActionType can be read wherever it appears
            // among the properties.
            var jObject = JObject.Load(reader);
            string actionType = jObject.Value<string>(nameof(BusinessRuleDef.ActionType));
            // A missing or null ActionType fails the read, because the action's concrete type
            // cannot be chosen without it.
            if (actionType == null)
            {
                throw new System.NotSupportedException("Action type is required.");
            }
            var concreteActionType = new QuickActionMetaDataJsonConverter().ResolveType(actionType);
            // ActionDefinition is created with the concrete type up front, so Populate has an
            // instance of the right type to fill.
            var bussRule = new BusinessRuleDef
            {
                ActionDefinition = (QuickActionMetaData)System.Activator.CreateInstance(concreteActionType)
            };

            // Populating an existing instance, instead of deserializing a new one, keeps this
            // converter from being invoked again on the same object.
            serializer.Populate(jObject.CreateMaxDepthReader(), bussRule);
            return bussRule;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }

    public class BusinessRuleTriggerValueJsonConverter : JsonConverter
    {
        public override bool CanWrite
        {
            get { return false; }
        }

        /// <summary>
        /// Accepts any type; it only takes effect where the JsonConverter attribute places it on
        /// FromValue and ToValue.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return true;
        }

        /// <summary>
        /// Null stays null. A date token is deserialized as DateTime; all other tokens use the
        /// requested type.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            if (reader.TokenType == JsonToken.Date)
            {
                objectType = typeof(DateTime);
            }

            return serializer.Deserialize(reader, objectType);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }


    public sealed class DesignerBusinessRuleDef : BusinessRuleDef
    {
        public string ConditionalExpressionText { get; set; }

        /// <summary>
        /// Returns null for a null rule. Unlike Clone, it requires ActionDefinition to be set and
        /// leaves out DiagramDef. The condition is printed 80 columns wide with detailed validation
        /// off, and the text is empty when there is no expression.
        /// </summary>
        public static DesignerBusinessRuleDef CreateFromBusinessRuleDef(BusinessRuleDef businessRule, ISessionContext sessionContext)
        {
            if (businessRule != null)
            {
                return new DesignerBusinessRuleDef
                {
                    Name = businessRule.Name,
                    Description = businessRule.Description,
                    TriggerEvent = businessRule.TriggerEvent,
                    ActionType = businessRule.ActionType,
                    ObjectId = businessRule.ObjectId,
                    TriggerConditions = businessRule.TriggerConditions == null ? null : new List<BusinessRuleTriggerCondition>(businessRule.TriggerConditions),
                    OtherTableRef = businessRule.OtherTableRef,
                    TableRef = businessRule.TableRef,
                    RelationshipTag = businessRule.RelationshipTag,
                    Disable = businessRule.Disable,
                    Permissions = businessRule.Permissions,
                    ActionDefinition = businessRule.ActionDefinition.Clone() as QuickActionMetaData,
                    ConditionalExpression = businessRule.ConditionalExpression == null ? null : businessRule.ConditionalExpression.Clone() as ExpressionMetaData,
                    ConditionalExpressionText = businessRule.ConditionalExpression == null ? string.Empty : 
                    ExpressionPrinter.ExpressionToString(businessRule.ConditionalExpression, sessionContext, width: 80, status: new Status(sessionContext, businessRule.TableRef) { doDetailedValidation = false })
                };
            }
            return null;
        }
    }
}
