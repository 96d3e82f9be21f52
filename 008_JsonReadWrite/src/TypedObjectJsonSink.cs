/*
 * Collects whatever is written to the sink into a JToken and turns it into an object on the first
 * read of Result. It either populates the instance given to the constructor or creates a new
 * instance of the given Type. The unrecognized-attribute and invalid-value events are handed to
 * JsonObject at that moment.
 */
using System;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JsonReadWrite
{
	public class TypedObjectJsonSink : JsonSinkBase
	{
		public delegate void UnrecognizedAttributeHandler(object sender, UnrecognizedAttributeEventArgs args);

		/// <summary>
		/// TypeResolvingConverter fills this for a resolver method, which may replace
		/// ActualMemberType to choose the type that Value is converted to.
		/// </summary>
		public sealed class ResolveTypeArgs : EventArgs
		{
			public object Container { get; set; }

			public MemberInfo Member { get; set; }

			public string MemberName { get; set; }

			public JToken Value { get; set; }

			public Type ActualMemberType { get; set; }
		}

		public sealed class InvalidValueTypeEventArgs : EventArgs
		{
			public MemberInfo Field { get; set; }

			public object Container { get; set; }

			public object Value { get; set; }

			public Exception Error { get; set; }
		}

		public sealed class UnrecognizedAttributeEventArgs : EventArgs
		{
			public object Container { get; set; }

			public string Name { get; set; }

			public object Value { get; set; }

			public bool Ignore { get; set; }
		}

		private readonly Type _type;
		private readonly object _target;
		private readonly JTokenWriter _tokenWriter = new JTokenWriter();
		private object _result;
		private bool _built;

		public TypedObjectJsonSink(Type type)
		{
			_type = type ?? throw new ArgumentNullException(nameof(type));
		}

		public TypedObjectJsonSink(object target)
		{
			_target = target ?? throw new ArgumentNullException(nameof(target));
			_type = target.GetType();
		}

		public Type Type
		{
			get { return _type; }
		}

		public event UnrecognizedAttributeHandler UnrecognizedAttributeEvent;

		public event EventHandler<InvalidValueTypeEventArgs> InvalidValueTypeEvent;

		protected override JsonWriter Output
		{
			get { return _tokenWriter; }
		}

		/// <summary>
		/// Built only once: later writes, and handlers subscribed after the first read, have no
		/// effect. If nothing was written, Result is the target, which is null when the sink was
		/// constructed from a Type.
		/// </summary>
		public object Result
		{
			get
			{
				if (!_built)
				{
					_built = true;
					JToken token = _tokenWriter.Token;
					if (token == null)
					{
						_result = _target;
					}
					else if (_target != null)
					{
						JsonObject.Populate(_target, token, UnrecognizedAttributeEvent, InvalidValueTypeEvent);
						_result = _target;
					}
					else
					{
						_result = JsonObject.TokenToObject(_type, token, UnrecognizedAttributeEvent, InvalidValueTypeEvent);
					}
				}
				return _result;
			}
		}
	}
}
