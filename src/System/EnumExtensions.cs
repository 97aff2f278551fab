namespace System
{
    public static class EnumExtensions
    {
        /// <summary>
        /// Convert an Enum type to a typed Dictionary, where the key is the enum value converted to M and the value is the name of the enum value
        /// e.g. typeof(eEnum).AsDictionary<eEnum, int>()    -> Dictionary<int, string>
        /// e.g. typeof(eEnum).AsDictionary<eEnum, string>() -> Dictionary<string, string>
        /// </summary>
        /// <typeparam name="T">Enum Type</typeparam>
        /// <typeparam name="M">Value Type of the Key</typeparam>
        /// <param name="enumType">Enum Type</param>
        /// <returns>Dictionary</returns>
        /// <exception cref="ArgumentException"></exception>
        public static System.Collections.Generic.Dictionary<M, string> AsDictionary<T, M>(this Type enumType) where T : Enum
        {
            // T is only a constraint; the values are read from enumType, which must itself be an
            // enum.
            if (!enumType.IsEnum)
            {
                throw new ArgumentException("Type is not an enum");
            }

            var result = new System.Collections.Generic.Dictionary<M, string>();
            foreach (var enumValue in Enum.GetValues(enumType))
            {
                // Each value is converted through ConvertValue with the current options, so M can
                // be int or string. Dictionary.Add throws if two enum members convert to the same
                // key, as aliases sharing one number do.
                result.Add(QuaraNo.Common.ConvertValue.To<M>(enumValue), enumValue.ToString());
            }

            return result;
        }
    }
}
