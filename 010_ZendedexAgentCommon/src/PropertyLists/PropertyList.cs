using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Zendedex.Agent.Common.PropertyLists
{
    /// <summary>
    /// An XML property list (<c>&lt;plist version="1.0"&gt;&lt;dict&gt;...</c>) whose top-level
    /// dictionary is read and edited key by key. Changes reach the file only on <see cref="Save"/>.
    /// </summary>
    public sealed class PropertyList : IDisposable
    {
        private static readonly IElementSerializer StringSerializer = new StringElementSerializer();
        private static readonly IElementSerializer IntegerSerializer = new IntegerElementSerializer();
        private static readonly IElementSerializer LongSerializer = new Int64ElementSerializer();
        private static readonly IElementSerializer DoubleSerializer = new DoubleElementSerializer();
        private static readonly IElementSerializer BooleanSerializer = new BooleanElementSerializer();
        private static readonly IElementSerializer DateTimeSerializer = new DateTimeElementSerializer();
        private static readonly IElementSerializer DateTimeOffsetSerializer = new DateTimeOffsetElementSerializer();
        private static readonly IElementSerializer DictionarySerializer = new DictionaryElementSerializer();
        private static readonly IElementSerializer ArraySerializer = new ArrayElementSerializer<object>();

        private static readonly Dictionary<Type, IElementSerializer> SerializersByType = new Dictionary<Type, IElementSerializer>
        {
            { typeof(string), StringSerializer },
            { typeof(int), IntegerSerializer },
            { typeof(long), LongSerializer },
            { typeof(double), DoubleSerializer },
            { typeof(bool), BooleanSerializer },
            { typeof(DateTime), DateTimeSerializer },
            { typeof(DateTimeOffset), DateTimeOffsetSerializer },
        };

        // Integers are read as long and dates as DateTimeOffset; GetValueForKey converts them to
        // the type asked for.
        private static readonly Dictionary<string, IElementSerializer> SerializersByName = new Dictionary<string, IElementSerializer>
        {
            { "string", StringSerializer },
            { "integer", LongSerializer },
            { "real", DoubleSerializer },
            { "true", BooleanSerializer },
            { "false", BooleanSerializer },
            { "date", DateTimeOffsetSerializer },
            { "dict", DictionarySerializer },
            { "array", ArraySerializer },
        };

        private readonly string _path;
        private readonly XDocument _document;
        private readonly XElement _dict;

        private PropertyList(string path, XDocument document)
        {
            _path = path;
            _document = document;
            _dict = document.Root.Element("dict");
        }

        /// <summary>
        /// Opens the XML property list at <paramref name="path"/>. A missing (or empty) file gives
        /// an empty list when <paramref name="create"/> is true, and FileNotFoundException
        /// otherwise. A file that is not an XML property list throws
        /// <see cref="InvalidPropertyListFileException"/>.
        /// </summary>
        public static PropertyList Open(string path, bool create)
        {
            var file = new FileInfo(path);
            if (!file.Exists || (create && file.Length == 0))
            {
                if (!create)
                {
                    throw new FileNotFoundException($"Property list file '{path}' does not exist.", path);
                }

                return new PropertyList(path, new XDocument(new XElement("plist", new XAttribute("version", "1.0"), new XElement("dict"))));
            }

            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var reader = XmlReader.Create(stream, ReaderSettings))
            {
                return new PropertyList(path, Load(reader, path));
            }
        }

        /// <summary>
        /// Reads a property list from its XML text. The result has no file, so it cannot be saved.
        /// </summary>
        public static PropertyList Parse(string xml)
        {
            using (var reader = XmlReader.Create(new StringReader(xml ?? string.Empty), ReaderSettings))
            {
                return new PropertyList(null, Load(reader, "text"));
            }
        }

        /// <summary>
        /// The serializer that writes values of <paramref name="type"/>, or null when the type has
        /// no plist form.
        /// </summary>
        public static IElementSerializer GetSerializerByType(Type type)
        {
            if (SerializersByType.TryGetValue(type, out var serializer))
            {
                return serializer;
            }

            if (typeof(IDictionary<string, object>).IsAssignableFrom(type))
            {
                return DictionarySerializer;
            }

            if (typeof(IEnumerable<object>).IsAssignableFrom(type))
            {
                return ArraySerializer;
            }

            return null;
        }

        /// <summary>
        /// The serializer that reads elements named <paramref name="elementName"/> (string,
        /// integer, real, true, false, date, dict, array), or null for any other name.
        /// </summary>
        public static IElementSerializer GetSerializer(string elementName)
        {
            return elementName != null && SerializersByName.TryGetValue(elementName, out var serializer) ? serializer : null;
        }

        /// <summary>
        /// Sets a top-level key. Integer types are written as integer, float and decimal as real,
        /// sequences as array, and any other type without a plist form as its invariant string. A
        /// null value, or one the serializer omits (a default date), removes the key.
        /// </summary>
        public void Set(string key, object value)
        {
            value = ToPlistValue(value);
            var element = value == null ? null : GetSerializerByType(value.GetType()).Serialize(value);
            if (element == null)
            {
                Clear(key);
                return;
            }

            SetElement(key, element);
        }

        /// <summary>
        /// Sets a top-level key to an array of <paramref name="values"/>; an empty sequence writes an
        /// empty array.
        /// </summary>
        public void SetArray<T>(string key, IEnumerable<T> values)
        {
            if (values == null)
            {
                Clear(key);
                return;
            }

            SetElement(key, new ArrayElementSerializer<T>().Serialize(values) ?? new XElement("array"));
        }

        /// <summary>
        /// The value of a top-level key converted to <typeparamref name="T"/>, or
        /// <paramref name="defaultValue"/> when the key is missing or its value cannot be read as T.
        /// </summary>
        public T GetValueForKey<T>(string key, T defaultValue)
        {
            return TryGetValue(key, typeof(T), out object value) ? (T)value : defaultValue;
        }

        /// <summary>
        /// Removes a top-level key and its value.
        /// </summary>
        public void Clear(string key)
        {
            var keyElement = FindKeyElement(key);
            if (keyElement == null)
            {
                return;
            }

            GetValueElement(keyElement)?.Remove();
            keyElement.Remove();
        }

        /// <summary>
        /// Writes the list to the file it was opened from, as UTF-8 XML.
        /// </summary>
        public void Save()
        {
            if (_path == null)
            {
                throw new InvalidOperationException("The property list was parsed from text and has no file to save to.");
            }

            if (_document.DocumentType == null)
            {
                _document.AddFirst(new XDocumentType("plist", "-//Apple//DTD PLIST 1.0//EN", "http://www.apple.com/DTDs/PropertyList-1.0.dtd", null));
            }

            var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true, IndentChars = "\t" };
            using (var stream = new FileStream(_path, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = XmlWriter.Create(stream, settings))
            {
                _document.Save(writer);
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Reads a top-level key as <paramref name="type"/>; false when the key is missing or its
        /// value cannot be read or converted.
        /// </summary>
        internal bool TryGetValue(string key, Type type, out object value)
        {
            value = null;
            var keyElement = FindKeyElement(key);
            var element = keyElement == null ? null : GetValueElement(keyElement);
            var serializer = element == null ? null : GetSerializer(element.Name.LocalName);
            if (serializer == null)
            {
                return false;
            }

            try
            {
                return TryConvert(serializer.Deserialize(element), type, out value);
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is InvalidCastException)
            {
                return false;
            }
        }

        private static XmlReaderSettings ReaderSettings => new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };

        private static XDocument Load(XmlReader reader, string source)
        {
            XDocument document;
            try
            {
                document = XDocument.Load(reader);
            }
            catch (XmlException ex)
            {
                throw new InvalidPropertyListFileException($"Property list '{source}' is not XML: {ex.Message}", ex);
            }

            if (document.Root?.Name.LocalName != "plist" || document.Root.Element("dict") == null)
            {
                throw new InvalidPropertyListFileException($"Property list '{source}' has no plist dict root.");
            }

            // Drop the indentation between elements so Save can indent afresh; whitespace that is
            // the whole value of an element (a blank string) stays.
            document.DescendantNodes().OfType<XText>()
                .Where(t => string.IsNullOrWhiteSpace(t.Value) && (t.Parent == null || t.Parent.Elements().Any()))
                .ToList()
                .ForEach(t => t.Remove());

            return document;
        }

        private XElement FindKeyElement(string key)
        {
            return _dict.Elements("key").FirstOrDefault(k => k.Value == key);
        }

        private static XElement GetValueElement(XElement keyElement)
        {
            var next = keyElement.ElementsAfterSelf().FirstOrDefault();
            return next == null || next.Name.LocalName == "key" ? null : next;
        }

        private void SetElement(string key, XElement element)
        {
            var keyElement = FindKeyElement(key);
            if (keyElement == null)
            {
                _dict.Add(new XElement("key", key), element);
                return;
            }

            var current = GetValueElement(keyElement);
            if (current != null)
            {
                current.ReplaceWith(element);
            }
            else
            {
                keyElement.AddAfterSelf(element);
            }
        }

        private static object ToPlistValue(object value)
        {
            if (value == null || GetSerializerByType(value.GetType()) != null)
            {
                return value;
            }

            switch (Type.GetTypeCode(value.GetType()))
            {
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                case TypeCode.UInt64:
                    return value.GetType().IsEnum ? (object)value.ToString() : Convert.ToInt64(value, CultureInfo.InvariantCulture);
                case TypeCode.Single:
                case TypeCode.Decimal:
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }

            if (value is IEnumerable sequence && !(value is string))
            {
                return sequence.Cast<object>().Select(ToPlistValue).ToArray();
            }

            return TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value);
        }

        /// <summary>
        /// Converts a read value to <paramref name="type"/>: numbers between numeric types, strings
        /// through the type's converter (Guid, bool, enums...), dates to DateTime.
        /// </summary>
        internal static bool TryConvert(object value, Type type, out object result)
        {
            result = null;
            if (value == null)
            {
                return false;
            }

            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsInstanceOfType(value))
            {
                result = value;
                return true;
            }

            try
            {
                if (value is string text)
                {
                    result = TypeDescriptor.GetConverter(target).ConvertFromInvariantString(text);
                }
                else if (value is DateTimeOffset date && target == typeof(DateTime))
                {
                    result = date.UtcDateTime;
                }
                else if (target == typeof(string))
                {
                    result = Convert.ToString(value, CultureInfo.InvariantCulture);
                }
                else if (target.IsEnum)
                {
                    result = Enum.ToObject(target, Convert.ToInt64(value, CultureInfo.InvariantCulture));
                }
                else if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
                {
                    result = Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
                }

                return result != null;
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is InvalidCastException
                || ex is NotSupportedException || ex is ArgumentException)
            {
                result = null;
                return false;
            }
        }

        /// <summary>
        /// Reads plist integers as long and writes longs as integer.
        /// </summary>
        private sealed class Int64ElementSerializer : ElementSerializer<long>
        {
            public override long Deserialize(XElement element)
            {
                return long.Parse(element.Value, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }
        }
    }
}
