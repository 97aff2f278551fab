/*
 * Builds the message of the exception for an enum value that the type does not declare, naming the
 * value and the enum type's name.
 */
namespace QuaraNo.Common
{
    public partial class ConvertValue
    {
        public partial class RequestedEnumValueNotDeclaredException
        {
            public RequestedEnumValueNotDeclaredException(Type enumType, object value)
                : base($"Requested enum value '{value}' not declared in {enumType?.Name}")
            {
            }
        }
    }
}
