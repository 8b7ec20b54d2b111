namespace App.Core.Attributes
{
    /// <summary>
    /// Marks the constructor that builds a value from its YAML scalar.
    /// </summary>
    [AttributeUsage(AttributeTargets.Constructor)]
    public class YamlConstructorAttribute : Attribute
    {
    }
}
