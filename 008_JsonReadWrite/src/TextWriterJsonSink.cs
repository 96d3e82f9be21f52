/*
 * Writes JSON as text: Output lazily wraps Writer, or a new StringWriter when none is set, in a
 * JsonTextWriter that leaves the underlying writer open. Assigning Writer discards that
 * JsonTextWriter so the next write targets the new writer; Compact switches between unindented and
 * indented formatting, also on an existing writer.
 */
using System.IO;
using Newtonsoft.Json;

namespace JsonReadWrite
{
	public class TextWriterJsonSink : JsonSinkBase
	{
		private TextWriter _writer;
		private JsonTextWriter _jsonWriter;
		private bool _compact = true;

		public TextWriter Writer
		{
			get { return _writer; }
			set
			{
				_writer = value;
				_jsonWriter = null;
			}
		}

		public bool Compact
		{
			get { return _compact; }
			set
			{
				_compact = value;
				if (_jsonWriter != null)
				{
					_jsonWriter.Formatting = value ? Formatting.None : Formatting.Indented;
				}
			}
		}

		protected override JsonWriter Output
		{
			get
			{
				if (_jsonWriter == null)
				{
					if (_writer == null)
					{
						_writer = new StringWriter();
					}
					_jsonWriter = new JsonTextWriter(_writer)
					{
						Formatting = _compact ? Formatting.None : Formatting.Indented,
						CloseOutput = false
					};
				}
				return _jsonWriter;
			}
		}
	}
}
