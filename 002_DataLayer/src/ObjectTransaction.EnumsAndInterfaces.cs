/*
 * Declares nested types shared by the transaction: the processing phases `Execute` moves through,
 * the interface for collecting indented rule-trace lines, and combinable flags that pick which
 * dependent-field work to run.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using MetaDataDefinition;
using SaaS.MetaData.Server;
using ServiceManager.DataLayer.Contract;
using ServiceManager.Encryption;
using ServiceManager.JsonReadWrite;
using ServiceManager.MongoBase.Driver;
using ServiceManager.MongoBase.Models.Generics;
using ServiceManager.MongoDataLayer.MongoModel;
using ServiceManager.Service.Common.Models;
using ServiceManager.Shared;
using ServiceManager.Shared.ServiceRequests;
using ServiceManager.StandardizedMetadata;
using ServiceManager.Logging;
using MongoDB.Bson;
using Newtonsoft.Json;
using System.Net.Mail;
using System.Collections.Concurrent;
using System.Diagnostics;
using SaaS.Cache;
using SaaS.Shared;
using ServiceManager.FlowExecutionComponents.FlowComponents;
using DifferenceType = SaaS.Shared.DifferenceType;
using ServiceManager.Shared.Helpers;
using System.ComponentModel.DataAnnotations;
using SaaS.Shared.ServerException;
using ServiceManager.Shared.Helpers.TracedFunctions;
namespace DataLayer
{
	public partial class ObjectTransaction : IObjectTransaction, IDisposable
	{
		/// <summary>
		/// `Initialized` is an alias of `Initialization`, so both share the value 0 and compare
		/// equal. `Execute` sets ServerUpdate, BeforeSave and Validation in that order.
		/// </summary>
		internal enum TransactionState
		{
			Initialization,
			Initialized = Initialization,
			ServerUpdate,
			BeforeSave,
			Validation,
			AfterCommit
		}

		/// <summary>
		/// Collects rule-trace text lines; `Increment` and `Decrement` move the indentation that
		/// `Indentation` exposes, and `Trace` runs the given action.
		/// </summary>
		public interface IRuleTrace
		{

			List<string> GetItems();
			void AddItem(string item);

			void AddItem(string format, params object[] args);

			void Insert(int index, string item);

			string Indentation
			{
				get;
			}

			void Increment();

			void Decrement();
			void Trace(Action trace);
			bool IsTenantRuleTraceEnabled();
			string ParentTransaction { get; set; }

		}



		/// <summary>
		/// Each value is a distinct bit, so values combine with `|`; `DoAll` is 1 | 2 | 4 = 7 and
		/// `DoNone` selects nothing.
		/// </summary>
		[Flags]
		internal enum DependentFields
		{

			DoNone = 0,
			DoCalculated = 1,
			DoAutoFill = 2,
			DoFieldPushToRelationships = 4,
			DoAll = DoCalculated | DoAutoFill | DoFieldPushToRelationships

		}

	}
}
