/*
 * Int-keyed id/label pair holding an enum member's value and name.
 */
using QuaraNo.Common;

namespace System;

public class EnumValueModel : KeyValueModel<int>
{
    public EnumValueModel()
    {
    }
}
