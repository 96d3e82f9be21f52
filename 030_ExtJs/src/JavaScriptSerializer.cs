/*
 * Raises MaxJsonLength to int.MaxValue in both constructors, so large JSON strings don't hit the
 * base class's default length limit.
 */
using System.Web.Script.Serialization;

namespace ExtJs
{
    public class JavaScriptSerializer : System.Web.Script.Serialization.JavaScriptSerializer
    {
        public JavaScriptSerializer()
        {
            MaxJsonLength = int.MaxValue;
        }

        public JavaScriptSerializer(JavaScriptTypeResolver resolver)
            : base(resolver)
        {
            MaxJsonLength = int.MaxValue;
        }
    }
}
