/*
 * Pairs an identifier of any type with a text label; the non-generic class fixes the identifier
 * type to uint and forwards its two-argument constructor to the generic one.
 */
namespace QuaraNo.Common
{
    public class KeyValueModel<T>
    {
        public KeyValueModel()
        { }

        public KeyValueModel(T id, string label)
        {
            this.Id = id;
            this.Label = label;
        }

        public T Id { get; set; }

        public string Label { get; set; }
    }

    public class KeyValueModel : KeyValueModel<uint>
    {
        public KeyValueModel()
        { }
        public KeyValueModel(uint id, string label) : base(id, label)
        { }
    }
}
