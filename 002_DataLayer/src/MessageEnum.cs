/*
 * Declares one enum whose members act as message keys, each carrying two attributes. The first is
 * a StringSeverity attribute holding a MessageLogSeverityEnum level (Error, Warning, Information
 * or Validation). The second is a StringValue attribute holding the message text. The enum has no
 * methods, so a member's level and wording exist only in these attributes, and anything that
 * reports a member has to read them from there. Message texts mark substitution slots in braces:
 * some by name, as in {type}; some by position, as in {0}; and a few with doubled braces, as in
 * {{0}}. No member is given an explicit number, so each one's integer value is its position in the
 * list, counted from zero.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Linq;
using ServiceManager.MetaDataDefinition;

namespace DataLayer
{
	/// <summary>
	/// Members take consecutive integer values in declaration order:
	/// NoneOrMultipleIdAttributeInType is 0, IdMemberIsNotAFieldInType is 1, and so on. Inserting
	/// or deleting a member anywhere except after the last one shifts the value of every member
	/// below it, while adding at the end leaves all existing values unchanged.
	/// default(MessageEnum), and any uninitialized MessageEnum field, is
	/// NoneOrMultipleIdAttributeInType, not the member named None.
	/// </summary>
	public enum MessageEnum
	{
		/// <summary>
		/// This member and the next each report a problem found on a single type. Their only slot
		/// is {type}, so each message names exactly one offending type. For a type carrying two id
		/// attributes the text reads "multiple id attributes or no id attribute in type X", with X
		/// standing for whatever string fills the slot. The same wording covers both the
		/// zero-attribute case and the many-attribute case, so the message itself does not say
		/// which one happened.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("multiple id attributes or no id attribute in type {type}")]
		NoneOrMultipleIdAttributeInType,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("id member is not a field in type {type}")]
		IdMemberIsNotAFieldInType,
		/// <summary>
		/// In the next three messages, the words before the first colon name the operation that
		/// raised the problem (MoveToBase, GeAllForAllPerspectives, converter.MergeAllTables). Each
		/// prefix appears in only one template in this enum. Searching a log for one of these
		/// prefixes therefore leads straight back to one member. Keep the spelling exactly as
		/// written, or such searches stop matching.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("MoveToBase perspective: {type}: multiple id fields are not supported")]
		MoveToBasePerspectiveMultipleIdFieldsAreNotSupported,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("GeAllForAllPerspectives: not supported: multiple id columns in {type} type:")]
		GeAllForAllPerspectivesNotSupportedMultipleIdColumns,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("converter.MergeAllTables: no id attribute or more than one id attribute in {type}")]
		ConverterMergeAllTablesNoIdAttributeOrMoreThanOneIdAttribute,
		/// <summary>
		/// The duplicate checks here each use a different slot name: {typeName}, {ruleType},
		/// {filename} and {rulename}. Because the slot name is part of the stored text, renaming
		/// one changes what any substitution step has to look for in that template. The severity
		/// stays Error throughout, so a duplicate of any of these kinds is reported at the same
		/// level.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("duplicate def type: {typeName}")]
		DuplicateDefType,
		/// <summary>
		/// This message and DataSourceTypeMustImplementIDataSource further down have no slots, so
		/// they are reported word for word. Each names the base type or interface that a configured
		/// type is expected to derive from or implement. Neither text says which type failed, so
		/// nothing beyond the fixed wording reaches the log from the message itself.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("writerType must inherit from DefinitionWriter")]
		WriterTypeMustInheritFromDefinitionWriter,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Unable to read the file: {filename}")]
		UnableToReadTheFile,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("duplicate definition group: {ruleType}")]
		DuplicateDefinitionGroup,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("multiple modifiedDefinitions elements are not allowed")]
		MultipleModifiedDefinitionsElementsAreNotAllowed,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("duplicate definition file: {filename}")]
		DuplicateDefinitionFile,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("duplicate child element rule: {rulename}")]
		DuplicateChildElementRule,
		/// <summary>
		/// The slot is spelled {RuleRefInternal}, with capital letters, unlike the lower-case slots
		/// around it. A slot name is matched only in the form it has inside the braces, so keep the
		/// casing exactly as it is when the wording is edited.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("can't resolve rule reference: rule not found: {RuleRefInternal}")]
		CantResolveRuleReferenceRuleNotFound,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("DataSourceType must implement IDataSource")]
		DataSourceTypeMustImplementIDataSource,
		/// <summary>
		/// This is the only template in this part with two related revision slots. Filling
		/// {DatabaseRevision} with 12 and {ActualDatabaseRevision} with 11 gives "this converter
		/// expects database revision 12. actual database revision is 11. please run system table
		/// upgrade utility." The text tells the reader what to do next, which few other messages
		/// here do.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("this converter expects database revision {DatabaseRevision}. actual database revision is {ActualDatabaseRevision}. please run system table upgrade utility.")]
		DatabaseRevisionIssue,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("MetaInserter: not supported: multiple id columns in {metaType} type")]
		MetaInserterNotSupportedMultipleIdColumns,
		/// <summary>
		/// The XML-reading messages that start here vary the case of their slot names: {nodetype},
		/// {NodeType} and {nodeType} all occur. {nodeRule} and {nodeRuleName} also both occur. Each
		/// template contains only the exact spelling shown in it, so values keyed on one spelling
		/// cannot fill a template that uses another.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("xml ReadStringContent: invalid node type: {nodetype}")]
		XmlReadStringContentInvalidNodeType,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("xml ReadStringContent: unexpected node in string content: {nodetype}")]
		XmlReadStringContentUnexpectedNode,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("unimplemented NodeRule type: {nodetype}")]
		UnimplementedNodeRuleType,
		/// <summary>
		/// BadXmlNodeTypeForNodeTypeShouldBeXmlNodeTypeElement and BadXmlNodeTypeForNode share
		/// identical text and severity. The templates at 62, 68 and 74 differ from them only in
		/// capitalization, a trailing period or the slot name {nodeRuleName}. In a log these lines
		/// look almost the same, so only the enum member that was reported tells them apart.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("bad xml node type: {NodeType} for node rule {nodeRule}. Should be XmlNodeType.Element")]
		BadXmlNodeTypeForNodeTypeShouldBeXmlNodeTypeElement,
		/// <summary>
		/// This message states its own rule. A ListElement node may have attributes only when its
		/// rule specifies renameTo, because a wrapper object created around the list is what holds
		/// those attributes. It has no slots, so the log line does not name the offending node.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("for ListElement node to have attributes, its rule must have renameTo specified (and the wrapper object will be created around the list to hold these attributes)")]
		ListElementNodeToHaveAttributges,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("unexpected rule type inside ListElement: {nodetype}")]
		UnexpectedRuleTypeInsideListElement,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("bad xml node type: {NodeType} for node rule {nodeRule}. Should be XmlNodeType.Element")]
		BadXmlNodeTypeForNode,
		/// <summary>
		/// These two messages belong to the enum-node rule. The first reports a child node count
		/// other than 0. The second reports a value outside the allowed set, filling {nodevalue}
		/// with what was read and {possibleValues} with the allowed choices. For example, reading
		/// "Maybe" against the choices "Yes, No" would log "bad enum node value: Maybe. should be
		/// one of Yes, No".
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("bad xml child node count for enum node rule: {nodeRuleName}. Should be 0.")]
		BadXmlChildNodeCountForEnumNodeRule,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("bad enum node value: {nodevalue}. should be one of {possibleValues}")]
		BadEnumNodeValue,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Bad xml node type: {NodeType} for node rule {nodeRuleName}. Should be XmlNodeType.Element")]
		BadXmlNodeTypeForNodeRule,
		/// <summary>
		/// Both messages concern a child literal element. The first reports the wrong node type,
		/// using {NodeType} and {nodeRule}. The second reports a missing member name, using
		/// {NodeName}. {NodeName} also appears in BadXmlNodeTypeForChildNameNodeName below,
		/// alongside {ChildName}.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Bad node type: {NodeType} for child literal element for {nodeRule}")]
		BadNodeType,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Member name not specified for child literal element for {NodeName}")]
		MemberNameNotSpecifiedForChildLiteralElement,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Bad xml node type: {NodeType} for node rule {nodeRule}. Should be XmlNodeType.Element.")]
		BadXmlNodeTypeForNodeRuleTwo,
		/// <summary>
		/// For a text node rule, the checks expect exactly one child node, and that child must be
		/// of type XmlNodeType.Text. These are the two ways such a node can fail, each with its own
		/// member. Both name the rule through {nodeRuleName}.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Bad xml child node count for text node rule: {nodeRuleName}. Should be 1")]
		BadXmlChildNodeCountForTextNodeRule,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("bad xml child node type for text node rule: {nodeRuleName}. Should be XmlNodeType.Text.")]
		BadXmlChildNodeCountForTextNodeRuleElement,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("bad xml node type: {NodeType} for node rule {nodeRuleName}. Should be XmlNodeType.Element.")]
		BadXmlNodeTypeForNodeRuleShouldBeElement,
		/// <summary>
		/// The boolean node rule has four failure messages. The first two differ only in the
		/// expected child count: 0 in the first, 1 in the second. The third expects the attribute
		/// name 'Value'. The fourth expects the text true or false. All four fill only
		/// {nodeRuleName}, so the actual count, name or value read is not part of the logged text.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("bad xml child node count for boolean node rule: {nodeRuleName}. Should be 0.")]
		BadXmlNodeTypeForNodeBooleanRuleShouldBeElementZero,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("bad xml child node count for boolean node rule: {nodeRuleName}. Should be 1.")]
		BadXmlNodeTypeForNodeBooleanRuleShouldBeElementOne,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("bad xml attribute name for boolean node rule: {nodeRuleName}. Should be 'Value'.")]
		BadXmlNodeTypeForNodeBooleanRuleShouldBeElementValue,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Bad value for boolean element: {nodeRuleName}. Should be true or false.")]
		BadXmlNodeTypeForNodeBooleanRuleValue,
		/// <summary>
		/// The stored text is about an unrecognized child element, reported as {ChildName} inside
		/// {NodeName}. The member name speaks of a node type, so choose this member by its text. If
		/// ChildName is Foo and NodeName is Bar, the message reads "unrecognized element: Foo
		/// inside Bar element".
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("unrecognized element: {ChildName} inside {NodeName} element")]
		BadXmlNodeTypeForChildNameNodeName,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("unknown XML node type: {nodeType}")]
		UnknownXmlNodeType,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Source has not been set")]
		SourceHasNotBeenSet,
		/// <summary>
		/// This message has four slots in a fixed order: {Type}, {Name}, {Id} and {Perspective}. A
		/// definition of type T named N with id 7 in perspective P produces "Failed to convert
		/// definition to JSON format -&gt; T : N (7) | P". The separators -&gt;, :, parentheses and
		/// | are literal, so the log line splits back into those four parts.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Failed to convert definition to JSON format -> {Type} : {Name} ({Id}) | {Perspective}")]
		FusionToJsonConversionFailed,
		/// <summary>
		/// The two mismatch checks that follow compare a value held outside a definition with the
		/// same value stored inside it. Both use {currentId} and {currentPerspective}. The first
		/// adds {ID} for the inner id; the second adds lower-case {perspective} for the inner
		/// perspective. PerspectiveInsideDefinition further down covers a similar comparison using
		/// {Perspective} and {m_perspective}.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("id for definition {currentId} does not match the id inside the definition {ID}. perspective {currentPerspective}")]
		IdForDefinitionDoesNotMatchUp,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("perspective ({currentPerspective}) for definition {currentId} does not match the perspective stored inside the definition ({perspective})")]
		PerspectiveForDefinitionDoesNotMatchUp,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Could not insert metadata object on untyped object: {untyped}")]
		OnUntypedObject,
		/// <summary>
		/// Two of this template's slots carry an m_ prefix, {m_currentPerspective} and
		/// {m_currentId}, while {conversionElementName} and {name} do not. These are literal slot
		/// names, and the prefix is part of each name.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("duplicate name for {conversionElementName} definition. perspective {m_currentPerspective} id {m_currentId} name {name}")]
		DuplicateNameDefinition,
		/// <summary>
		/// None has integer value 44 because of its position, so it is neither the zero value nor a
		/// marker for the absence of a message. Its text says only that the failure is not
		/// documented. Code that tests for "no message" by comparing against None, or against 0,
		/// gets different answers.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("This exception is not documented. It is unknown why it failed.")]
		None,
		/// <summary>
		/// These three constraint messages are Error severity. CouldNotResolveConstraint tells the
		/// reader the constraint will be ignored, yet it keeps the Error level. The
		/// relationship-constraint messages that follow, which also say "will be ignored", are
		/// Warning.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("source field not found in the constraint")]
		SourceFIeldNotFoundInTheConstraint,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Target field not found in the constraint")]
		TargetFieldNotFoundInTheConstraint,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("The following constraint cannot be resolved and will be ignored: {CONSTRAINT}")]
		CouldNotResolveConstraint,
		/// <summary>
		/// This is where upper-case slots begin: {BUSINESSOBJECTNAME}, {FIELDNAME},
		/// {RELATIONSHIPNAME}, {CONSTRAINT}, {VALUE} and {TYPE}. Most messages using this style are
		/// Warnings that end by saying the item will be ignored or is not supported by SaaS.
		/// AutoFillRuleIsBasedOnMissingField is one exception, at Error level. Square brackets
		/// around the slots are literal, so a field Status on object Incident appears as
		/// [Incident.Status].
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("[{BUSINESSOBJECTNAME}.{FIELDNAME}] field has a <validation> rule constraint which cannot be resolved and will be ignored: {CONSTRAINT}")]
		FailedToResolveRelationshipValidationConstraint,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("[{RELATIONSHIPNAME}] relationship has a constraint which cannot be resolved and will be ignored: {CONSTRAINT}")]
		FailedToResolveRelationshipConstraint,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("[{RELATIONSHIPNAME}] relationship has a push constraint which cannot be resolved and will be ignored: {CONSTRAINT}")]
		FailedToResolveRelationshipPushConstraint,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("[{RELATIONSHIPNAME}] relationship has a push constraint which contains [{VALUE}] assignable value of the unsupported [{TYPE}] type")]
		FailedToResolveRelationshipPushConstraintValue,
		/// <summary>
		/// The text states the consequence: a constraint relationship with no constraints based on
		/// link fields will not be converted. It is still only Warning severity, like its
		/// neighbours.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("[{RELATIONSHIPNAME}] constraint relationship does not define constraints based on link fields. This relationship will not be converted to SaaS because it does not support this type of constraints.")]
		RelationshipNoLinkFieldConstraint,
		/// <summary>
		/// The modifiedDefinition member-assign messages run from here to
		/// ModifiedDefinitionKeyNotFound. Two of them share the slot {FullName}: one for an
		/// unsupported dictionary key type and one for an unsupported container type. Only the
		/// member reported tells which of the two cases it was. ModifiedDefinitionKeyNotFound's
		/// text, "Could not find key: {key}", does not mention modifiedDefinition at all.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("modifiedDefinition member assign: unsupported dictionary key type: {FullName}")]
		ModifiedDefinitionMemberAssignUnsupported,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("modifiedDefinition member assign: expected integer as list index, got {name}")]
		ModifiedDefinitionMemberAssignInteger,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("modifiedDefinition member assign: ambiguous member name")]
		ModifiedDefinitionMemberAssignAmbiguous,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("modifiedDefinition member assign: unsupported container type: {FullName}")]
		ModifiedDefinitionMemberAssignUnsupportedContainer,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("modifiedDefinition: wrong expression: {value}")]
		ModifiedDefinitionWrongExpression,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("modifiedDefinition: assignment to class members is not supported.")]
		ModifiedDefinitionClassMembersNotSupported,
		/// <summary>
		/// ModifiedDefinitionBug has a fixed, slot-free text. Besides the member itself, only the
		/// surrounding log context can show where it was raised.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("modifiedDefinition: bug.")]
		ModifiedDefinitionBug,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Could not find key: {key}")]
		ModifiedDefinitionKeyNotFound,
		/// <summary>
		/// The ProcessConstantRule messages come in two groups: these two here, and four more
		/// starting at ProcessConstantRuleBadValueRule further down. The one here that fills {s}
		/// reports a bad from value. ProcessConstantRuleValueDoesNotMatch further down fills
		/// {value} and {expectedValue}, in that order.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("ProcessConstantRule: blank value does not match")]
		ProcessConstantRuleBlankValue,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("ProcessConstantRule: bad from value: {s}")]
		ProcessConstantRuleBadValue,
		/// <summary>
		/// The text points to a child message for the cause. The entry is expected to travel with
		/// nested detail. Its three slots name the object: {objectId}, {name} and {action}. For
		/// object 42, named X, on action Save, the text starts "ObjectId:42 Name:X action:Save
		/// threw an uncaught exception".
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("ObjectId:{objectId} Name:{name} action:{action} threw an uncaught exception for an unknown reason. See child message.")]
		PostProcessorUncaughtException,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("metadata corrupted: DisplayFieldRef")]
		MetadataCorruptedDisplayFieldRef,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("metadata corrupted: AuditedFieldsAndRelationships")]
		MetadataCorruptedAuditedFieldsAndRelationships,
		/// <summary>
		/// Go by the text here: it reports a child node, {childNodeName}, occurring more than once
		/// inside {nodeName}. Within the node checked, each named child node is allowed to appear
		/// at most once.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("child node {childNodeName} occurs more than once inside node {nodeName}")]
		BadXmlNodeTypeForNodeBooleanChildRuleValue,
		/// <summary>
		/// From here down to FieldIsNotFoundInRelation, several texts end with a period followed by
		/// a space. The trailing space is part of the stored value, so anything joined after these
		/// texts begins one space later. MetadataNotWritten and AmbiguousFieldName share the text
		/// "Metadata not written".
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("in table validation rule")]
		InTableValidationRule,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Metadata not written")]
		MetadataNotWritten,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Metadata not written")]
		AmbiguousFieldName,
		/// <summary>
		/// The field-resolution messages that follow separate the outcomes of looking a field up.
		/// It may be found in both tables, in no table, not in the table while relationships are
		/// still unprocessed, nowhere at all, or not in the named table {tableName}. Choose the
		/// member matching the branch reached, because the texts are what tell these outcomes apart
		/// in a log.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("ambiguity: field is in both tables. ")]
		AmbiguousFieldNameBothTables,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("no table is found for that field. ")]
		NoTableIsFoundForThatField,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("field is not found in table (and relationships are not processed yet). ")]
		FieldIsNotFoundInTableAndRelationshipsAreNotProcessedYet,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("field is nowhere to be found, this typically occurs when a field has been removed from a business object def but not other definitions. ")]
		FieldIsNowhereToBeFound,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Field is not found in table '{tableName}'. ")]
		FieldIsNotFoundInTable,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Field is not found (in relation). ")]
		FieldIsNotFoundInRelation,
		/// <summary>
		/// FailedResolveFieldNoRelationshipFound has three slots: {QUALIFIEDFIELDNAME},
		/// {SOURCEBUSINESSOBJECTNAME} and {TARGETBUSINESSOBJECTNAME}. It is Warning severity, while
		/// the field-not-found messages around it are Error. A missing relationship between two
		/// objects is therefore logged at a lower level than a missing field.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("[{QUALIFIEDFIELDNAME}] field cannot be resolved because there is no relationship found between [{SOURCEBUSINESSOBJECTNAME}] and [{TARGETBUSINESSOBJECTNAME}] business objects to resolve the field reference")]
		FailedResolveFieldNoRelationshipFound,
		/// <summary>
		/// CantGoHere, CantHappenWeAlready and CantHappenWeAlreadyShouldHaveBeenThere report states
		/// their texts call unreachable. The last two share the exact text "can't happen - we
		/// already should have been there". None of the three has a slot.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Cant Go Here. ")]
		CantGoHere,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Field Is Not Found (wrong relation). ")]
		FieldIsNotFound,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Field Is Not Found (wrong relation - WONT SELECT SINGLE RECORD). ")]
		FieldIsNotFoundSingleRecord,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Bad Field Name Syntax. ")]
		BadFieldNameSyntax,
		/// <summary>
		/// This text is longer than most because it also gives the likely cause, a renamed or
		/// replaced relationship, and where to check for the name. It has no slot, so the log line
		/// does not show which relationship was missing.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Relationship in this field is not found. This can occur when a relationship is renamed or replaced with a new one. Check to see if this relationship's name exists and is consistent in fusiondefs table. ")]
		RelationshipInThisFieldIsNotFound,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Unable to resolve field from related table. ")]
		UnableToResolveFIeldFromRelatedTable,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Related field not found. ")]
		RelatedFieldNotFound,
		/// <summary>
		/// AmbiguousRelation names the relation through {relationName}. NoRelationship and
		/// RelationshipAmbiguity carry no names. RelatedFieldIsUnrelated and
		/// LinkTargetTableIsInconsistent each pair one value with {relationshipName}.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Ambiguous relation: {relationName}")]
		AmbiguousRelation,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("No relationship")]
		NoRelationship,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Relationship ambiguity")]
		RelationshipAmbiguity,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("related field {relationshipField} is unrelated to the relationship: {relationshipName}")]
		RelatedFieldIsUnrelated,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("link target table {linkTargetTable} is inconsistent with link relationship {relationshipName}")]
		LinkTargetTableIsInconsistent,
		/// <summary>
		/// Exactly one rule is allowed per purpose. This message fills {PURPOSE} when more than one
		/// rule is found, so a purpose with three matching rules logs a single line naming that
		/// purpose.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("More than one rule associated to [{PURPOSE}] purpose found. ")]
		FindRuleByPurposeMoreThanOneRuleWithThisPurpose,
		/// <summary>
		/// The envelope checks that follow compare an id or name stored inside a definition with
		/// the one on its envelope. Each uses two slots: here {gridName} and {defName}.
		/// NameInsideDefDiffersFromNameOnTheEnvelope uses {relationshipName} and {defName}, and
		/// TableDefInsideDef uses {tableName} and {defName}.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("id inside def {gridName} differs from id on the envelope {defName}")]
		IdInsideDefDiffersFromId,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Category other than STANDARD is not expected.")]
		CategoryOtherThanStandardIsNotExpected,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("most unexpected: BaseObject missing.")]
		MostedUnexpectedBaseObjectMissing,
		/// <summary>
		/// Two list-definition messages start with the literal prefix "List def:". The second fills
		/// {sCategory} with the column category that was read. UnexpectedColumnAlignment, next,
		/// uses {sAlignment} in the same way.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("List def: unexpected RelationshipName")]
		GridDefUnexpectedRelationshipName,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("List def: unexpected column category {sCategory}")]
		GridDefUnexpectedColumnCategory,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("unexpected column alignment: {sAlignment}")]
		UnexpectedColumnAlignment,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("LayoutDef: LinkedTo differs from BaseObject")]
		LayoutDefLinkedToDiffers,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("unexpected category: {Category}")]
		UnexpectedCategory,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("name inside def {relationshipName} differs from name on the envelope {defName}")]
		NameInsideDefDiffersFromNameOnTheEnvelope,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("bad value for Category: {sCategory}")]
		BadValueForCategory,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("bad value for GeneratesEvents")]
		BadValueForGeneratesEvents,
		/// <summary>
		/// These checks on the owner derivation specifier and the relationship target cover a
		/// specifier not found in the owner, a specifier naming a different table, and a specifier
		/// naming a table that does not allow subtyping. LinkedToDiffersFromOwner fills {sLinkedTo}
		/// and {ownerAllowedClass}.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("OwnerDerivationSpecifier is not found in owner")]
		OwnerDerivationSpecifierIsNotFoundInOwner,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("OwnerDerivationSpecifier refers to the table different from owner table")]
		OwnerDerivationSpecifierRefersToTheTable2,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("linkedTo ({sLinkedTo}) differs from owner ({ownerAllowedClass})")]
		LinkedToDiffersFromOwner,
		/// <summary>
		/// Unlike its named-slot neighbours, this template uses positional slots {0} and {1},
		/// filled in that order with a business object def name and its id. Under .NET composite
		/// formatting, a positional slot is replaced by the argument at that index.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Could not find businessobjectdef '{0}' of id '{1}' as specified in attribute '[Target]' of this recId. ")]
		RelationshipProcessingTableNotFound,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("ownerDerivationSpecifier refers to the table which does not allow subtyping")]
		OwnerDerivationSpecifierRefersToTheTable,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("target has allowDerived == true  but target table does not allow subtyping")]
		TargetHasAllowDerivedTrue,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("target default subtype object is not a subtype of target")]
		TargetDefaultSubtypeObject,
		/// <summary>
		/// The relationship-shape checks that follow state their rules in their texts: a Contains
		/// relationship cannot be link-based; only Associated can be Reverse; there can be at most
		/// one relationship from owner to target table; at most one relationship between two tables
		/// may be link-based; and a linked relationship must not have relationshipTerms. None of
		/// them has a slot.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Contains relationship can not be link-based")]
		ContainsRelationshipCanNotBeLink,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("unexpected Cardinality.Min")]
		UnexpectedCardinality,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("only Associated can be Reverse")]
		OnlyAssociatedCanBeReverse,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("there is already a different relationship from owner to the target table")]
		ThereIsAlreadyDifferentRelationshipFromOwner,
		/// <summary>
		/// The stored text begins with "and", so it reads as the end of a sentence. Its wording
		/// only makes sense if something is placed before it.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("and reverse relationshiup can't both have termsForUpdate")]
		ReverseRelationshipCantBeBoth,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Only one of all relationship between two given tables may be link-based")]
		OnlyOneOfAllRelationshipBetweenTwoGivenTables,
		/// <summary>
		/// CategoryBad, ReverseBad and ReverseCategoryBad have short fixed texts with no slot. They
		/// report which of the category, the reverse flag, or the two together failed, without
		/// saying on which relationship.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Category Bad")]
		CategoryBad,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Reverse Bad")]
		ReverseBad,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Reverse Category Bad")]
		ReverseCategoryBad,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Linked relationship must not have relationshipTerms")]
		LinkedRelationshipMustNotHaveRelationshipTerms,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("can't happen - we already should have been there")]
		CantHappenWeAlready,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("SubFields absent in table for a field with table validation list")]
		SubFieldsAbsentInTableForField,
		/// <summary>
		/// The three default-value Warnings that follow say the rule will be ignored. The first two
		/// name the system function through {FUNCTION}: the first when the function itself is
		/// unsupported, the second when it takes one or more arguments. The third names a missing
		/// rule by {RULEID}.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("[{BUSINESSOBJECTNAME}.{FIELDNAME}] field has a default value evaluated by [{FUNCTION}] system function which is not supported by SaaS. The rule will be ignored.")]
		DefaultValueSystemFunctionNotSupported,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("[{BUSINESSOBJECTNAME}.{FIELDNAME}] field has a default value evaluated by [{FUNCTION}] system function which takes one or more agruments. This type of functions is not supported by SaaS. The rule will be ignored.")]
		DefaultValueSystemFunctionArgumentsNotSupported,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("[{BUSINESSOBJECTNAME}.{FIELDNAME}] field has a default value evaluated by a missing rule with assigned id of [{RULEID}]. The rule will be ignored.")]
		DefaultValueMissingRule,
		/// <summary>
		/// TableValidate rule checks run from here to DuplicateTableValidationSpecifiedForAField.
		/// SourceAndDisplayFieldsAreInDifferentTables fills {sourceTable} and {displayTable}, so a
		/// mismatch between tables A and B reads "source and display fields are in different tables
		/// A and B". The member after it, despite its name, reports unexpected elements in the
		/// display field.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("unexpected kind of TableValidate rule source field {From}")]
		UnexpectedKindOfTableValidationRule,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("display field not found: {sDisplayField}")]
		DisplayFieldNotFound,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("source and display fields are in different tables {sourceTable} and {displayTable}")]
		SourceAndDisplayFieldsAreInDifferentTables,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("unexpected elements in TableValidate rule display field")]
		SourceAndDisplayFieldsAreInDifferentDisplayTables,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("unexpected elements in TableValidation rule")]
		UnexpectedElementsInTableValidationRule,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Duplicate TableValidation specified for a field")]
		DuplicateTableValidationSpecifiedForAField,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("unexpected value for Enforced behavior")]
		UnexpectedValueForEnforcedBehavior,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("non-integer increment values are not supported")]
		NonIntegerIncrementValuesAreNotSupported,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("unable to create object - name already taken")]
		UnableToCreateObjectNameAlreadyTaken,
		/// <summary>
		/// The SimpleCalculationParser messages carry that literal prefix in their text. The
		/// argument-count checks here are fixed: exactly 3 arguments for IIF and exactly 2 for
		/// CONVERT, whose second argument must be a type name given as a string. Only the first
		/// three fill a slot: {c} for one unexpected input, {t} for a token.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("SimpleCalculationParser: unexpected input: {c}")]
		SimpleCalculationParserUnexpectedInput,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("SimpleCalculationParser: integer expected: {t}")]
		SimpleCalculationParserIntegerExpected,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("SimpleCalculationParser: unexpected boolean value: {t}")]
		SimpleCalculationParserBooleanExpected,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("SimpleCalculationParser: missing ')'")]
		SimpleCalculationParserMissing,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("SimpleCalculationParser: '(' expected")]
		SimpleCalculationParserExpected,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("SimpleCalculationParser: expected exactly 3 arguements to IIF")]
		SimpleCalculationIifArguement,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("SimpleCalculationParser: expected exactly 2 arguements to CONVERT")]
		SimpleCalculationConvert,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("SimpleCalculationParser: 2nd agument to convert should be a type name")]
		SimpleCalculationLiteral,

		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("SimpleCalculationParser: 2nd agument to convert not a string type, unexpected")]
		SimpleCalculationLiteralString,

		/// <summary>
		/// This member and the SimpleCalculation-named ones after it, down to
		/// SimpleCalculationRelationIsTotallyUnrelated, report form layout regions, tabs and
		/// relations. Their texts do not mention the parser, so go by the text. The top-level
		/// region category must be SPLITTER, and a splitter must hold exactly 2 regions. A splitter
		/// with 3 regions logs "should be 2 rather than 3".
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("unexpected top level region category. should be SPLITTER rather than {Category}.")]
		SimpleCalculationCategory,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("unexpected splitter region list count: should be 2 rather than {regionList}")]
		SimpleCalculationRegionList,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("unexpected top region category: {Category}")]
		SimpleCalculationRegionCategory,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("unexpected bottom region category: {Category}")]
		SimpleCalculationBottomRegionCategory,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("unexpected region type inside a tab: {Category}")]
		SimpleCalculationInsideTab,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Relationship less tab form is built on the different table than main form")]
		SimpleCalculationRelationshipLessTabFormIsBuildOnTheDifferentTable,
		/// <summary>
		/// The two messages here share the text "relation refers to non-existent table:" but fill
		/// different slots: {sRelatedObject} in the first, {sRelationship} in the second. The same
		/// sentence can therefore end in either a table-like name or a relationship name.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("relation refers to non-existent table: {sRelatedObject}")]
		SimpleCalculationRelationNonExistent,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("relation refers to non-existent table: {sRelationship}")]
		SimpleCalculationRelationIsUnrelated,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("relationship {sRelationship} is totally unrelated to detail tab list object")]
		SimpleCalculationRelationIsTotallyUnrelated,
		/// <summary>
		/// The table-definition checks that follow include several naming rules: a storage name
		/// must not contain '.', a sub object name must not contain '.', a master object name must
		/// equal the table name, and the storage name must equal the object name. A storage name
		/// such as a.b would log "storage name (a.b) must not contain '.'".
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Table refers to itself (mabey indirectly)")]
		TableRefersToItself,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("table def: id inside def {tableName} differs from id on the envelope {defName}")]
		TableDefInsideDef,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Table Def: Category other than STANDARD is not expected")]
		TableDefCategoryStandard,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("ReadOnly value is not expected: {ReadOnly}")]
		ReadOnlyValueNotExpected,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("StorageSource value is not expected: {StorageSource}")]
		StorageSourceValue,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Table Def name is empty")]
		TableDefNameIsEmpty,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("storage name ({StorageName}) must not contain '.'")]
		StorageNameMustNot,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("sub object name must not contain '.': {sub}")]
		SubObjectNameMustContain,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("master object name differs from table name {master} {StorageName}")]
		MasterObjectNameDiffersFromTableName,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("storage name differs from object name: {StorageName}")]
		StorageObjectNameDiffersFromTableName,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("table primary key column: unexpected MapTo: {mapTo}")]
		TablePrimaryKeyColumnMapTo,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("multiple primary keys in a table")]
		MultiplePrimaryKeys,
		/// <summary>
		/// The text sends the reader to the constructor of a class named AllowedProperties for the
		/// list of permitted properties. {Key} is the property found and {elementType} is where it
		/// was found. Changing that list and this wording together keeps the pointer accurate.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("unexpected property {Key} in {elementType}. See constructor for class AllowedProperties.")]
		UnexpectedProperty,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("unexpected operator in constraint definition: {Operator}")]
		UnexpectedOperator,
		/// <summary>
		/// The property-not-found messages that follow each name one expected property and have no
		/// slots. TriggerElementDetailsnotfound shares the text "ElementDef property not found"
		/// with ElementDefpropertynotfound. FieldEventDetailsNotFound shares "EventDef property not
		/// found" with EventDefPropertyNotFound. Only the member reported distinguishes these
		/// pairs.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("LinkedTo property not found")]
		LinkedToPropertyNotFound,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("ElementDef property not found")]
		ElementDefpropertynotfound,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("ElementDef property not found")]
		TriggerElementDetailsnotfound,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("TriggerReferenceDefList property not found")]
		TriggerReferenceDefListNotFound,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("DefId property not found")]
		DefIdPropertyNotFound,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Id property not found")]
		IdPropertyNotFound,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("EventDef property not found")]
		EventDefPropertyNotFound,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("BusObEventDetails property not found")]
		BusObEventDetailsPropertyNotFound,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("EventType property not found")]
		EventTypePropertyNotFound,
		/// <summary>
		/// Two messages report bad event type values. The first fills {sEventType} with a value
		/// that was not recognized. The second, IncorrectTrigger, fills {EventType} under the
		/// "Trigger::" prefix. They use different slot names and different wording.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Unknown EventType value: {sEventType}")]
		UnknownEventTypePropertyNotFound,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("EventDef property not found")]
		FieldEventDetailsNotFound,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("FieldName property not found")]
		FieldNameNotFound,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Incorrect Trigger::EventType value: {EventType}")]
		IncorrectTrigger,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("unexpected constraint kind: {RightKind}")]
		UnexpectedConstraintKind,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("this is the inconsistency I can't withstand")]
		ThisIsTheInconsistency,
		/// <summary>
		/// The link-field checks that follow require corresponding subfields, a LinkID, and a link
		/// relationship related to the containing table. LinkFieldHasNoLinkCategory shares the
		/// exact text "link field has no LinkID" with LinkFieldHasNoLinkId, so the two are told
		/// apart only by member.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("link field  does not have corresponding subfields")]
		LinkFieldDoesNotHaveCorrespondingSubfield,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("link field has no LinkID")]
		LinkFieldHasNoLinkId,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("link field has no LinkID")]
		LinkFieldHasNoLinkCategory,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("link relationship is unrelated to table that contains the link")]
		LinkRelationshipIsUnrelatedToTableThatContainsTheLink,
		/// <summary>
		/// LinkTableInTheLinkRelationshipDiffers fills {linkTable} and {relatedTable}.
		/// CantNarrowDownLinkTargetTo fills {TableRef} with the requested target and {linkTableRef}
		/// with the one already set. Narrowing to B when the target is already A reads "can't
		/// narrow down link target to B: it's already A".
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("link table in the link relationship {linkTable} differs  from the table in the link {relatedTable}")]
		LinkTableInTheLinkRelationshipDiffers,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("can't narrow down link target to {TableRef}: it's already {linkTableRef}")]
		CantNarrowDownLinkTargetTo,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Incorrect Hours of Operation params")]
		IncorrectHoursOfOperationParams,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("malformed UserPresence rule")]
		MalformedUserPresenceRule,
		/// <summary>
		/// The rule-conversion messages run from here to RuleToExpressionValueKind.
		/// RuleToExpressionRuleCategory fills {category}. The CheckValueRule and
		/// ProcessConstantRule texts after it are fixed, except
		/// ProcessConstantRuleValueDoesNotMatch, whose slots come in the order {value}, then
		/// {expectedValue}.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("RuleToExpression: unexpected rule category: {category}")]
		RuleToExpressionRuleCategory,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("CheckValueRule: bad value rule")]
		CheckValueRuleBadValueRule,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("CheckValueRule: bad value format")]
		CheckValueRuleBadValueFormat,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("ProcessConstantRule: bad value rule")]
		ProcessConstantRuleBadValueRule,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("ProcessConstantRule: bad value rule value")]
		ProcessConstantRuleBadValueRuleValue,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("ProcessConstantRule: value does not match: {value} {expectedValue}")]
		ProcessConstantRuleValueDoesNotMatch,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("ProcessConstantRule: bad from type")]
		ProcessConstantBadFromType,
		/// <summary>
		/// These four are Warnings among Errors. The first three report an unsupported conditional
		/// rule method, condition operator or range operation, each in upper-case brackets. The
		/// first states that the only accepted method is DEFAULT. FailedToConvertRule wraps a
		/// detail message in {MESSAGE} and names the rule category and field.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Conditional rule method is not supported - [{RULEMETHOD}]. Must be [DEFAULT]")]
		RuleToExpressionUnsupportedConditionalRuleMethod,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Condition rule operator is not supported - [{OPERATOR}]")]
		RuleToExpressionUnsupportedConditionRuleOperator,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Range rule operation is not supported - [{OPERATION}]")]
		RuleToExpressionUnsupportedRangeRuleOperation,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Failed to convert <{RULECATEGORY}> rule associated with [{BUSINESSOBJECTNAME}.{FIELDNAME}] field. The rule will be ignored: {MESSAGE}")]
		FailedToConvertRule,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("ConditionDefaultValueToExpression: unexpected condition default")]
		ConditionDefaultValueToExpressionUnexpectedConditionDefault,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("RuleToExpression: unexpected condition rule properties")]
		RuleToExpressionUnexpectedConditionRuleProperties,
		/// <summary>
		/// Two texts share the "ValueToExpression:" prefix and fill {fName}. The first reports an
		/// unknown function. The second reports a function that needs arguments, which the text
		/// says expressions do not support. ProcessConstraintUnexpectedFunction and
		/// ProcessConstraintUnexpectedFunctionValue further down repeat this pair of cases using
		/// {sValue}.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("ValueToExpression: unexpected function: {fName}")]
		ValueToExpressionUnexpectedFunction,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("ValueToExpression: funcion requiring arguments are not supported in expressions. function: {fName}")]
		ValueToExpressionFunctionRequiringArguements,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("RuleToExpression: unexpected value kind: {from}")]
		RuleToExpressionValueKind,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Perspective inside definition {Perspective} differs from the envelope perspective {m_perspective}")]
		PerspectiveInsideDefinition,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("PostProcessor.IsEmpty is called for unexpected type")]
		PostProcessorIsEmpty,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Definition FixNameCase: ambiguous name")]
		DefinitionFixNameCaseAmbiguousName,
		/// <summary>
		/// CheckFieldReferenceQualifiedNameExpected and CheckFielReferenceQualifiedNameExpected
		/// differ in their names by one letter. Their texts differ only in quoting the value and in
		/// the case of "got". Both fill {qualifiedFieldName}.
		/// CheckFieldReferenceTableForTheFieldNotFound ends at a colon and a space with no slot
		/// after it.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("CheckFieldReference: qualified name expected. got {qualifiedFieldName}")]
		CheckFieldReferenceQualifiedNameExpected,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("CheckFieldReference: table for the field not found: ")]
		CheckFieldReferenceTableForTheFieldNotFound,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("CheckFieldReference: qualified name expected. Got '{qualifiedFieldName}'")]
		CheckFielReferenceQualifiedNameExpected,
		/// <summary>
		/// The malformed-field-reference messages that follow all fill {fieldRef} and each names
		/// one step where resolving the reference stopped: no link field, no link in the link
		/// field, no link table in the link, link table not found, or related table not found.
		/// MalformedFieldRelatedTableNotFoundInRef instead fills {tableRef}.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("malformed field reference: {fieldRef}")]
		MalformedFieldReference,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("malformed field reference: no link field {fieldRef}")]
		MalformedFieldNoReference,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("malformed field reference: no link in link field {fieldRef}")]
		MalformedFieldNoLinkReference,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("malformed field reference: no link table in link for link field {fieldRef}")]
		MalformedFieldNoNoLinkReference,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("malformed field reference: link table not found for link field {fieldRef}")]
		MalformedFieldNoNoNoLinkReference,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("malformed field reference: related table not found for rel field {fieldRef}")]
		MalformedFieldRelatedTableNotFound,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("TableByTableRef not found: ref {tableRef}")]
		MalformedFieldRelatedTableNotFoundInRef,
		/// <summary>
		/// The first two here report expression typing. NormalizeFieldTypeUnsupportedType fills
		/// {t}. ExpressionTypeDiffersFromItsTarget fills {expected} and then {t}, so an expected
		/// Boolean with an actual String reads "expected Boolean got String".
		/// BadExpressionMetaDataNodeKind fills {Kind}.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("NormalizeFieldType: unsupported type for equality test operator: {t}")]
		NormalizeFieldTypeUnsupportedType,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Expression type differs from its target: expected {expected} got {t}")]
		ExpressionTypeDiffersFromItsTarget,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Bad ExpressionMetaData.NodeKind: {Kind}")]
		BadExpressionMetaDataNodeKind,
		/// <summary>
		/// The index messages state that subtypes should not store index definitions.
		/// UnknownIndexFieldOrder fills {sOrder} with the order value that was read.
		/// IncorrectIndexFieldNumber has no slot.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Subtypes should not store index definitions")]
		SubtypesShouldNotStoreIndexDefinitions,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Unknown index field order: {sOrder}")]
		UnknownIndexFieldOrder,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Incorrect index field number")]
		IncorrectIndexFieldNumber,
		/// <summary>
		/// The base-object and table-name messages that follow cover a missing primary key, an
		/// irrelevant or missing base object, a base object in another table ({baseObject},
		/// {baseTable}), and invalid characters in table names or subtypes. The two messages about
		/// type selector and state fields forbid those fields from being relations.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("no primary key in table")]
		NoPrimaryKeyInTable,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("base object {baseObject} name has no relevance to this table")]
		BaseObjectNameNasNoRelevance,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("base object not found: {baseObject}")]
		BaseObjectNotFound,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("invalid character in table name")]
		InvalidCharacterInTableName,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("base object {baseObject} is in a different table: {baseTable}")]
		BaseObjectInDifferentTable,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("invalid character in table subtype")]
		InvalidCharacterInTableSubtype,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Type selector field {TypeSelectorFieldRef} may not be a relation")]
		TypeSelectorFieldMayNotBeInRelationship,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("State field {StateFieldRef} may not be a relation")]
		StateFieldMayNotBeRelation,
		/// <summary>
		/// The field-definition messages run from here to ScaleShouldNotBeSpecifiedForFieldType.
		/// Length rules depend on the data type: some types require a non-zero Length, while others
		/// must specify neither Length nor Scale. Each names the type through {dataType}.
		/// RecalcOnLoadUnexpectedValue places {recalcOnLoad} twice, so the same value appears both
		/// in brackets and after them.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Name should not be empty")]
		NameShouldNotBeEmpty,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("invalid character in field storage name: {storageName}")]
		InvalidCharacterInFieldStorageName,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Field def: StorageName should not be empty")]
		FieldDefStorageNameShouldNotBeEmpty,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Field def: StorageSource value is not expected {StorageSource}")]
		FieldDefStorageValueIsNotExpected,
		/// <summary>
		/// Only one state field is allowed. The first field found fills {StateFieldRef} and the
		/// second fills {Name}, so fields A and then B produce "multiple state fields specified: A
		/// and B".
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("multiple state fields specified: {StateFieldRef} and {Name}")]
		MultupleStateFieldsSpecified,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("RecalcOnLoad: unexpected value: [{recalcOnLoad}] {recalcOnLoad}")]
		RecalcOnLoadUnexpectedValue,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("ReadOnly Value is not expected {sReadOnly}")]
		ReadonlyValueIsNotExpected,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Required Value is not expected {sRequired}")]
		RequiredValueIsNotExpected,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("nested subfields are not supported")]
		NestedSubfieldsAreNotSupported,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("non-zero Length should be specified for field type {dataType}")]
		NonZeroLengthShouldBeSpecifiedForFieldType,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Length should not be specified for field type {dataType}")]
		LengthShouldNotBeSpecifiedForFieldType,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Scale should not be specified for field type {dataType}")]
		ScaleShouldNotBeSpecifiedForFieldType,
		/// <summary>
		/// The token messages share the slot {sToken}. The first is for a reference that was not
		/// found; the next three are for numeric, logical or date-time tokens whose value did not
		/// parse as that type. The last is for an unknown token data type.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Token ref not found {sToken}")]
		TokenRefNotFound,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("bad value for numeric token: {sToken}")]
		BadValueForNumericToken,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("bad value for logical token: {sToken}")]
		BadValueForLogicalToken,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("bad value for date-time token: {sToken}")]
		BadValueForDateTimeToken,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("bad token data type: {sToken}")]
		BadValueForDataToken,
		/// <summary>
		/// The auto-fill messages are mostly Warnings that say the rule will be ignored, but
		/// AutoFillRuleIsBasedOnMissingField is Error. AutoFillRuleIsBasedOnDifferentBusinessObject
		/// adds {ANOTHERBUSINESSOBJECTNAME} and {ANOTHERFIELDNAME} for the trigger field on the
		/// other object. AutoFillRuleWasConvertedWithErrors embeds the detail in {MESSAGE}.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("[{BUSINESSOBJECTNAME}.{FIELDNAME}] field has a non field-based <auto-fill> rule which is not supported by SaaS. The rule will be ignored.")]
		AutoFillRuleIsNotFieldBased,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("[{BUSINESSOBJECTNAME}.{FIELDNAME}] field has a field-based <auto-fill> rule with no value to populate provided. The rule will be ignored.")]
		AutoFillRuleHasNoValue,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("[{BUSINESSOBJECTNAME}.{FIELDNAME}] field has a field-based <auto-fill> rule which is based on missing [{QUALIFIEDFIELDNAME}] field.")]
		AutoFillRuleIsBasedOnMissingField,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("[{BUSINESSOBJECTNAME}.{FIELDNAME}] field has a field-based <auto-fill> rule which uses [{ANOTHERBUSINESSOBJECTNAME}.{ANOTHERFIELDNAME}] field from another business object as a trigger. This type of <auto-fill> rules is not supported by SaaS. The rule will be ignored.")]
		AutoFillRuleIsBasedOnDifferentBusinessObject,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("[{BUSINESSOBJECTNAME}.{FIELDNAME}] field has a field-based <auto-fill> rule which was converted to nothing. The rule will be ignored.")]
		AutoFillRuleWasConvertedToNothing,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("[{BUSINESSOBJECTNAME}.{FIELDNAME}] field has a field-based <auto-fill> rule which was converted with errors: {MESSAGE}. The rule will be ignored.")]
		AutoFillRuleWasConvertedWithErrors,
		/// <summary>
		/// The layout and form messages that follow report relationships unrelated to a tab form,
		/// panels whose objects do not share a common base, and base-object mismatches between a
		/// form and its container or layout. FormBaseObjectDiffersFromLayout fills {StorageName}
		/// and then {baseTable}.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("relationship is unrelated to the tab editable form object")]
		RelationshipIsUnrelatedToTheTabEditable,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("ObjectLayout: reference to non-existent relation")]
		ObjectLayoutReferenceToNoexistentRelationship,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("conceptually unexpected thing: panelref is not assumed to have relationship")]
		ConceptuallyUnexpectedThing,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("unexpected region default display: {sDefaultDisplay}")]
		UnexpectedRegionDefaultDisplay,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("baseobject for form differs from baseobject for its container")]
		BaseObjectForFormDiffersFromBaseobjectForItsContainer,
		/// <summary>
		/// This uses positional {0}, while BusinessObjectDefNotFound just below uses named
		/// {objectType} for a similar lookup. The two templates take their values in different
		/// forms, even though both report a business object that could not be found.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Business object '{0}' is not found. A reference contains a field that no longer exists.")]
		BusinessObjectIsNotFound,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("BusinessObjectDef not found : {objectType}")]
		BusinessObjectDefNotFound,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("panels in the same region refers to objects derived not from the same object")]
		PanelsInTheSameRegionRefersToObjectsDerivedNotFromTheSameObject,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("RegionPanelRef: referred panel has wrong ObjectType")]
		RegionPanelRef,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("form base object differs from layout base object: {StorageName} {baseTable}")]
		FormBaseObjectDiffersFromLayout,
		/// <summary>
		/// IncompatibleTypesInBinaryExpression fills {leftType} and then {rightType}.
		/// UnusualOrUnsupportedTypeInExpression ends at a colon and a space with no slot. The
		/// VerifyBinaryType and VerifyUnaryType messages after them switch to a positional {0} for
		/// the type or operator.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("incompatible types in binary expression: {leftType} {rightType}")]
		IncompatibleTypesInBinaryExpression,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Unusual or unsupported type in expression: ")]
		UnusualOrUnsupportedTypeInExpression,
		/// <summary>
		/// The VerifyBinaryType messages divide by operator family: addition, arithmetic, logical,
		/// equality and comparison. A last one covers an unknown operator. The VerifyUnaryType ones
		/// cover arithmetic, logical and unknown. Each puts the offending type or operator in {0}.
		/// The equality text alone adds a note that support may need to be added for that database
		/// type.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("VerifyBinaryType: unsupported type for addition operator: {0}")]
		VerifyBinaryTypeUnsupportedType,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("VerifyBinaryType: unsupported type for arithmetic operator: {0}")]
		VerifyBinaryTypeUnsupportedTypeArithmetic,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("VerifyBinaryType: unsupported type for logical operator: {0}")]
		VerifyBinaryTypeUnsupportedTypeLogical,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("VerifyBinaryType: unsupported type for equality test operator: {0}. Might need to add in support for this dbtype. ")]
		VerifyBinaryTypeUnsupportedTypeEquality,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("VerifyBinaryType: unsupported type for comparison operator: {0}")]
		VerifyBinaryTypeUnsupportedTypeComparison,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Verify binary type: bad op: {0}")]
		VerifyBinaryTypeBadOperation,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("VerifyUnaryType: unsupported type for arithmetic operator: {0}")]
		VerifyUnaryTypeUnsupportedType,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("VerifyUnaryType: unsupported type for logical operator: {0}")]
		VerifyUnaryTypeUnsupportedLogicalType,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("VerifyUnaryType: bad operator: {0}")]
		VerifyUnaryTypeBadOperator,
		/// <summary>
		/// The text begins "TypeToDBType:" and uses the named slot {FullName}, unlike the
		/// VerifyUnaryType members above it that use {0}. Go by the text: it reports an unsupported
		/// type found while mapping a type to a database type.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("TypeToDBType: unusual or unsupported type: {FullName}")]
		VerifyUnaryTypeUnusualType,
		/// <summary>
		/// The field-detail messages that follow report unexpected categories, languages,
		/// NumberDetails, TextDetails and DateTimeDetails. UnexpectedValueForTextDetails uses
		/// positional {0}, while its neighbours use named slots such as {category}, {language} and
		/// {sContains}.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("unexpected field category: {category}")]
		UnexpectedFieldCategory,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("unexpected language value: {language}")]
		UnexpectedLanguageCategory,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("unexpected data in NumberDetails")]
		UnexpectedDataNumberDetails,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("unexpected value for TextDetails.Length: {0}")]
		UnexpectedValueForTextDetails,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("unexpected data in TextDetails")]
		UnexpectedDataInTextDetails,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("unexpected DateTimeDetails.Contains value: {sContains}")]
		UnexpectedDateTimeDetails,
		/// <summary>
		/// The database hint messages expect DbHintsList attributes to be empty and allow at most
		/// one non-empty DbHintsList. Each hint's Category, DatabaseEngine and DatabaseVersion is
		/// checked and reported through a slot of the same name. The last two name the field
		/// category for FixedWidth and for useUnicode.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("non-empty attrbutes in DbHintsList are not expected.")]
		NonEmptyAttributesInDbHintsList,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("more then one non-empty DbHintsList is not expected.")]
		MoreThanOneNonEmptyDbHintsList,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("unexpected Hint.Category: {Category}")]
		UnexpectedHintCategory,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("unexpected Hint.DatabaseEngine: {DatabaseEngine}")]
		UnexpectedHintDatabaseEngine,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("unexpected Hint.DatabaseVersion: {DatabaseVersion}")]
		UnexpectedHintDatabaseVersion,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("unexpected field category for 'FixedWidth' db hint: {Category}")]
		UnexpectedFieldCategoryFixedWidth,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("unexpected field category for useUnicode hint: {Category}")]
		UnexpectedFieldCategoryUseUnicode,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("SimpleCalculation: unexpected function: {functionName}")]
		SimpleCalculationUnexpectedFunction,
		/// <summary>
		/// The slots are {functionName}, {MaximumArgumentCount} and {Count}. With CONVERT, 2 and 3
		/// they read "wrong number of arguments to function: CONVERT expected 2 got 3".
		/// SimpleCalculationUnexpected and SimpleCalculationParserEndOfInput both fill {Value} and
		/// {Kind} for a token.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("SimpleCalculationParser: wrong number of arguments to function: {functionName} expected {MaximumArgumentCount} got {Count}")]
		SimpleCalculationWrongNumberOfArguements,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("SimpleCalculationParser: unexpected {Value} (token kind: {Kind})")]
		SimpleCalculationUnexpected,
		/// <summary>
		/// The string-substitution messages each name the one character or token expected: ],
		/// [Field], [, $ or }. The members ending in Illegal and Illegal2 report an expected $ and
		/// an expected } respectively. None of them has a slot, so the position in the input is not
		/// reported.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("SimpleCalculationParser string subsitution: ] expected")]
		SimpleCalculationStringSubstitution,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("SimpleCalculationParser string subsitution: [Field] expected")]
		SimpleCalculationStringSubstitutionFieldExpected,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("SimpleCalculationParser string subsitution: [ expected")]
		SimpleCalculationStringSubstitution2,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("SimpleCalculationParser string subsitution: $ expected")]
		SimpleCalculationStringSubstitutionIllegal,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("SimpleCalculationParser string subsitution: } expected")]
		SimpleCalculationStringSubstitutionIllegal2,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("SimpleCalculationParser: end of input expected. got {Value} (token kind {Kind})")]
		SimpleCalculationParserEndOfInput,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("can't happen - we already should have been there")]
		CantHappenWeAlreadyShouldHaveBeenThere,
		/// <summary>
		/// This message names both places a link field can come from: &lt;FieldRef&gt; and
		/// &lt;AssociatedSelectorDetails&gt;&lt;LinkField&gt;. It is reported only when both are
		/// empty.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Associated item selector: unable to find link field: both <FieldRef> and <AssociatedSelectorDetails><LinkField> are empty")]
		AssociatedItemSelectorUnableToFindLinkField,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("missing rule body element in rule def (FusinQuery expected)")]
		MissingRuleBodyElementInRuleDef2,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("unexpected elements in rule def")]
		UnexpectedElementInRuleDef,
		/// <summary>
		/// Here FieldRuleUnexpectedRuleCategoryNodeNameCombination fills {sCategory} and then
		/// {sRuleNodeName}. The CheckValueRule messages below cover a wrong rule category, a bad
		/// kind, a bad value type and an inconsistent value. The inconsistent-value message fills
		/// {sValue} and {value} in that order.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("field rule: unexpected rule category/node name combination: {sCategory} {sRuleNodeName}.")]
		FieldRuleUnexpectedRuleCategoryNodeNameCombination,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("CheckValueRule: value rule category expected")]
		CheckValueRuleCategory,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("CheckValueRule: bad value rule kind")]
		CheckValueRuleBadValue,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("CheckValueRule: bad value rule value type")]
		CheckValueRuleBadValueRule2,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("bad rule value (inconsistent): {sValue} vs {value}")]
		CheckValueRuleBadValueInconsistent,
		/// <summary>
		/// Despite its CheckValueRule name, this text reports a bad control category through
		/// {category}. The next two report more than one relation, or more than one related table,
		/// specified for a single link field. Each link field allows one of each.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("bad control category: {category}")]
		CheckValueRuleControlCategory,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Multiple relations specified for link field")]
		MultipleRelationsSpecifiedForLinkField,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Multiple related tables specified for link field")]
		MultipleRelationsTablesSpecifiedForLinkField,
		/// <summary>
		/// FieldDefUnexpected fills {name} in the middle of the sentence, so an annotation X reads
		/// "Field def: unexpected X annotation value". The two constraint messages after it have no
		/// slot.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Field def: unexpected {name} annotation value")]
		FieldDefUnexpected,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("unexpected elements in constraint definition")]
		UnexpectedElementsInContraint,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("unexpected elements in constraint value")]
		UnexpectedElementsInContraintValue,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("ProcessConstraint: unexpected function: {sValue}")]
		ProcessConstraintUnexpectedFunction,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("ProcessConstraint: funcion requiring arguments are not supported in expressions. function: {sValue}")]
		ProcessConstraintUnexpectedFunctionValue,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("unexpected value kind in TableValidate rule constraint: {RightKind}")]
		UnexpectedValueKindInTableValidate,
		/// <summary>
		/// ObjectIsMissingKey fills {key} and then {name}, each in single quotes.
		/// ExpressionPassthrough fills {name} and {ex}. Its text reports only the expression's name
		/// and body, with no words describing what went wrong.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Key '{key}' is missing from object '{name}'")]
		ObjectIsMissingKey,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Expression name:'{name}' Expression:'{ex}'")]
		ExpressionPassthrough,
		/// <summary>
		/// The Warnings here for &lt;calculate&gt; rules name the rule through {RULENAME}, like
		/// RelationshipProcessingScriptRule does for &lt;script&gt; rules further down. Unlike most
		/// SaaS warnings here, neither text says the rule will be ignored.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("[{BUSINESSOBJECTNAME}.{FIELDNAME}] field has a reference to [{RULENAME}] <calculate> rule which is not supported by SaaS.")]
		CalculateExpressionsAreNotSupported,
		/// <summary>
		/// These two both report a field missing from a table but differ in form. The first quotes
		/// {field} and {tablename} and ends with a space. The second, FindFieldInTableFieldList,
		/// uses {fieldName} and {tablename} without quotes.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Could not find field in business object. field:'{field}' table:'{tablename}'. ")]
		CouldNotFindFieldInBusinessObject,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Could not find field in table. field:{fieldName} table:{tablename}")]
		FindFieldInTableFieldList,
		/// <summary>
		/// FormProcessingPassthroughException and ExpressionCleanupValidationRule each describe
		/// where a failure happened: by object id and category, or by a validation rule's RecId and
		/// two references. Their texts end with a space or a period and add no cause, so the cause
		/// has to come from elsewhere in the log.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("This exception occured in object id '{id}' of category '{category}'. ")]
		FormProcessingPassthroughException,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("This constraint does not have a constraintdef. ")]
		ConstraintToExpressionNoDef,
		/// <summary>
		/// This rule message states the condition for conversion: a rule without a GUID cannot be
		/// converted. It has no slot to identify which rule.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("This rule does not contain a GUID in ITSM and therefore cannot be converted. ")]
		RuleWithourRecId,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Occured on expression cleanup of ValidationRule: RecId:'{recId}'. ValidatedIdFieldRef:'{ValidatedIdFieldRef}'. ValidationTableRef:'{ValidationTableRef}'.")]
		ExpressionCleanupValidationRule,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Expecting a field by the name of '{fieldName}' of table '{tableName}' which does not exist.")]
		ExpressionCleanupCouldNotFindField,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Failed to clean up <{RULECATEGORY}> rule associated with [{BUSINESSOBJECTNAME}.{FIELDNAME}] field. The rule will be ignored: {MESSAGE}")]
		FailedToCleanUpRule,
		/// <summary>
		/// LinkFieldIsNotUsedInBusinessObjectRelationships is Information, not Error or Warning. A
		/// link field that no relationship uses as a constraint value is reported at the lowest
		/// level of the three.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Malformed Hierarchy rule")]
		MalformedHierarchyRule,
		[StringSeverity(MessageLogSeverityEnum.Information), StringValue("No relationships associated to [{BUSINESSOBJECTNAME}] business object use [{FIELDNAME}] link field as a constraint value")]
		LinkFieldIsNotUsedInBusinessObjectRelationships,
		/// <summary>
		/// The consistency checks that follow mostly use the lower-case slots {field}, {table} and
		/// {rel}, with {thereTable}, {thereField}, {sourcetable}, {contracttable}, {index} and
		/// {grid} where needed. MarkValidatedComponentField's text quotes the form the field should
		/// take: 'Valdiated | Component | id'.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("{field} field name unexpected in relationship {rel} for table {table}")]
		FieldNameIsUnexpectedInRelationship,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Properties {diff} are different for field {field} in table {table} and in base table")]
		FieldDiffersFromBaseTable,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Field {field} is marked validated but pick list is not selected in table {table}")]
		EmptyValidatedField,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Field {field} is marked simple and _valid exists but pick list is not selected in table {table}")]
		EmptySimpleValidatedField,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Field {field} is marked Validated but parent paired field does not exist in table {table}")]
		MarkValidatedSimpleField,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Field {field} is marked Validated only. This field needs to be 'Valdiated | Component | id' in table {table}")]
		MarkValidatedComponentField,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Properties {diff} are different for field {field} in table {table} and in contract table {contracttable}")]
		FieldDiffersFromContractTable,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Identifier Property field is not found for link field {field} in table {table}")]
		IdFieldNotFoundForLinkField,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Identifier Property field is not unique, but link field {field} is unique in table {table}")]
		IdFieldNotUniqueButLinkFieldIs,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Identifier Property field is unique, but link field {field} is not unique in table {table}")]
		IdFieldUniqueButLinkFieldIsNot,
		/// <summary>
		/// For a field used on the One side of a relationship, the rule is that
		/// {thereTable}.{field} must be unique. Field Code on table A in relationship R of table B
		/// reads "A.Code field should be unique to be used on One side of relationship R in table
		/// B."
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("{thereTable}.{field} field should be unique to be used on One side of relationship {rel} in table {table}.")]
		FieldShouldBeUniqueInRelationship,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("{thereTable} table not found in relationship {rel} in table {table}.")]
		TableNotFoundInRelationship,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("{thereTable}.{thereField} field not found in relationship {rel} in table {table}.")]
		FieldNotFoundInRelationship,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Unique index not found for {field} unique field in table {table} for table {sourcetable}.")]
		IndexNotFoundForUniqueField,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Index {index} has wrong definition for unique field {field} in table {table}.")]
		IndexWrongForUniqueField,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Table {table} has redundant {field} field inherited from RecId field in {sourcetable} table")]
		RedundantRecIdForConcreteObject,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Table {table} not found, but used in list {grid} in {gridTable}.")]
		TableNotfoundForGrid,
		/// <summary>
		/// UnknownError wraps an outside text in {message} between doubled single quotes, then
		/// names {table}. RelationshipUsesLinkTable is a Warning that states its rule: a link table
		/// is allowed only for many-to-many relationships.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Unknown error:''{message}'' while checking table {table} .")]
		UnknownError,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Relationship {rel} in table {table} uses Link Table that's only allowed for many-to-many relationships.")]
		RelationshipUsesLinkTable,
		/// <summary>
		/// ChildPanelUsesMissedRelationship fills six named slots in one sentence: {viewName},
		/// {layoutName}, {tableRef}, {relTableRef} and {tagName}, with the layout name and table
		/// reference quoted.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Layout: View '{viewName}' in layout '{layoutName}' and table '{tableRef}' uses missing relationship. Relationship to '{relTableRef}', tag '{tagName}'.")]
		ChildPanelUsesMissedRelationship,
		/// <summary>
		/// The schema-comparison messages that follow check a business object's definition
		/// ({tableRef}) against a database table or view ({table}) column by column, for data type,
		/// length, primary key, indexes and full text index. Some texts start from the business
		/// object side and others from the table side. So a mismatch in each direction has its own
		/// member.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("BO '{tableRef}' is missing its table/view '{table}'.")]
		SqlSchemaTableNotFound,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("BO '{tableRef}' is missing column '{column}' in table/view '{table}'.")]
		SqlSchemaColumnNotFound,
		/// <summary>
		/// The data-type check has two outcomes. SqlSchemaColumnDataTypeIncompatible is an Error
		/// saying the field does not match. SqlSchemaColumnDataTypeMismatch further down is a
		/// Warning with the same six slots, saying the field may not match. Both put each type in
		/// parentheses after its name.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Data Type: Field '{field}'('{fieldDataType}') in '{tableRef}' does not match column '{column}'('{columnDataType}') in table/view '{table}'.")]
		SqlSchemaColumnDataTypeIncompatible,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Field Length: Field '{field}'('{fieldLength}') in '{tableRef}' does not match column '{column}'('{columnLength}') in table/view '{table}'.")]
		SqlSchemaColumnLengthMismatch,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Table/view '{table}' has field '{field}' that is not defined in BO '{tableRef}'.")]
		FieldNotFoundInTable,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("BO '{tableRef}' has index '{index}' that is not defined in Table/view '{table}'.")]
		IndexNotFoundInTable,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Primary Key is not defined on BO '{tableRef}' and Table/view '{table}'.")]
		PrimaryKeyNotFound,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("BO '{tableRef}' has primary key '{primarykey}' that is not defined in Table/view '{table}'.")]
		SqlSchemaPrimaryKeyNotFound,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Table/view '{table}' has primary key '{primarykey}' that is not defined in BO '{tableRef}'.")]
		PrimaryKeyNotFoundTable,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("BO '{tableRef}' has primary key '{primarykey}' on field '{field}' does not match in Table/view '{table}'.")]
		PrimaryKeyColumnMismatchInTable,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("BO '{tableRef}' does not have full text index defined in Table/view '{table}'.")]
		FullTextIndexNotFoundTable,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Table/view '{table}' doesn not have full text index defined in BO '{tableRef}'.")]
		SqlSchemaFullTextIndexNotFound,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Table/view '{table}' is missing columns '{column}' from full text index compare to BO '{tableRef}'.")]
		FullTextIndexMismatchInTable,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("BO '{tableRef}' is missing columns '{column}' from full text index compare to Table/view '{table}'.")]
		SqlSchemaFullTextIndexMismatch,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Unknown error while checking schema consistency.")]
		SchemaConsistencyError,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("BO '{tableRef}' has field '{field}' whose data length does not match expected data length.")]
		FieldLengthMismatch,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Table/view '{table}' has field '{field}' that doesn not match with nullable proeprty as defined in BO '{tableRef}'.")]
		FieldNullableMismatch,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Index not found for {field} unique field in table {table}.")]
		SqlSchemaIndexNotFoundForUniqueField,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Index '{index}' has a unique propery mismatch in BO '{tableRef}' and table {table}.")]
		SqlSchemaUniqueIndexMismatch,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Link field '{linkfield}' does not have required field '{field}' in Table/view '{table}'.")]
		SqlSchemaInvalidLinkField,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Relationship '{relationship}' in Link field '{linkfield}' does not exists in BO '{tableRef}'.")]
		SqlSchemaInvalidLinkFieldRelationship,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Invalid BO '{tableRef}' reference in Link field '{linkfield}' in relationship '{relationship}'.")]
		InvalidBoReferenceLinkFieldRelationship,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Invalid field {field} reference in search preview fields in BO {tableRef}.")]
		InvalidBoSearchPreviewField,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Invalid field {field} reference in search default fields in BO {tableRef}.")]
		InvalidBoSearchDefaultField,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Table/view '{table}' is missing from Sql Schema.")]
		SqlSchemaTableDefinitionNotFound,
		/// <summary>
		/// ExpressionError and RelationshipTagInvalid share the template "Expression '{name}' :
		/// '{message}'" at Error level. ExpressionWarning and Deprecated use the same text at
		/// Warning level. Level and member, not wording, tell the four apart.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Expression '{name}' : '{message}'")]
		ExpressionError,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Missing Expression tree from field '{field}' in json.")]
		MissingExpressionTreeError,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Invalid business Object {tableRef} Reference")]
		InvalidBoReference,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Invalid field '{field}' reference in expression to BO '{BO}'.")]
		ExpressionFieldInvalidReference,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Type Selector is not set for BO {table}). ")]
		TableTypeSelectorNotFound,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Member BO '{member}' has Type Selector mismatch with base BO {base}). ")]
		TableTypeSelectorMismatch,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Expression '{name}' : Business Object Referenced do not exist in tenant.")]
		InvalidTableReferenceExpression,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Key '{name}' : Invalid Json serialization in table {table}.")]
		InvalidJsonSerialization,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Metadata errors were found in BO '{bo}', Form '{form}', Control: '{control}', List '{grid}', Relation '{relation}' --- '{message}'.")]
		InvalidGridRelation,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Expression '{name}' : '{message}'")]
		RelationshipTagInvalid,
		/// <summary>
		/// The three link-field messages report an empty tableRef, identifier reference or
		/// identifier category reference. Each names {field} and {table}.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Link field {field} in table {table} has empty tableRef")]
		LinkFieldTableEmpty,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Link field {field} in table {table} has empty identifier reference")]
		LinkFieldIdentifierInvalid,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Link field {field} in table {table} has empty identifier category reference")]
		LinkFieldCategoryInvalid,
		/// <summary>
		/// The Paired Relationship messages run from here to PairedRelationshipForeignKeyInvalid,
		/// plus two Warnings near the end of the Warning block. All use positional slots, where {0}
		/// is the relationship and the others vary per member. In this member {2} is the business
		/// object that does not exist; in the designer-name and tag members {1} is the business
		/// object and {2} the name or tag.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Paired Relationship: '{0}'  key '{1}' refers to non-existent business object: '{2}'.")]
		PairedRelationshipInvalidKey,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Paired Relationship: '{0}' differs a designer name: '{2}' in buisness object '{1}'.")]
		PairedRelationshipDesignerNameDiffer,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Paired Relationship: '{0}' have more than one matches for designer name: '{2}' in buisness object '{1}'.")]
		PairedRelationshipDuplicateDesignerName,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Paired Relationship: '{0}' differs a tag: '{2}' in buisness object '{1}'")]
		PairedRelationshipTagDiffer,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Paired Relationship: '{0}' have more than one matches for tag: '{2}' in buisness object '{1}'.")]
		PairedRelationshipTagDuplicate,
		/// <summary>
		/// In the attribute-difference members here and below, {2} and {3} are the two differing
		/// values, shown as '{2}' != '{3}'. {1} is the business object. Binding 'A' against 'B' on
		/// object X for relationship R reads "Paired Relationship: 'R' differs Binding attribute
		/// ('A' != 'B') in buisness object 'X'."
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Paired Relationship: '{0}' differs Binding attribute ('{2}' != '{3}') in buisness object '{1}'.")]
		PairedRelationshipBindingDiffer,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Paired Relationship: '{0}' differs Implementation attribute ('{2}' != '{3}') in buisness object '{1}'.")]
		PairedRelationshipImplementationDiffer,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Paired Relationship: '{0}' differs LinkTableName attribute ('{2}' != '{3}') in buisness object '{1}'.")]
		PairedRelationshipLinkTableNameDiffer,
		/// <summary>
		/// This template has seven positional slots. {1} and {2} name the two business objects, {3}
		/// and {4} are the first side's here and there cardinalities, and {5} and {6} the second
		/// side's. Filling R, A, B, One, Many, One, One reads "differs HereCardinality 'One' :
		/// ThereCardinality 'Many' and HereCardinality 'One' : ThereCardinality 'One' in business
		/// objects 'A' and 'B'."
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Paired Relationship: '{0}' differs HereCardinality '{3}' : ThereCardinality '{4}' and HereCardinality '{5}' : ThereCardinality '{6}' in business objects '{1}' and '{2}'.")]
		PairedRelationshipCardinalityDiffer,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Paired Relationship: '{0}' is link table based relationship with invalid HereCardinality '{1}'.")]
		PairedRelationshipLinkTableHereCardinality,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Paired Relationship: '{0}' is link table based relationship with invalid ThereCardinality '{1}'.")]
		PairedRelationshipLinkTableThereCardinality,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Paired Relationship: '{0}' differs FullTextSearchIndex attribute in buisness object '{1}'.")]
		PairedRelationshipFullTextSearchIndexDiffer,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Paired Relationship: '{0}' have same Direction in buisness objects '{1}' & '{2}'.")]
		PairedRelationshipSameDirection,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Paired Relationship: '{0}' has invalid Direction '{1}' with constriant implementation & here cardinality Many in buisness objects '{2}' & '{3}'.")]
		PairedRelationshipInvalidDirection,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Paired Relationship: '{0}', differs UpdateFields attribute in business object'{1}'.")]
		PairedRelationshipUpdateFieldsDiffer,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Paired Relationship: '{0}', has less UpdateFields in business object '{1}'.")]
		PairedRelationshipUpdateFieldsLess,
		/// <summary>
		/// The UpdateField and Condition messages number the entry in {1} after a literal #. The
		/// two compared values go in {2} and {3}, and the business object in {4}. For the third
		/// UpdateField, numbered 3, with left fields F and G on object X, the text reads
		/// "UpdateField#'3' LeftField  'F' differs from 'G' in business object 'X'."
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Paired Relationship: '{0}', UpdateField#'{1}' LeftField  '{2}' differs from '{3}' in business object '{4}'.")]
		PairedRelationshipUpdateFieldsLeftDiffer,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Paired Relationship: '{0}', UpdateField#'{1}' RightField  '{2}' differs from '{3}' in business object '{4}'.")]
		PairedRelationshipUpdateFieldsRightDiffer,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Paired Relationship: '{0}', UpdateField#'{1}' attribute PushValueOnlyWhenTargetEmpty value '{2}' differs from '{3}' in business object '{4}'.")]
		PairedRelationshipUpdateFieldsWhenEmptyDiffer,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Paired Relationship: '{0}', UpdateField#'{1}' attribute PreserveUserEdits value '{2}' differs from '{3}' in business object '{4}'.")]
		PairedRelationshipUpdateFieldsPreserveEditsDiffer,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Paired Relationship: '{0}', differs condition expression in business object: '{1}'.")]
		PairedRelationshipConditionDiffer,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Paired Relationship: '{0}', has less condition fieldrefs in business object '{1}'.")]
		PairedRelationshipConditionFieldsLess,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Paired Relationship: '{0}', Condition.FieldRefs#'{1}' field  '{2}' differs from '{3}' in business object '{4}'.")]
		PairedRelationshipConditionFieldsReversDiffer,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Paired Relationship: '{0}', ForeignKey attribute differs in business object '{1}'.")]
		PairedRelationshipForeignKeyDiffer,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Paire Relationship: '{0}', Related ForeignKey attribute differs in business object '{1}'.")]
		PairedRelationshipRelatedForeignKeyDiffer,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Paired Relationship: '{0}', ForeignKey.FKField '{1}' differs from '{2}' in business object '{3}'.")]
		PairedRelationshipForeignKeyFKFieldReversDiffer,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Paired Relationship: '{0}', ForeignKey.PKField '{1}' differs from '{2}' in business object '{3}'.")]
		PairedRelationshipForeignKeyPKFieldReversDiffer,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Paired Relationship: '{0}', ForeignKey.FKCategory '{1}' differs from '{2}' in business object '{3}'.")]
		PairedRelationshipForeignKeyCategoryFieldReversDiffer,
		/// <summary>
		/// PairedRelationshipForeignKeyPKFieldNotRecId states its rule in the text: a foreign key's
		/// PKField must be a RecId. RelationshipImplementationInvalid requires a ForeignKey for a
		/// relationship with constraint implementation. PairedRelationshipForeignKeyInvalid names
		/// the field in {1} and gives {2} in parentheses.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Paired Relationship: '{0}', ForeignKey.PKField '{1}' is not a RecId.")]
		PairedRelationshipForeignKeyPKFieldNotRecId,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Relationship: '{0}' is missing a ForeignKey with constraint implementation.")]
		RelationshipImplementationInvalid,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Relationship: '{0}', invalid Foreign key field: '{1}' ('{2}'). ")]
		PairedRelationshipForeignKeyInvalid,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Expression '{name}' : '{message}'")]
		ExpressionWarning,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Expression '{name}' : '{message}'")]
		Deprecated,
		/// <summary>
		/// From here to PairedRelationshipThereRequiredDiffer almost every member is a Warning,
		/// with Information at ObjectLayoutProcessingRelationNotRelated,
		/// ObjectLayoutProcessingRelationMismatch and RuleProcessingTwoDefaultValue. This first one
		/// also tells the reader how to get a new unique identifier assigned to the rule.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("[{BUSINESSOBJECTNAME}.{FIELDNAME}] field has a reference to a table validation rule with no unique identifier specified. The rule will be ignored. Try to delete and recreate the rule in ITSM Administrator to automcatically assign a new unique identifier to the rule.")]
		RuleProcessingValidationTableNoRecId,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("[{BUSINESSOBJECTNAME}.{FIELDNAME}] field has a default value rule of [{RULETYPE}] type which is not supported by SaaS. The rule will be ignored.")]
		FieldDefDefaultKindValue,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("[{RELATIONSHIPNAME}] relationship is used by [{BUSINESSOBJECTNAME}.{FIELDNAME}] link field but the relationship does not exist.")]
		TableProcessingRelationshipIsNotFound,
		/// <summary>
		/// The slots here contain dots, {leftType.ResultType} and {rightType.ResultType}, and each
		/// whole dotted string is the slot's name. FormProcessingUnknown, next, consists of nothing
		/// but the slot {message}, so its logged text is exactly the value supplied.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Different arguments type in operation: '{leftType.ResultType}' and '{rightType.ResultType}'. ")]
		ExpressionCleanupDifferentArguementType,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("{message}")]
		FormProcessingUnknown,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("typo in field name: '{fieldName}'. ")]
		FormProcessingTypoInFieldName,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("FillForm: unexpected form control category: '{sCategory}'.")]
		FormProcessingFillFormUnexpected,
		/// <summary>
		/// This text explains that a required field is called 'ObjectType' in SaaS and 'BaseObject'
		/// in ITSM, and that the business object def named in {ObjectName} does not exist.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Panel defs ('ObjectType' in SaaS and 'BaseObject' in ITSM) a required field expects to have a businessobjectdef of the specified name ('{ObjectName}') which does not exist. ")]
		FormProcessingTableFound,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("can't handle relationship when top region object type is not known. ")]
		ObjectLayoutProcessingNoTop,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("base object not found: '{BaseObject}'. ")]
		GridProcessingNoBase,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("list region table not found: '{BaseObject}'. ")]
		ObjectLayoutProcessingRegionMissing,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("ObjectLayout: relation not found: '{sRelationship}'. ")]
		ObjectLayoutProcessingMissingRelationship,
		/// <summary>
		/// This warning fills four positional slots: {0} the relationship, {1} the master object,
		/// and {2} and {3} the two objects the relationship actually joins. It is the only
		/// ObjectLayout message here to use positional slots;
		/// ObjectLayoutProcessingMissingRelationship just above uses {sRelationship}.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("ObjectLayout: unrelated relationship '{0}' between master '{1}' and child business object: relationship is between '{2}' and '{3}'")]
		ObjectLayoutProcessingMissingRelationship2,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Constraint relation can not be many-to-something. '{reverseRelationship}'. ")]
		RelationshipProcessingInvalidConstraint,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("[{RELATIONSHIPNAME}] relationship contains [{ANNOTATIONKEY}] annotation which is not supported by SaaS")]
		RelationshipProcessingUnsupportedAnnotation,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("target has non-empty allowDerived.Default  but target table does not allow subtyping. ")]
		RelationshipProcessingIllegalSubtyping,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("The relationship object '{businessobject}' is marked as having a subtype, but its subtype '{subtype}' cannot be found.")]
		RelationshipProcessingSubtypeNotFound,
		/// <summary>
		/// The text states the case it reports: both directions of a relationship have the same
		/// 'Reverse' attribute and the same presence or absence of 'FusionLink' data, so neither
		/// can be picked as the normal one. It fills {ObjectName} and {reverseRelationshipName}.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Both the to-and-from relationships have the same 'Reverse' attribute, and both either has or has no data in 'FusionLink'. Can't decide which one is normal and which is reverse: ObjectName:'{ObjectName}' ReverseRelationshipName:'{reverseRelationshipName}'")]
		RelationshipProcessingSubtypeNotFound2,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Contains or Related must have at least one relationshipTerm. ")]
		RelationshipProcessingOneRelationship,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("[{BUSINESSOBJECTNAME}.{FIELDNAME}] field has a reference to [{RULENAME}] <script> rule which is not supported by SaaS.")]
		RelationshipProcessingScriptRule,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("CheckValueRule: bad value rule: value is missing. From:{v}. ")]
		RuleParserBadValueRule,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("NOT IMPLEMENTED YET: FusionQuery in Expression. rule purpose: {purpose} {description}")]
		RuleToExpressionFusionQuery,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("relationship-less tab form is built on the different table than main form")]
		RuleParserRelationshipLessTab,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("ObjectLayout: relation not found: {sRelationship}.")]
		ObjectLayoutProcessingRelationNotFound,
		/// <summary>
		/// Both Information members here, this one and ObjectLayoutProcessingRelationMismatch,
		/// report a mismatch the processing continues past. This one says it is trying a subtype
		/// next. The other covers a list shown for a to-one relationship. The reverse case, a form
		/// for a to-many relationship, is logged as a Warning by
		/// ObjectLayoutProcessingRelationNotRelatedForm.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Information), StringValue("relation {sRelationship} is not related to exact main form object - trying subtype")]
		ObjectLayoutProcessingRelationNotRelated,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("relationship {sRelationship} is unrelated to detail tab list object")]
		ObjectLayoutProcessingRelationNotRelatedGrid,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("default display mismatch: form for to-many relationship. relation: {sRelationship}")]
		ObjectLayoutProcessingRelationNotRelatedForm,
		[StringSeverity(MessageLogSeverityEnum.Information), StringValue("default display mismatch: list for to-one relationship. relation: {sRelationship}")]
		ObjectLayoutProcessingRelationMismatch,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("tab refers to non-existent relationship: {sRelationship}")]
		ObjectLayoutProcessingNonexistentRelationMismatch,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("rule ref not found by id: {ruleId}.")]
		RuleParserNotFoundById,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("unsupported rule kind: '{from}'.")]
		RuleParserUnsupportedRuleKind,
		/// <summary>
		/// This warning fills positional {0}, {1} and {2} with a collection key name, its value and
		/// that value's type, reported when a StateRule key is not a string. RuleParserRuleEntry
		/// expects a __DEFAULT__ entry among the RuleEntries. RuleParserNonTrivial names
		/// {tableRef}, {field}, {sPurpose} and {key}.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("StateRule key is not a string. Collection key name:'{0}' value:'{1}' type:'{2}' ")]
		RuleParserStateRuleViolation,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("__DEFAULT__ is missing from the list of RuleEntries")]
		RuleParserRuleEntry,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("This rule is a state rule but there is no field in a business object designated to contain its state. This occured in the rule(s) for table '{tableRef}' field '{field}' purpose '{sPurpose}' key '{key}'.")]
		RuleParserNonTrivial,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Field with table validation list: no id field in this table. SubField def list missing.")]
		RuleProcessingNoIdField,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Field with table validation list: no id field in this table. _Valid subfield not found.")]
		RuleProcessingNoIdFieldValid,
		/// <summary>
		/// RuleProcessingTwoDefaultValue is Information. A second default value rule is removed
		/// rather than reported as a fault, and the first default value remains.
		/// RuleProcessingRequiredExpressionIsNull and RuleProcessingRequiredExpressionIsNull2 share
		/// the text "required expression is null".
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Information), StringValue("This default value rule was removed because there is already a default value. ")]
		RuleProcessingTwoDefaultValue,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("required expression is null")]
		RuleProcessingRequiredExpressionIsNull,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("required expression is null")]
		RuleProcessingRequiredExpressionIsNull2,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("before save expression is null")]
		RuleProcessingRequiredExpressionIsNull3,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("calculated expression is null")]
		RuleProcessingCalculatedExpressionNull,
		/// <summary>
		/// The table-processing warnings that follow report unexpected hint content or names,
		/// duplicate annotations, DerivationName content, more than one TypeSelectorField, and
		/// EnforceConcurrency values. The two operator warnings state that LIKE and NOTEMPTY are
		/// not supported in Constraint; they carry literal escaped double quotes.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("unexpected Hint.Content value: {sHintValue}")]
		TableProcessingUnexpectedHint,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("unexpected Hint.Name: {hintName}")]
		TableProcessingUnexpectedHintName,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Duplicate annotation specified for table: {an}")]
		TableProcessingDuplicateAnnotation,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("unexpected DerivationName annotation content {content}")]
		TableProcessingDerivationName,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("multiple TypeSelectorField from somewhere")]
		TableProcessingDerivationNameMultiple,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Table Def: EnforceConcurrency value is not expected: {EnforceConcurrency}.")]
		TableProcessingEnforceConcurrentcy,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("\"LIKE\" operator is not supported in Constraint. ")]
		TableProcessingLikeOperator,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("\"NOTEMPTY\" operator is not supported in Constraint. ")]
		TableProcessingNOTEMPTYOperator,
		/// <summary>
		/// The two default-form warnings separate an undefined default form from one that is
		/// defined but missing. The first fills only {table}; the second fills {form} and then
		/// {table}.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Default form is undefined for table {table}. ")]
		TableModalFormNotDefined,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Default form {form} not found (table {table}). ")]
		TableModalFormNotFound,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Hierarchy rule: invalid Relationship {0}")]
		InvalidHierarchyRuleRelationship,
		/// <summary>
		/// The audit and related-field warnings compare lengths or types of linked fields. The last
		/// two take six slots each: {table}, {field} and the value, then {refTable}, {refField} and
		/// the reference value. Field F of length 50 in T against R.G of length 100 reads "'T'
		/// table field 'F' length (50) is different than 'R' 'G' (100)."
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Audit metadata is out of sync for field '{field}' in table '{table}'.")]
		AuditMetadataOutOfSync,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Audit metadata is out of sync with Profile#Employee.LoginID field in table '{table}'.")]
		AuditMetadataLoginIdFieldInvalidLength,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("'{table}' table field '{field}' length ({fieldLength}) is different than '{refTable}' '{refField}' ({refFieldLength}).")]
		RelatedFieldLengthMismatch,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("'{table}' table field '{field}' type ({fieldType}) is different than '{refTable}' '{refField}' ({refFieldType}).")]
		RelatedFieldTypeMismatch,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Data Type: Field '{field}'('{fieldDataType}') in '{tableRef}' may not match column '{column}'('{columnDataType}') in table/view '{table}'.")]
		SqlSchemaColumnDataTypeMismatch,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Table/view '{table}' does not required. Verify this table.")]
		InvalidSqlSchemaTableDefinition,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Table/view '{table}' has index '{index}' that is not defined in BO '{tableRef}'.")]
		SqlSchemaIndexNotFound,
		/// <summary>
		/// The reference warnings that follow report roles, page layouts, role policies, searches
		/// and dashboard parts that point to a missing business object ({tableRef}) or to a missing
		/// layout, field or search within one. The three page-layout members differ in whether the
		/// layout, the business object and layout together, or only the business object is invalid.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Role '{role}' has invalid role data reference in BO '{tableRef}'.")]
		InvalidRoleIdReference,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Page Layout '{page}' under Role '{role}' & workspace type '{workspace}' has invalid object reference to BO '{tableRef}' for layout '{layout}'.")]
		InvalidPageLayoutObjectReference,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Page Layout '{page}' under Role '{role}' & workspace type '{workspace}' has invalid object reference to BO '{tableRef}' and layout '{layout}'.")]
		InvalidPageLayoutObjectLayoutReference,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Page Layout '{page}' under Role '{role}' & workspace type '{workspace}' has invalid object reference to BO '{tableRef}'.")]
		InvalidPageLayoutTableReference,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Role policy '{role}' in business object rights has a invalid object reference to BO '{tableRef}'.")]
		InvalidRolePolicyRightsTableReference,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Role policy '{role}' in business row condition has a invalid object reference to BO '{tableRef}'.")]
		InvalidRolePolicyRowConditionTableReference,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Search '{search}' has a invalid object reference to BO '{tableRef}'.")]
		InvalidSearchTableReference,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Dashboard Part '{name}' has invalid reference to BO '{tableRef}'.")]
		InvalidDashboardTableReference,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Dashboard List '{name}' in BO '{tableRef}' has invalid search '{id}' reference.")]
		InvalidDashboardGridSearchReference,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Dashboard Part '{name}' has invalid reference to field '{field}' in BO '{tableRef}'.")]
		InvalidDashboardRuntimeFilterFieldReference,
		/// <summary>
		/// These four unused-item warnings use positional slots for forms, lists and pick lists,
		/// and named {id} and {name} for organizational units. Each reports an item that has no
		/// reference.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Form: {0}, for BO {1} does not have any reference.")]
		UnusedForm,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("List: {0}, for  BO {1} does not have any reference.")]
		UnusedGrid,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Pick List: {0}, does not have any reference.")]
		UnusedPickList,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Organizational Unit '{id}': '{name}', does not have any reference.")]
		UnusedOrganizationalUnit,
		/// <summary>
		/// These two Paired Relationship checks are Warning severity, unlike the Error-level
		/// members of that family above. They compare HereRequired and ThereRequired values through
		/// '{2}' != '{3}'.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Paired Relationship: '{0}', differs HereRequired attribute ('{2}' != '{3}') in buinsess '{1}'.")]
		PairedRelationshipHereRequiredDiffer,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Paired Relationship: '{0}', differs ThereRequired attribute ('{2}' != '{3}') in buinsess '{1}'.")]
		PairedRelationshipThereRequiredDiffer,
		/// <summary>
		/// The Validation-severity messages that follow run to CheckObjectQuickActionsDeserialize.
		/// Many place a doubled-brace slot such as {{0}} after a single-brace one such as {0}.
		/// Under .NET composite formatting {0} is replaced while {{0}} comes out as the literal
		/// text {0}, so those texts can hold a second set of slots after one formatting pass.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("Form: Business Object '{0}' form '{4}' field '{1}' was '{2}' in '{3}'")]
		CheckObjectFormsFields,
		/// <summary>
		/// This template mixes positional {0} with named {Name} and {Message}. CheckUnusedPickList
		/// just below uses only named slots. Whatever fills these templates has to handle both slot
		/// forms to replace every slot.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("Form: {0}, cannot deserialize JSON due to error: {Name} {Message}")]
		CheckObjectFormsFields2,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("Pick List: {Name}, cannot deserialize JSON due to error: {Message}")]
		CheckUnusedPickList,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("List: {0}, invalid Condition expression field: {{0}} ({{1}})")]
		CheckExpressionMetaDataIsNull,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("List: Business object tableref '{0}' list '{3}' field '{1}' was '{2}'")]
		CheckExpressionMetaDataIsNull2,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("List: {0}, column: {1}, invalid style expression field: {{0}} ({{1}})")]
		CheckExpressionInvalidStyleExpressionField,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("List: {0}, invalid join #{1} condition expression field: {{0}} ({{1}})")]
		CheckExpressionInvalidJoinExpressionField,
		/// <summary>
		/// CheckExpressionInvalidTableExpressionField and
		/// CheckExpressionInvalidExpressionFieldAutoFill share the same text. So do
		/// CheckExpressionInvalidExpressionBeforeSave and
		/// CheckExpressionInvalidExpressionDefaultValues, whose text starts "BeforeSave rule". The
		/// member reported, not the wording, identifies the rule kind.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("Table: {0}, field: {1}, invalid calculated expression field: {{0}} ({{1}})")]
		CheckExpressionInvalidTableExpressionField,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("Table: {0}, field: {1}, invalid calculated expression field: {{0}} ({{1}})")]
		CheckExpressionInvalidExpressionFieldAutoFill,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("BeforeSave rule: #{0}, invalid rule expression field: {{0}} ({{1}})")]
		CheckExpressionInvalidExpressionBeforeSave,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("BeforeSave rule: #{0}, invalid rule expression field: {{0}} ({{1}})")]
		CheckExpressionInvalidExpressionDefaultValues,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("ReadOnlyExpression rule: #{0}, invalid rule expression field: {{0}} ({{1}})")]
		CheckExpressionInvalidExpressionReadOnlyExpression,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("RequiredExpression rule: #{0}, invalid rule expression field: {{0}} ({{1}})")]
		CheckExpressionInvalidExpressionRequiredExpression,
		/// <summary>
		/// The auto-fill, default-value, read-only and required checks number the rule in {0} with
		/// a literal # for the last three. Those three fill {1} and {2} directly, unlike the
		/// doubled-brace templates above. Rule 2 with field F and reason X reads "DefaultValues
		/// rule #2, invalid rule field: F (X). ".
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("AutoFill rule for '{0}': invalid validation table ref '{1}' for field '{2}'.")]
		CheckExpressionAutoFillInvalid,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("AutoFill rule for '{0}': invalid rule field '{1}' - {2}.")]
		CheckExpressionAutoFillInvalidRule,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("DefaultValues rule #{0}, invalid rule field: {1} ({2}). ")]
		CheckExpressionDefaultValues,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("ReadOnlyFields rule #{0}, invalid rule field: {1} ({2}). ")]
		CheckExpressionReadOnlyFields,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("RequiredFields rule #{0}, invalid rule field: {1} ({2}). ")]
		CheckExpressionRequiredFields,
		/// <summary>
		/// CheckExpressionInvalidCondition and CheckRelationshipsFieldInvalidCondition share the
		/// same text. So do CheckRelationshipsFieldForeignKey and
		/// CheckRelationshipsFieldForeignKey2. The relationship checks that follow cover update
		/// fields being null, missing or invalid on each side, and invalid foreign key fields.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("Relationship: {0}, invalid condition expression field: {{0}} ({{1}}). ")]
		CheckExpressionInvalidCondition,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("Relationship: {0}, invalid condition expression field: {{0}} ({{1}}). ")]
		CheckRelationshipsFieldInvalidCondition,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("Relationship: {0}, invalid left update field: {1} ({2}). ")]
		CheckRelationshipsFieldInvalidLeft,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("Relationship: {0}, left update field is NULL. ")]
		CheckRelationshipsFieldLeftUpdate,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("Relationship: {0}, right update field does not exist. ")]
		CheckRelationshipsFieldRightUpdate,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("Relationship: relationship designer name '{0}' field '{1}', invalid right side it cannot be both null or populated. ")]
		CheckRelationshipsFieldRightUpdate2,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("Relationship: {0}, invalid Foreign key category field: {1} ({2}). ")]
		CheckRelationshipsFieldInvalidForeignKey,
		/// <summary>
		/// This message orders its positional slots differently from the text: {1} the table
		/// reference comes first, then {2} the relationship key, then {0} the designer name.
		/// Callers supplying values by position must keep that numbering, not the order the slots
		/// appear in the sentence.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("Relationship: Table ref:'{1}' relationship key:'{2}' relationship designer name:'{0}', right update field is NULL. ")]
		CheckRelationshipsFieldRightNull,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("Relationship: {0}, invalid Foreign key field: {1} ({2}). ")]
		CheckRelationshipsFieldForeignKey,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("Relationship: {0}, invalid Foreign key field: {1} ({2}). ")]
		CheckRelationshipsFieldForeignKey2,
		/// <summary>
		/// The symmetric-copy checks compare a relationship with its copy in the related object.
		/// They cover a missing copy and differences in Binding, LinkTableName, Implementation,
		/// cardinality, HereRequired, ThereRequired, FullTextSearchIndex, Direction, ForeignKey and
		/// UpdateFields. Most fill only {0}. Cardinality adds the two objects in {1} and {2}, and
		/// the Direction member fills {0} and {1}.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("Relationship: {0}, no copy exists in related object {1}. ")]
		CheckRelationshipsFieldNoCopyExists,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("Relationship: {0}, copy Binding attribute differs. ")]
		CheckRelationshipsFieldNoCopyExists2,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("Relationship: {0}, copy LinkTableName attribute differs. ")]
		CheckRelationshipSymmetricLinkTableAtt,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("Relationship: {0}, copy Implementation attribute differs. ")]
		CheckRelationshipSymmetricCopy,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("Relationship: {0} HereCardinality and ThereCardinality are out of sync between objects '{1}' and '{2}'. ")]
		CheckRelationshipSymmetricHereCardinality,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("Relationship: {0}, copy HereRequired attribute differs.")]
		CheckRelationshipSymmetricHereRequired,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("Relationship: {0}, copy ThereRequired attribute differs. ")]
		CheckRelationshipSymmetricThereRequired,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("Relationship: {0}, copy FullTextSearchIndex attribute differs.")]
		CheckRelationshipSymmetricFullTextSearchIndex,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("TableRef:'{0}' Relationship DesignerName:'{1}', copy Direction same as in defining table. ")]
		CheckRelationshipSymmetricDirection,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("Relationship: {0}, copy ForeignKey attribute differs. ")]
		CheckRelationshipForeignKey,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("Relationship: {0}, copy ForeignKey attribute differs2. ")]
		CheckRelationshipForeignKey2,
		/// <summary>
		/// CheckRelationshipForeignKeyCat uses four positional slots in pairs: {0} and {1} are a
		/// designer name and its business object, {2} and {3} the other side's. Its neighbours use
		/// only {0} and fixed wording.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("Copy of ForeignKey.FKCategoryField attribute differs in DesignerName: '{0}' in businessobject '{1}' from DesignerName:'{2}' in businessobject:'{3}'.")]
		CheckRelationshipForeignKeyCat,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("Relationship: {0}, copy ForeignKey.FKCategoryField attribute differs. ")]
		CheckRelationshipForeignKeyCat2,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("Relationship: {0}, copy ForeignKey.FKField attribute differs. ")]
		CheckRelationshipForeignKeyCat3,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("Relationship: {0}, copy ForeignKey.PKField attribute differs. ")]
		CheckRelationshipForeignPk,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("Relationship: {0}, copy UpdateFields attribute differs. ")]
		CheckRelationshipUpdateFields,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("Relationship: {0}, copy has less UpdateFields. ")]
		CheckRelationshipUpdateLessFields,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("Relationship: {0}, copy UpdateField#{1} LeftField attribute differs. ")]
		CheckRelationshipUpdateLessFieldsDiffer,
		/// <summary>
		/// The layout checks report invalid search expressions and missing main, preview or tab
		/// main forms, in each case using positional slots. CheckLayoutFormsDoesntExist puts the
		/// business object in {2}, the layout in {0} and the form in {1}.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("Layout: {0}, invalid search expression field: {{0}} ({{1}}). ")]
		CheckLayoutFormsInvalidSearchExpression,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("Layout: Business Object '{2}', Layout '{0}', main form '{1}' doesn't exist. ")]
		CheckLayoutFormsDoesntExist,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("Form: {0}, cannot deserialize JSON due to error: {1}. ")]
		CheckLayoutFormsDeserialize,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("Layout: {0}, preview form {1} doesn't exist. ")]
		CheckLayoutFormsPreviewForm,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("BusinessObject: '{3}' Layout: '{0}', tab '{2}' main form '{1}' doesn't exist. ")]
		CheckLayoutFormsTabMainForm,
		/// <summary>
		/// Both grid checks name a literal table in their text, in different letter case, and take
		/// positional layout, grid and referencing-location values. The second adds the tab name in
		/// {2}, so its grid moves to {1} and the location to {3}.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("LayoutName: '{0}' GridName: '{1}' doesn't exist in table Bradalin_def_grids, it is being referenced in '{2}'. ")]
		CheckLayoutFormsGridExist,
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("LayoutName:'{0}' TabName:'{2}' GridName:'{1}' doesn't exist in table bradalin_def_grids, it is being referenced in '{3}'. ")]
		CheckLayoutGridsFormsGridExist,
		/// <summary>
		/// The quick-action deserialize message wraps {1} in literal escaped double quotes, between
		/// the id in {0} and a final {2}.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Validation), StringValue("Cannot deserialize QuickAction id={0}, \"{1}\", {2}. ")]
		CheckObjectQuickActionsDeserialize,
		/// <summary>
		/// These Information messages cover skipped view conversion, expressions that can be
		/// simplified, a missing expression name and a missing self relationship. Simplification
		/// fills {name}, {expression} and {newexpression}, so a rule R whose a AND true becomes a
		/// reads "'R' : Expression 'a AND true' can be simplified to 'a'."
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Information), StringValue("Skip converting business object view: {Name}")]
		SkipConvertingBusinessObjectView,
		[StringSeverity(MessageLogSeverityEnum.Information), StringValue("Skip converting business object view associated relationship: {Name}")]
		SkipConvertingBusinessObjectViewRelationship,
		[StringSeverity(MessageLogSeverityEnum.Information), StringValue("'{name}' : Expression '{expression}' can be simplified to '{newexpression}'.")]
		Simplification,
		[StringSeverity(MessageLogSeverityEnum.Information), StringValue("Missing Name on Expression tree from field '{field}' in json.")]
		EmptyRuleName,
		[StringSeverity(MessageLogSeverityEnum.Information), StringValue("Self Relationship: '{0}', do not exist on business object: '{1}'.")]
        SelfRelationshipNotFound,
		/// <summary>
		/// From here the texts are short, and most have one slot or none. Severity varies per
		/// member between Warning and Error rather than by group, so each member's StringSeverity
		/// must be read on its own line.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Action relevant field datatype mismatch")]
		ActionRelevantFieldDatatypeMismatch,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Action rule expression has data type error")]
		ActionRuleExpressionHasDataTypeError,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Cannot deserialise json definition: {name}")]
		CannotDeserialiseJsonDefinition,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Concrete object database schema not followed")]
		ConcreteObjectDatabaseSchemaNotFollowed,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Dashboard grid part ref not found: {name}")]
		DashboardGridPartRefNotFound,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Dashboard part ref not found: {name}")]
		DashboardPartRefNotFound,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Dashboard part runtime field not found: {name}")]
		DashboardPartRuntimeFieldNotFound,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Db col nullable mismatch")]
		DbColNullableMismatch,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Empty expression: {field}")]
		EmptyExpression,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Empty expression tree")]
		EmptyExpressionTree,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Exception caught message: {table}")]
		ExceptionCaughtMessage,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Expression name empty: {field}")]
		ExpressionNameEmpty,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Expression status: '{name}' {message}")]
		ExpressionStatus,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Expressions size limit")]
		ExpressionsSizeLimit,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Field has database size mismatch")]
		FieldHasDatabaseSizeMismatch,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Field has database type mismatch")]
		FieldHasDatabaseTypeMismatch,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Field has rdbms size mismatch")]
		FieldHasRdbmsSizeMismatch,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Field not found: {field}")]
		FieldNotFound,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Formula transform applied: {name}")]
		FormulaTransformApplied,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Formula type conversion: '{name}' {message}")]
		FormulaTypeConversion,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Group object field not found")]
		GroupObjectFieldNotFound,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Group object mctfields not found")]
		GroupObjectMCTFieldsNotFound,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Index metadata missing")]
		IndexMetadataMissing,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Item not found: {name}")]
		ItemNotFound,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Layout child tab not found")]
		LayoutChildTabNotFound,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Layout in desktop not found: {page}")]
		Layout_in_desktop_not_found,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Miss mat layout tableref in desktop: {page}")]
		Miss_mat_layout_Tableref_in_desktop,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Missing clustered index")]
		MissingClusteredIndex,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Missing full text index")]
		MissingFullTextIndex,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Missing index")]
		MissingIndex,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Missing unique constraint")]
		MissingUniqueConstraint,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Missing unique field constraint on1 to1 relationship")]
		MissingUniqueFieldConstraintOn1To1Relationship,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Missing unique field index")]
		MissingUniqueFieldIndex,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Missmatch table ref: {page}")]
		MissmatchTableRef,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Missmatch bo role: {role}")]
		Missmatch_bo_role,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Missmatch row condition: {role}")]
		Missmatch_row_condition,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("No relationship in formula: '{name}' {message}")]
		NoRelationshipInFormula,
		/// <summary>
		/// The members prefixed Osaclog_MetadataSchemaValidator_ run to
		/// Osaclog_MetadataSchemaValidator_UniqueIndexValidationIssue. Each fills a single slot,
		/// {table}, {tableRef}, {field} or {linkfield}, chosen per member. The four that suggest
		/// removing something possible, the index-unique mismatch, both-db missing full text
		/// metadata, full text schema mismatch and primary key mismatch are Warnings; the rest are
		/// Errors.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Both db missing metadata for full text index: {tableRef}")]
		Osaclog_MetadataSchemaValidator_BothDB_MissingMetadataForFullTextIndex,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Feild issue full text metadata: {tableRef}")]
		Osaclog_MetadataSchemaValidator_FeildIssueFullTextMetadata,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Feild not null validation issue: {table}")]
		Osaclog_MetadataSchemaValidator_FeildNotNullValidationIssue,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Feild type validation issue: {field}")]
		Osaclog_MetadataSchemaValidator_FeildTypeValidationIssue,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Feild type validation issue converting sql type to dbdatatype: {field}")]
		Osaclog_MetadataSchemaValidator_FeildTypeValidationIssueConvertingSqlTypeToDBDatatype,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Field length issue password field: {field}")]
		Osaclog_MetadataSchemaValidator_FieldLengthIssuePasswordField,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Field length issue text: {field}")]
		Osaclog_MetadataSchemaValidator_FieldLengthIssueText,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Field not found: {tableRef}")]
		Osaclog_MetadataSchemaValidator_FieldNotFound,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Full text metadata schema field mis match: {table}")]
		Osaclog_MetadataSchemaValidator_FullText_MetadataSchema_FieldMisMatch,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Generic error: {table}")]
		Osaclog_MetadataSchemaValidator_GenericError,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Index not found: {table}")]
		Osaclog_MetadataSchemaValidator_IndexNotFound,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Index unique mismatch: {tableRef}")]
		Osaclog_MetadataSchemaValidator_IndexUniqueMismatch,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Link field not found: {linkfield}")]
		Osaclog_MetadataSchemaValidator_LinkFieldNotFound,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Link field relationship not found: {linkfield}")]
		Osaclog_MetadataSchemaValidator_LinkFieldRelationshipNotFound,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Link table not found: {linkfield}")]
		Osaclog_MetadataSchemaValidator_LinkTableNotFound,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Metadata not found rev table: {table}")]
		Osaclog_MetadataSchemaValidator_MetadataNotFoundRevTable,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Primary key db metadata mis match: {tableRef}")]
		Osaclog_MetadataSchemaValidator_PrimaryKeyDbMetadataMisMatch,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Primary key not defined: {tableRef}")]
		Osaclog_MetadataSchemaValidator_PrimaryKeyNotDefined,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Primary key not defined in database: {tableRef}")]
		Osaclog_MetadataSchemaValidator_PrimaryKeyNotDefinedInDatabase,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Primary key not defined in metadata: {table}")]
		Osaclog_MetadataSchemaValidator_PrimaryKeyNotDefinedInMetadata,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Remove from metadata possible: {table}")]
		Osaclog_MetadataSchemaValidator_RemoveFromMetadataPossible,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Remove full text metadata possible: {table}")]
		Osaclog_MetadataSchemaValidator_RemoveFullTextMetadataPossible,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Remove index from metadata possible: {table}")]
		Osaclog_MetadataSchemaValidator_RemoveIndexFromMetadataPossible,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("System table not found: {table}")]
		Osaclog_MetadataSchemaValidator_SystemTableNotFound,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Table does not exist: {tableRef}")]
		Osaclog_MetadataSchemaValidator_TableDoesNotExist,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Unique index validation issue: {table}")]
		Osaclog_MetadataSchemaValidator_UniqueIndexValidationIssue,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Redundant form")]
		RedundantForm,
		[StringSeverity(MessageLogSeverityEnum.Warning), StringValue("Redundant layout")]
		RedundantLayout,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Role ref not exist error: {role}")]
		RoleRefNotExistError,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Rule has data type error")]
		RuleHasDataTypeError,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Search table ref not found: {search}")]
		SearchTableRefNotFound,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("System error code: {message}, {table}")]
		SystemErrorCode,
		/// <summary>
		/// Each U-prefixed member's text is "Validation rule" followed by its own member name, at
		/// Error level, with no slot. The logged text therefore carries nothing beyond that code.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Validation rule U150106")]
		U150106,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Validation rule U150111")]
		U150111,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Validation rule U150115")]
		U150115,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Validation rule U150116")]
		U150116,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Validation rule U150117")]
		U150117,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Validation rule U150119")]
		U150119,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Validation rule U150126")]
		U150126,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Validation rule U150127")]
		U150127,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Validation rule U150129")]
		U150129,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Validation rule U150131")]
		U150131,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Validation rule U150134")]
		U150134,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Validation rule U150140")]
		U150140,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Validation rule U150141")]
		U150141,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Validation rule U150142")]
		U150142,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Validation rule U150146")]
		U150146,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Validation rule U150252")]
		U150252,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Validation rule U150253")]
		U150253,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Validation rule U150254")]
		U150254,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Validation rule U150257")]
		U150257,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Validation rule U150264")]
		U150264,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Validation rule U150265")]
		U150265,
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Validation rule U150385")]
		U150385,
		/// <summary>
		/// ValidationFailed is the last member and, by position, has integer value 644. Adding a
		/// new member after it is the only change that leaves every existing member's value as it
		/// is.
		/// </summary>
		[StringSeverity(MessageLogSeverityEnum.Error), StringValue("Validation failed: {name}")]
		ValidationFailed,
    }
}
