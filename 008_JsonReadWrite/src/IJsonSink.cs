/*
 * Receiver of a JSON stream as push calls: containers opened and closed, attribute names, then
 * values.
 */
namespace JsonReadWrite
{
	public interface IJsonSink
	{
		void StartJson();

		void EndJson();

		void StartObject();

		void EndObject();

		void StartArray();

		void EndArray();

		void StartAttribute(string name);

		void PutValue(object value);
	}
}
