/*
 * Compares pairs of admin metadata and, on request, reconciles them. FieldDifferences.Compare
 * checks two FieldMetaData objects property by property; when applying, it copies the left value
 * into the right object for the flags, DataType and Link, widens Length and Scale to the larger
 * value, and lets ApplyStrings and the annotation merge write into either side, tracked by
 * bLeftChanged and bRightChanged. TableDifferences only reports: scalar properties, plus which
 * keys exist in the Fields, Relationships, Indexes, CalculatedRules and full-text dictionaries.
 * Differences handles one relationship check: construct it with the table and relationship names,
 * call doWork or CompareRelationships, then ApplyChanges to save changed tables through
 * Writable.Update. All three record entries in the diffs list inherited from DifferencesCore.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Microsoft.Data.SqlClient;
using System.Web.UI;
using System.Web.Script.Serialization;
using System.Web.Services;
using System.Collections.Generic;
using System.Data;
using DataLayer;
using static DataLayer.Meta;
using Writable = MetaDataDefinition.Revisions.R1.Writable;
using MetaDataDefinition.Revisions.R1;
using SaaS.WebUI.AdminUI.Controllers;
using System.Text.RegularExpressions;
using System.Web.Caching;
using System.Web;
using System.Web.SessionState;
using System.Globalization;
using MetaDataDefinition.Revisions.R1.Conversion;
using SaaS.WebUI;
using System.Xml.Serialization;
using System.Xml.Schema;
using SaaS.WebUI.Services;
using HttpContextCore;

namespace SaaS.WebUI.Services {
	/// <summary> Web service to obtain meta-data from the database. </summary>
	public partial class AdminAPI : AdminUiWebService {


		#region FieldDifferences class 

		/// <summary> Used to compare Field metadata for two databases. </summary>
		public partial class FieldDifferences:DifferencesCore {

			/// <summary> Compare two FieldMetaData objects. </summary>
			public bool Compare ( FieldMetaData fm1, FieldMetaData fm2, bool bApply ) {				int i;

				// Every comparison runs whatever bApply is, so all differences are recorded; only
				// the copy step depends on applying. fm1 is the source and fm2 the target except
				// where noted.
				if ( compareProp("CommonlySearched", fm1, fm2) == false && bApply ) {
					fm2.CommonlySearched = fm1.CommonlySearched;
					bRightChanged = true;
					SetAction(string.Format(CultureInfo.InvariantCulture, "set to {0}", fm1.CommonlySearched));
				}

				// Length and Scale are only compared when DataType matches, and both sides are
				// then widened to the larger value instead of copied. Example: left Length 50,
				// right 100 gives i = 100; only fm1 changes, bLeftChanged is set and the action
				// reads 'set to 100'.
				if ( compareProp("DataType", fm1, fm2) == true ) {
					if ( compareProp("Length", fm1, fm2) == false && bApply ) {
						i = Math.Max(fm1.Length, fm2.Length);
						if ( i != fm1.Length ) {
							fm1.Length = i;
							bLeftChanged = true;
						}
						if ( i != fm2.Length ) {
							fm2.Length = i;
							bRightChanged = true;
						}
						SetAction(string.Format(CultureInfo.InvariantCulture, "set to {0}", i));
					}
					if ( compareProp("Scale", fm1, fm2) == false && bApply ) {
						i = Math.Max(fm1.Scale, fm2.Scale);
						if ( i != fm1.Scale ) {
							fm1.Scale = i;
							bLeftChanged = true;
						}
						if ( i != fm2.Scale ) {
							fm2.Scale = i;
							bRightChanged = true;
						}
						SetAction(string.Format(CultureInfo.InvariantCulture, "set to {0}", i));
					}
				}
				else if ( bApply ) {
					// A different DataType makes the left type, length and scale replace the
					// right's together; Length and Scale are then not recorded as separate
					// entries.
					fm2.DataType = fm1.DataType;
					fm2.Length = fm1.Length;
					fm2.Scale = fm1.Scale;
					bRightChanged = true;
					SetAction(string.Format(CultureInfo.InvariantCulture, "set to {0}({1},{2})", fm2.DataType, fm2.Length, fm2.Scale));
				}

				// The three text properties go through ApplyStrings, which can write either side
				// instead of always copying left to right.
				if ( compareProp("Description", fm1, fm2) == false && bApply ) {
					ApplyStrings ( fm1, fm2, "Description" );
				}

				if ( compareProp("DesignerName", fm1, fm2) == false && bApply ) {
					ApplyStrings ( fm1, fm2, "DesignerName" );
				}

				if ( compareProp("DisplayName", fm1, fm2) == false && bApply ) {
					ApplyStrings ( fm1, fm2, "DisplayName" );
				}

				if ( compareProp("HideFromUI", fm1, fm2) == false && bApply ) {
					fm2.HideFromUI = fm1.HideFromUI;
					bRightChanged = true;
					SetAction(string.Format(CultureInfo.InvariantCulture, "set to {0}", fm1.HideFromUI));
				}

				if ( compareProp("Nullable", fm1, fm2) == false && bApply ) {
					fm2.Nullable = fm1.Nullable;
					bRightChanged = true;
					SetAction(string.Format(CultureInfo.InvariantCulture, "set to {0}", fm1.Nullable));
				}

				if ( compareProp("Stored", fm1, fm2) == false && bApply ) {
					fm2.Stored = fm1.Stored;
					bRightChanged = true;
					SetAction(string.Format(CultureInfo.InvariantCulture, "set to {0}", fm1.Stored));
				}

				if ( compareProp("Unique", fm1, fm2) == false && bApply ) {
					fm2.Unique = fm1.Unique;
					bRightChanged = true;
					SetAction(string.Format(CultureInfo.InvariantCulture, "set to {0}", fm1.Unique));
				}

				if ( compareProp("System", fm1, fm2) == false && bApply ) {
					fm2.System = fm1.System;
					bRightChanged = true;
					SetAction(string.Format(CultureInfo.InvariantCulture, "set to {0}", fm1.System));
				}
				
				// A missing Link on either side is compared as an all-null LinkMetaData; when
				// applying, the target link, possibly newly built, is attached to fm2 so copied
				// references are kept. If only fm2 has a link, applying copies the nulls into it.
				if ( fm1.Link != null || fm2.Link != null ) {
					LinkMetaData linkSrc = fm1.Link != null ? fm1.Link : new LinkMetaData { LinkCategoryFieldRef = null, LinkIdFieldRef = null, LinkTableRef = null };
					LinkMetaData linkDest = fm2.Link != null ? fm2.Link : new LinkMetaData { LinkCategoryFieldRef = null, LinkIdFieldRef = null, LinkTableRef = null };
					if ( compareProp("LinkTableRef", linkSrc, linkDest) == false && bApply ) {
						linkDest.LinkTableRef = linkSrc.LinkTableRef;
						fm2.Link = linkDest;
						bRightChanged = true;
						SetAction(string.Format(CultureInfo.InvariantCulture, "set to {0}", linkSrc.LinkTableRef));
					}
					if ( compareProp("LinkIdFieldRef", linkSrc, linkDest) == false && bApply ) {
						linkDest.LinkIdFieldRef = linkSrc.LinkIdFieldRef;
						fm2.Link = linkDest;
						bRightChanged = true;
						SetAction(string.Format(CultureInfo.InvariantCulture, "set to {0}", linkSrc.LinkIdFieldRef));
					}
					if ( compareProp("LinkCategoryFieldRef", linkSrc, linkDest) == false && bApply ) {
						linkDest.LinkCategoryFieldRef = linkSrc.LinkCategoryFieldRef;
						fm2.Link = linkDest;
						bRightChanged = true;
						SetAction(string.Format(CultureInfo.InvariantCulture, "set to {0}", linkSrc.LinkCategoryFieldRef));
					}
				}


				// Annotations are merged by key into newAnnot: shared keys keep the left value,
				// keys found on only one side are carried over. Example: left {A:1, B:2}, right
				// {B:3, C:4} gives {A:1, B:2, C:4}, three recorded differences and both flags set;
				// on apply both objects receive the same newAnnot instance.
				if ( fm1.Annotations != null || fm2.Annotations != null ) {
					Dictionary<string,Object> a1, a2, newAnnot;
					newAnnot = new Dictionary<string,Object>();
					a1 = ( fm1.Annotations == null ) ? new Dictionary<string,Object>() : fm1.Annotations as Dictionary<string,Object>;
					a2 = ( fm2.Annotations == null ) ? new Dictionary<string,Object>() : fm2.Annotations as Dictionary<string,Object>;
					bool bLeftAnnotationsChanged = false;
					bool bRightAnnotationsChanged = false;

					foreach ( KeyValuePair<string,Object> de1 in a1 ) {
						if ( a2.ContainsKey(de1.Key) ) {
							Object obj2 = a2[de1.Key];
							// Two nulls count as equal; a null on either side against a non-null
							// value on the other counts as a difference.
							if ( (obj2 != null && obj2.Equals(de1.Value) == false) || (obj2 == null && de1.Value != null) ) {
								bRightAnnotationsChanged = true;
								add(string.Format(CultureInfo.InvariantCulture, "Annotations[{0}]", de1.Key), de1.Value, obj2);
								if ( bApply ) {
									SetAction(string.Format(CultureInfo.InvariantCulture, "set to {0}", de1.Value));
								}
							}
							newAnnot.Add(de1.Key, de1.Value);
						}
						else {
							bRightAnnotationsChanged = true;
							add(string.Format(CultureInfo.InvariantCulture, "Annotations[{0}]", de1.Key), de1.Value, null);
							if ( bApply ) {
								SetAction(string.Format(CultureInfo.InvariantCulture, "set to {0}", de1.Value));
							}
							newAnnot.Add(de1.Key, de1.Value);
						}
					}

					// Only keys absent from the left are handled here, since shared keys were
					// settled in the first loop.
					foreach ( KeyValuePair<string,Object> de2 in a2 ) {
						if ( a1.ContainsKey(de2.Key) == false ) {
							bLeftAnnotationsChanged = true;
							add(string.Format(CultureInfo.InvariantCulture, "Annotations[{0}]", de2.Key), null, de2.Value);
							if ( bApply ) {
								SetAction(string.Format(CultureInfo.InvariantCulture, "set to {0}", de2.Value));
							}
							newAnnot.Add(de2.Key, de2.Value);
						}
					}

					if ( bApply ) {
						if ( bLeftAnnotationsChanged ) {
							fm1.Annotations = newAnnot;
							bLeftChanged = true;
						}
						if ( bRightAnnotationsChanged ) {
							fm2.Annotations = newAnnot;
							bRightChanged = true;
						}
					}
				}

				// Returns true only when diffs holds no entries at all.
				if ( diffs.Count > 0 ) {
					return false;
				}
				else {
					return true;
				}
			}

			/// <summary> Reconcile a string member that differs between two objects. </summary>
			private void ApplyStrings ( object o1, object o2, string property ) {
				MemberInfo[] mi1;
				MemberTypes mt1;
				object srcVal;
				object dstVal;

				// Looks the member up by name on o1's type and uses it for both objects, so o2
				// must be of a compatible type. An unknown name, or one that matches several
				// members, returns without any change.
				mi1 = o1.GetType().GetMember(property);
				if ( mi1.Length == 0 ) {
					return;
				}
				if ( mi1.Length > 1 ) {
					return;
				}

				mt1 = mi1[0].MemberType;
				if ( mt1 == MemberTypes.Field ) {
					FieldInfo fi1;
					fi1 = (FieldInfo) mi1[0];
					srcVal = fi1.GetValue(o1);
					dstVal = fi1.GetValue(o2);
					// Rules, identical for fields and properties: null beats an empty string, a
					// non-empty value beats null or empty, and when both are non-empty and differ
					// the left value wins. Example: left null, right 'Open' sets the left to
					// 'Open' and bLeftChanged; left '', right null sets the left to null.
					if ( srcVal == null ) {
						if ( dstVal == null )
							return;
						else if ( dstVal.Equals("") ) {
							fi1.SetValue(o2, srcVal);
							SetAction(string.Format(CultureInfo.InvariantCulture, "set to {0}", nvl(srcVal)));
							bRightChanged = true;
						}
						else {
							fi1.SetValue(o1, dstVal);
							SetAction(string.Format(CultureInfo.InvariantCulture, "set to {0}", nvl(dstVal)));
							bLeftChanged = true;
						}
						return;
					}
					if ( dstVal == null ) {
						if ( srcVal.Equals("") ) {
							fi1.SetValue(o1, dstVal);
							SetAction(string.Format(CultureInfo.InvariantCulture, "set to {0}", nvl(dstVal)));
							bLeftChanged = true;
						}
						else {
							fi1.SetValue(o2, srcVal);
							SetAction(string.Format(CultureInfo.InvariantCulture, "set to {0}", nvl(srcVal)));
							bRightChanged = true;
						}
						return;
					}
					// Non-null values are compared with Equals first; their ToString text then
					// decides which side counts as empty.
					if ( srcVal.Equals(dstVal) ) {
						// do nothing
					}
					else if ( srcVal.ToString() == "" ) {
						fi1.SetValue(o1, dstVal);
						SetAction(string.Format(CultureInfo.InvariantCulture, "set to {0}", dstVal));
						bLeftChanged = true;
					}
					else if ( dstVal.ToString() == "" ) {
						fi1.SetValue(o2, srcVal);
						SetAction(string.Format(CultureInfo.InvariantCulture, "set to {0}", srcVal));
						bRightChanged = true;
					}
					else {
						// both not null and strings not equal 
						fi1.SetValue(o2, srcVal);
						SetAction(string.Format(CultureInfo.InvariantCulture, "set to {0}", srcVal));
						bRightChanged = true;
					}
				}
				else if ( mt1 == MemberTypes.Property ) {
					PropertyInfo pi1;
					pi1 = (PropertyInfo) mi1[0];
					srcVal = pi1.GetValue(o1, new object[0] { });
					dstVal = pi1.GetValue(o2, new object[0] { });
					if ( srcVal == null ) {
						if ( dstVal == null )
							return;
						else if ( dstVal.Equals("") ) {
							pi1.SetValue(o2, srcVal, new object[0] { });
							SetAction(string.Format(CultureInfo.InvariantCulture, "set to {0}", nvl(srcVal)));
							bRightChanged = true;
						}
						else {
							pi1.SetValue(o1, dstVal, new object[0] { });
							SetAction(string.Format(CultureInfo.InvariantCulture, "set to {0}", nvl(dstVal)));
							bLeftChanged = true;
						}
						return;
					}
					if ( dstVal == null ) {
						if ( srcVal.Equals("") ) {
							pi1.SetValue(o1, dstVal, new object[0] { });
							SetAction(string.Format(CultureInfo.InvariantCulture, "set to {0}", nvl(dstVal)));
							bLeftChanged = true;
						}
						else {
							pi1.SetValue(o2, srcVal, new object[0] { });
							SetAction(string.Format(CultureInfo.InvariantCulture, "set to {0}", nvl(srcVal)));
							bRightChanged = true;
						}
						return;
					}
					if ( srcVal.Equals(dstVal) ) {
						// do nothing
					}
					else if ( srcVal.ToString() == "" ) {
						pi1.SetValue(o1, dstVal, new object[0] { });
						SetAction(string.Format(CultureInfo.InvariantCulture, "set to {0}", dstVal));
						bLeftChanged = true;
					}
					else if ( dstVal.ToString() == "" ) {
						pi1.SetValue(o2, srcVal, new object[0] { });
						SetAction(string.Format(CultureInfo.InvariantCulture, "set to {0}", srcVal));
						bRightChanged = true;
					}
					else {
						// both not null and strings not equal 
						pi1.SetValue(o2, srcVal, new object[0] { });
						SetAction(string.Format(CultureInfo.InvariantCulture, "set to {0}", srcVal));
						bRightChanged = true;
					}
				}
			}
		}

		#endregion FieldDifferences class



		#region TableDifferences class

		/// <summary> Used to compare Table metadata for two databases. </summary>
		public class TableDifferences : DifferencesCore {

			/// <summary>
			/// Reports keys present in only one dictionary, with null for the missing side; values
			/// under keys both share are not compared.
			/// </summary>
			private void compareDictionary ( string dName, IDictionary d1, IDictionary d2 ) {
				foreach ( object key in d1.Keys ) {
					if ( d2.Contains(key) == false ) {
						add(string.Format(CultureInfo.InvariantCulture, "{0}[{1}]", dName, key), d1[key], null);
					}
				}
				foreach ( object key in d2.Keys ) {
					if ( d1.Contains(key) == false ) {
						add(string.Format(CultureInfo.InvariantCulture, "{0}[{1}]", dName, key), null, d2[key]);
					}
				}
			}

			/// <summary> Compare the two inputs. </summary>
			public string Compare ( TableMetaData t1, TableMetaData t2 ) {
				// Table comparison only records differences and has no apply mode.
				compareProp("DesignerName", t1, t2);
				compareProp("TableName", t1, t2);
				compareProp("SubtypeName", t1, t2);
				compareProp("TableRef", t1, t2);
				compareProp("DisplayName", t1, t2);
				compareProp("Description", t1, t2);
				compareProp("ReadOnly", t1, t2);
				compareProp("ExternalTable", t1, t2);
				compareDictionary("Fields", t1.Fields, t2.Fields);
				compareProp("PrimaryKeyFieldRef", t1, t2);
				compareProp("ClusteredPrimaryKey", t1, t2);
				compareProp("TypeSelectorFieldRef", t1, t2);
				compareProp("StateFieldRef", t1, t2);
				compareProp("DisplayFieldRef", t1, t2);
				compareDictionary("Relationships", t1.Relationships, t2.Relationships);
				compareDictionary("Indexes", t1.Indexes, t2.Indexes);
				compareProp("System", t1, t2);
				compareDictionary("CalculatedRules", t1.CalculatedRules, t2.CalculatedRules);

				// A missing full-text index on one side is compared as a new
				// FullTextSearchIndexMetaData so the other side's field keys can be reported.
				if ( t1.FullTextSearchIndex != null || t2.FullTextSearchIndex != null ) {
					FullTextSearchIndexMetaData a, b;
					a = t1.FullTextSearchIndex == null ? new FullTextSearchIndexMetaData() : t1.FullTextSearchIndex;
					b = t2.FullTextSearchIndex == null ? new FullTextSearchIndexMetaData() : t2.FullTextSearchIndex;
					compareDictionary("FullTextSearchIndex.Fields", a.Fields, b.Fields);
				}

				if ( diffs.Count > 0 ) {
					// The report is captioned with t1's TableRef and labels its value columns
					// 'old' and 'new'; without differences an empty string is returned.
					return Report(string.Format(CultureInfo.InvariantCulture, "{0} differences", t1.TableRef), "old", "new", false);
				}
				else {
					return "";
				}
			}

			/// <summary> constructor </summary>
			public TableDifferences ( ) {
			}
		}
		#endregion TableDifferences class


		#region Differences class 

		/// <summary> Used to compare relationship metadata for two tables. </summary>
		public partial class Differences:DifferencesCore {
			/// <summary> first table meta data </summary>
			private TableMetaData tmd1;
			
			/// <summary> second table meta data </summary>
			private TableMetaData tmd2;
			
			/// <summary> primary relationship </summary>
			private RelationshipMetaData rmd1;
			
			/// <summary> secondary relationship </summary>
			private RelationshipMetaData rmd2;
			
			/// <summary> the mirror of what is in the first </summary>
			private RelationshipMetaData mirror;
			
			/// <summary> the context </summary>
			private SessionContext context;
			
			/// <summary> the database connecton to use. </summary>
			private IConnection connection;
			
			/// <summary> the name of the relationship.  </summary>
			private string relationship;

			/// <summary> the name of the table.</summary>
			private string tableRef;


			/// <summary> true if we have changed first </summary>
			private bool bChange1;
			
			/// <summary> true if we have changed second </summary>
			private bool bChange2;
			
			/// <summary> Create a set of Differences and initialize it. </summary>
			public Differences ( string tblRef, string relName, SessionContext ctx, IConnection conn ) {
				// Stores names and connection only; tables and relationships are loaded later by
				// doWork, and both change flags start false.
				context = ctx;
				connection = conn;
				tableRef = tblRef;
				relationship = relName;
				bChange1 = false;
				bChange2 = false;
			}

			/// <summary>
			/// If changes were made, save them to the appropriate database(s).
			/// </summary>
			public void ApplyChanges ( ) {
				// Saves nothing until doWork has loaded both tables, rmd1 and mirror. For a
				// bChange2 save, mirror is passed through MirrorRelation again and stored in tmd2
				// under tmd1.TableRef + '.' + its Tag before tmd2 is updated.
				if ( tmd1 != null && tmd2 != null && rmd1 != null && mirror != null ) {
					if ( bChange1 ) {
						Writable.Update<TableMetaData>(tmd1, context, connection);
					}
					if ( bChange2 ) {
						RelationshipMetaData bkRef = BusinessObjectCtrl.MirrorRelation(mirror);
						tmd2.Relationships[tmd1.TableRef + "." + bkRef.Tag] = bkRef;
						Writable.Update<TableMetaData>(tmd2, context, connection);
					}
				}
			}

			/// <summary> Find the specified table meta data. </summary>
			private TableMetaData Find ( string tref ) {
				// Reads table metadata by reference through Writable.Get with this instance's
				// context and connection.
				return Writable.Get<TableMetaData>(tref, context, connection);
			}

			/// <summary> check the relationships. </summary>
			public void doWork ( List<string> rpt, bool bApply ) {
				// The pattern splits the relationship name into a table reference containing '#'
				// and a dot-led suffix. Example: tableRef 'A#' and relationship 'B#.Link' give two
				// = 'B#' and xRel = '.Link', so the back reference looked for in table B# is
				// 'A#.Link'. The pattern is not anchored and matches the first such part anywhere
				// in the name.
				string p = "(\\w+#\\w*)(\\.\\w*)";
				Regex regX;
				Match m;
				string two = "";
				string ref2;
				Boolean foundRel;
				string xRel = "";

				regX = new Regex(p);
				m = regX.Match(relationship);
				if ( m.Success == false ) {
					rpt.Add(string.Format(CultureInfo.InvariantCulture, "Relationship {0} malformed.", relationship));
					return;
				}
				two = m.Groups[1].Value;
				xRel = m.Groups[2].Value;
				// A relationship pointing back to its own table is skipped without a report line.
				if ( two == tableRef ) {
					return;
				}

				tmd1 = Find(tableRef);
				if ( tmd1 == null ) {
					rpt.Add(string.Format(CultureInfo.InvariantCulture, "Table {0} not found.", tableRef));
					return;
				}

				tmd2 = Find(two);
				if ( tmd2 == null ) {
					rpt.Add(string.Format(CultureInfo.InvariantCulture, "Relationship {0} refers to a table that is not found.", relationship));
					return;
				}

				rmd1 = tmd1.Relationships[relationship];
				if ( rmd1 == null ) {
					rpt.Add(string.Format(CultureInfo.InvariantCulture, "Relationship {0} not found.", relationship));
					return;
				}

				// name of other relationship
				ref2 = tmd1.TableRef + xRel;
				// The back reference must exist in the other table under this table's reference
				// plus the same suffix.
				mirror = BusinessObjectCtrl.MirrorRelation(rmd1);
				foundRel = tmd2.Relationships.ContainsKey(ref2);

				// When it is missing and bApply is set, a mirrored copy of rmd1 is added to tmd2
				// and mirror is reset to rmd1, because ApplyChanges mirrors mirror once more and
				// stores the result in tmd2 under tmd1.TableRef + '.' + Tag. No property
				// differences are reported in this case.
				if ( foundRel == false ) {
					string msgPart = ".";
					if ( bApply ) {
						tmd2.Relationships.Add(ref2, mirror);
						mirror = rmd1;
						msgPart = ", created";
						bChange2 = true;
					}
					rpt.Add(string.Format(CultureInfo.InvariantCulture, "Backreference to relationship {0} not found{1}", relationship, msgPart));
					return;
				}

				rmd2 = tmd2.Relationships[ref2];

				// ReportDiff compares rmd1 with the mirror of the back reference, not with rmd2
				// itself; the earlier mirror of rmd1 serves only the missing case.
				mirror = BusinessObjectCtrl.MirrorRelation(rmd2);

				ReportDiff ( rpt, bApply );
			}

			/// <summary> check the relationships. </summary>
			public void CompareRelationships ( List<string> rpt, RelationshipMetaData r1, RelationshipMetaData r2 ) {
				// Puts the two relationships into rmd1 and mirror as given, with no mirroring or
				// table lookup, and reports without applying; on an instance where doWork has not
				// loaded tables, a later ApplyChanges saves nothing.
				rmd1 = r1;
				mirror = r2;

				ReportDiff ( rpt, false );
			}
		}
		#endregion Differences class

	}

}
