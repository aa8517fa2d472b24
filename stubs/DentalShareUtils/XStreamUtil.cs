// Stand-in for the maker's utility library: reads and writes objects as XML, the format of the old
// version's job files. Each instance field (base classes' and private ones too; null and delegate
// fields left out) is a child element named after the field. Loading fills new objects without
// running their constructors.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Linq;

namespace DentalShareUtils
{
    /// <summary>
    /// Writes values of one type as element text and reads them back.
    /// </summary>
    public interface IXStreamConverter
    {
        Type Type { get; }
        string ToText(object value);
        object FromText(string text);
    }

    /// <summary>
    /// Writes an enum value by its member name.
    /// </summary>
    public class XStreamEnumConverter<TEnum> : IXStreamConverter where TEnum : struct, Enum
    {
        public Type Type { get { return typeof(TEnum); } }

        public string ToText(object value)
        {
            return Enum.GetName(typeof(TEnum), value) ?? throw new ArgumentException("No member of " + typeof(TEnum) + " has the value " + value);
        }

        public object FromText(string text)
        {
            return Enum.Parse<TEnum>(text);
        }
    }

    /// <summary>
    /// Names a type by its short name instead of its full name.
    /// </summary>
    public class XStreamAlias
    {
        protected XStreamAlias(Type type)
        {
            Type = type;
        }

        public Type Type { get; }

        public string Name { get { return Type.Name; } }
    }

    public class XStreamAlias<T> : XStreamAlias
    {
        public XStreamAlias() : base(typeof(T))
        {
        }
    }

    public class XStreamUtil<T>
    {
        private const string ClassAttribute = "class";
        private const string NullElement = "null";
        private const string ItemElement = "item";

        private readonly Dictionary<Type, IXStreamConverter> converters = new Dictionary<Type, IXStreamConverter>();
        private readonly Dictionary<Type, string> aliasOfType = new Dictionary<Type, string>();
        private readonly Dictionary<string, Type> typeOfAlias = new Dictionary<string, Type>();

        public void AddConverter(IXStreamConverter converter)
        {
            converters[converter.Type] = converter;
        }

        public void AddAlias(XStreamAlias alias)
        {
            aliasOfType[alias.Type] = alias.Name;
            typeOfAlias[alias.Name] = alias.Type;
        }

        public void Save(T data, string file)
        {
            var root = new XElement(XmlConvert.EncodeLocalName(NameOf(data.GetType())));
            WriteValue(root, data.GetType(), data);
            new XDocument(root).Save(file);
        }

        public T Load(string file)
        {
            XElement root = XDocument.Load(file).Root;
            return (T)ReadValue(root, TypeOf(XmlConvert.DecodeName(root.Name.LocalName)));
        }

        private void WriteValue(XElement element, Type declared, object value)
        {
            Type type = value.GetType();
            if (type != declared) { element.SetAttributeValue(ClassAttribute, NameOf(type)); }

            if (converters.TryGetValue(type, out IXStreamConverter converter)) { element.Value = converter.ToText(value); }
            else if (type.IsEnum) { throw new InvalidOperationException("No converter for " + type); }
            else if (type == typeof(string)) { element.Value = (string)value; }
            else if (type == typeof(DateTime)) { element.Value = ((DateTime)value).ToString("o", CultureInfo.InvariantCulture); }
            else if (type.IsPrimitive || type == typeof(decimal)) { element.Value = Convert.ToString(value, CultureInfo.InvariantCulture); }
            else if (type.IsArray)
            {
                foreach (object item in (Array)value)
                {
                    var child = new XElement(item == null ? NullElement : ItemElement);
                    if (item != null) { WriteValue(child, type.GetElementType(), item); }
                    element.Add(child);
                }
            }
            else
            {
                foreach (FieldInfo field in FieldsOf(type))
                {
                    object fieldValue = field.GetValue(value);
                    if (fieldValue == null) { continue; }
                    var child = new XElement(XmlConvert.EncodeLocalName(field.Name));
                    WriteValue(child, field.FieldType, fieldValue);
                    element.Add(child);
                }
            }
        }

        private object ReadValue(XElement element, Type declared)
        {
            XAttribute typeName = element.Attribute(ClassAttribute);
            Type type = typeName != null ? TypeOf(typeName.Value) : declared;

            if (converters.TryGetValue(type, out IXStreamConverter converter)) { return converter.FromText(element.Value); }
            if (type.IsEnum) { throw new InvalidOperationException("No converter for " + type); }
            if (type == typeof(string)) { return element.Value; }
            if (type == typeof(DateTime)) { return DateTime.Parse(element.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind); }
            if (type.IsPrimitive || type == typeof(decimal)) { return Convert.ChangeType(element.Value, type, CultureInfo.InvariantCulture); }
            if (type.IsArray)
            {
                XElement[] items = element.Elements().ToArray();
                Array array = Array.CreateInstance(type.GetElementType(), items.Length);
                for (int i = 0; i < items.Length; i++)
                {
                    if (items[i].Name.LocalName != NullElement) { array.SetValue(ReadValue(items[i], type.GetElementType()), i); }
                }
                return array;
            }

            object obj = RuntimeHelpers.GetUninitializedObject(type);
            List<FieldInfo> fields = FieldsOf(type);
            foreach (XElement child in element.Elements())
            {
                string name = XmlConvert.DecodeName(child.Name.LocalName);
                FieldInfo field = fields.FirstOrDefault(f => f.Name == name);
                if (field != null) { field.SetValue(obj, ReadValue(child, field.FieldType)); }
            }
            return obj;
        }

        /// <summary>
        /// The instance fields of the type and its base classes, delegates and events left out.
        /// </summary>
        private static List<FieldInfo> FieldsOf(Type type)
        {
            var fields = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                fields.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => !typeof(Delegate).IsAssignableFrom(f.FieldType)));
            }
            return fields;
        }

        private string NameOf(Type type)
        {
            return aliasOfType.TryGetValue(type, out string alias) ? alias : type.FullName;
        }

        private Type TypeOf(string name)
        {
            if (typeOfAlias.TryGetValue(name, out Type aliased)) { return aliased; }
            Type type = Type.GetType(name) ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null);
            return type ?? throw new TypeLoadException("Unknown type " + name);
        }
    }
}
