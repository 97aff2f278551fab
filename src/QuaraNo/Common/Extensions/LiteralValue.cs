/*
 * Wraps a string that SimpleXmlTagGenerator writes into attribute values without encoding it.
 */
namespace QuaraNo.Common.Extensions
{
    public class LiteralValue
    {
        public string Value { get; set; }

        public override string ToString()
        {
            return this.Value;
        }
    }
}
