/*
 * Holds one script job: its id, name, the business object it targets, its script text and an
 * optional connection.
 */
namespace ScriptActionInterpreter
{
    public class ScriptJob
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string TableRef { get; set; }

        public string Script { get; set; }

        public ScriptJobConnection Connection { get; set; }
    }
}
