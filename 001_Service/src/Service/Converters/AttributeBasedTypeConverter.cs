using System.Reflection;
using App.Core.Attributes;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

namespace App.Service.Converters
{
    /// <summary>
    /// Reads and writes a type that has a [YamlConstructor] constructor as a plain scalar:
    /// the scalar is handed to that constructor, and the value is written as its ToString().
    /// </summary>
    public class AttributeBasedTypeConverter : IYamlTypeConverter
    {
        public bool Accepts(Type type)
        {
            return GetYamlConstructor(type) != null;
        }

        public object? ReadYaml(IParser parser, Type type, ObjectDeserializer rootDeserializer)
        {
            var scalar = parser.Consume<Scalar>();
            return GetYamlConstructor(type)!.Invoke([scalar.Value]);
        }

        public void WriteYaml(IEmitter emitter, object? value, Type type, ObjectSerializer serializer)
        {
            emitter.Emit(new Scalar(value?.ToString() ?? string.Empty));
        }

        private static ConstructorInfo? GetYamlConstructor(Type type)
        {
            return type.GetConstructors().FirstOrDefault(c => c.GetCustomAttribute<YamlConstructorAttribute>() != null);
        }
    }
}
