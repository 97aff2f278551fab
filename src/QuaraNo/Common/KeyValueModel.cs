namespace QuaraNo.Common;

/// <summary>
/// Non-generic shorthand for a key-label pair with uint keys.
/// </summary>
public class KeyValueModel:KeyValueModel <uint>
{
    public KeyValueModel()
    {
    }

    public KeyValueModel(uint id, string label) : base(id, label)
    {
    }
}
/// <summary>
/// Generic key-label pair; Label is declared non-null but stays null until set.
/// </summary>
public class KeyValueModel<T>
{
    public KeyValueModel()
    {
    }

    public KeyValueModel(T id, string label)
    {
        Id = id;
        Label = label;
    }
    /// <summary>
    /// Sets/gets the key
    /// </summary>
    public T Id { get; set; }
    /// <summary>
    /// Sets/gets the value label
    /// </summary>
    public string Label { get; set; } = null!;
}
