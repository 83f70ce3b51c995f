/*
 * Turns packet objects into the delimited text of the GALVOTO protocol and back by reflecting over
 * fields that carry GalvotoField attributes, and converts key-value lists to and from XML.
 * GetOrAddProcessedSerializationInfo builds, once per type, the packet attribute and the fields
 * sorted by Index, and both directions use it. Serialize formats each field through Format and
 * CheckLength, joins the results with the delimiter, and adds an optional trailing delimiter and
 * EOT. Parse strips those endings and splits the text into tokens. Read, ReadValue and ParseValue
 * then consume the tokens through one shared position. IgnoreFieldsExcess is static, so it applies
 * to every caller at once.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Serialization;
using Brarovo.Front.Api.Galvoto.Resources;

namespace Brarovo.Front.Api.Galvoto.Device
{
    /// <summary>
    /// Packet of the GALVOTO protocol as read from its attributes: the packet attribute and the fields in Index order
    /// </summary>
    public sealed class ProcessedSerializationInfo
    {
        /// <summary>
        /// A type without a GalvotoPacket attribute gets a default-constructed one.
        /// </summary>
        public GalvotoPacketAttribute PacketAttribute;
        /// <summary>
        /// Holds the attributed fields of the type and of all its base types, sorted by Index.
        /// OrderBy is stable, so equal indexes keep the order found: the derived type's fields come
        /// first.
        /// </summary>
        public List<KeyValuePair<FieldInfo, GalvotoFieldAttribute>> Fields;
    }

    /// <summary>
    /// Writes packets in the text format of the GALVOTO protocol and reads responses back; key-value lists travel as XML
    /// </summary>
    public static class GalvotoSerializer
    {
        /// <summary>
        /// Written after the last field when the packet attribute sets AddEot, and trimmed from the
        /// end of a response in Parse.
        /// </summary>
        private const char Eot = '\u0004';

        /// <summary>
        /// Holds one entry per packet type. GetOrAdd may run the builder more than once when
        /// threads race, but only one result is stored and returned.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, ProcessedSerializationInfo> SerializationInfos =
            new ConcurrentDictionary<Type, ProcessedSerializationInfo>();

        // If true, a response with more fields than its packet has is accepted
        public static bool IgnoreFieldsExcess;

        public static ProcessedSerializationInfo GetOrAddProcessedSerializationInfo(Type packetType)
        {
            return SerializationInfos.GetOrAdd(packetType, type =>
            {
                var fields = new List<KeyValuePair<FieldInfo, GalvotoFieldAttribute>>();
                // Passing DeclaredOnly at each level while walking BaseType also reaches the
                // private fields of base classes, which GetFields on the derived type alone would
                // not return.
                for (var current = type; current != null; current = current.BaseType)
                {
                    foreach (var field in current.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var fieldAttribute = field.GetCustomAttribute<GalvotoFieldAttribute>();
                        if (fieldAttribute != null)
                            fields.Add(new KeyValuePair<FieldInfo, GalvotoFieldAttribute>(field, fieldAttribute));
                    }
                }

                return new ProcessedSerializationInfo
                {
                    PacketAttribute = type.GetCustomAttribute<GalvotoPacketAttribute>(true) ?? new GalvotoPacketAttribute(),
                    Fields = fields.OrderBy(pair => pair.Value.Index).ToList()
                };
            });
        }

        /// <summary>
        /// Each field gives one text field, or one per item for a list. For example, fields "A" and
        /// "B" with delimiter '|', AppendDelimiterToLast and AddEot give "A|B|" followed by EOT.
        /// </summary>
        public static string Serialize(object packet)
        {
            var info = GetOrAddProcessedSerializationInfo(packet.GetType());
            var fields = new List<string>();
            foreach (var pair in info.Fields)
            {
                var value = pair.Key.GetValue(packet);
                // A FixedValue is written in place of whatever the field holds.
                if (pair.Value.FixedValue != null)
                    fields.Add(pair.Value.FixedValue);
                else if (value is IList list)
                    fields.AddRange(list.Cast<object>().Select(item => Format(pair.Value, item)));
                else
                    fields.Add(Format(pair.Value, value));
            }

            var delimiter = info.PacketAttribute.FieldDelimiter.ToString();
            var result = string.Join(delimiter, fields);
            // The Count check keeps a packet without fields as an empty string rather than a lone
            // delimiter.
            if (info.PacketAttribute.AppendDelimiterToLast && fields.Count > 0)
                result += delimiter;
            return info.PacketAttribute.AddEot ? result + Eot : result;
        }

        public static T Deserialize<T>(string response) where T : IGalvotoPacket
        {
            return (T) Parse(typeof(T), response);
        }

        public static string Serialize<TKey, TValue>(KeyValueList<TKey, TValue> keyValueList)
        {
            var writer = new StringWriter(CultureInfo.InvariantCulture);
            // No XML declaration is written. The namespaces object holding only the empty name
            // keeps the serializer from adding its xsi and xsd declarations.
            using (var xmlWriter = XmlWriter.Create(writer, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                new XmlSerializer(typeof(KeyValueList<TKey, TValue>))
                    .Serialize(xmlWriter, keyValueList, new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty }));
            }
            // This is read after the using block, so disposing the XmlWriter has already flushed
            // its output into the StringWriter.
            return writer.ToString();
        }

        public static KeyValueList<TKey, TValue> Deserialize<TKey, TValue>(string xml)
        {
            // Null or empty input gives an empty list instead of an XML parse error.
            if (string.IsNullOrEmpty(xml))
                return new KeyValueList<TKey, TValue>();

            using (var reader = new StringReader(xml))
            {
                return (KeyValueList<TKey, TValue>) new XmlSerializer(typeof(KeyValueList<TKey, TValue>)).Deserialize(reader);
            }
        }

        public static Dictionary<TKey, TValue> ToDictionary<TKey, TValue>(KeyValueList<TKey, TValue> keyValueList)
        {
            // LINQ ToDictionary throws on duplicate or null keys.
            return keyValueList.Items.ToDictionary(pair => pair.Key, pair => pair.Value);
        }

        /// <summary>
        /// Cases are tried in order: null gives an empty field, and a nested packet is written
        /// whole with its own attribute. A decimal with Precision 2 is rounded away from zero: 1.5
        /// gives "1.50", and 1.005 gives "1.01" unless ThrowIfOutOfRange makes it fail. Decimals
        /// skip the length check.
        /// </summary>
        private static string Format(GalvotoFieldAttribute attribute, object value)
        {
            switch (value)
            {
                case null:
                    return string.Empty;
                case IGalvotoPacket packet:
                    return Serialize(packet);
                case string text:
                    return CheckLength(attribute, text, false);
                case bool flag:
                    return flag ? "1" : "0";
                case decimal number:
                    if (attribute.Precision == 0)
                        return number.ToString(CultureInfo.InvariantCulture);
                    var rounded = Math.Round(number, attribute.Precision, MidpointRounding.AwayFromZero);
                    if (rounded != number && attribute.ThrowIfOutOfRange)
                        return Fail<string>(GalvotoDriverError.PrecisionNotSupported, string.Format(GalvotoLocalResources.PrecisionNotSupported, number));
                    return rounded.ToString("F" + attribute.Precision, CultureInfo.InvariantCulture);
            }

            // Any other value goes through Convert.ToInt64. In hex, 10 gives "0A" with FixedLength
            // 0 and "000A" with FixedLength 4. In decimal, 7 with FixedLength 3 gives "007".
            var integer = Convert.ToInt64(value, CultureInfo.InvariantCulture);
            var digits = attribute.IsHex
                ? integer.ToString("X" + Math.Max(attribute.FixedLength, 2), CultureInfo.InvariantCulture)
                : integer.ToString(CultureInfo.InvariantCulture).PadLeft(attribute.FixedLength, '0');
            return CheckLength(attribute, digits, true);
        }

        // FixedLength, or else MaxLength, bounds a field: past it the field fails with ThrowIfOutOfRange or is cut
        // (a number keeps its last digits)
        private static string CheckLength(GalvotoFieldAttribute attribute, string text, bool isNumber)
        {
            // FixedLength both pads and bounds a number. For example, with FixedLength 3 and no
            // ThrowIfOutOfRange, "1234" becomes "234", and text "Hello" with MaxLength 3 becomes
            // "Hel".
            var maxLength = attribute.FixedLength > 0 ? attribute.FixedLength : attribute.MaxLength;
            if (maxLength <= 0 || text.Length <= maxLength)
                return text;
            if (attribute.ThrowIfOutOfRange)
                return Fail<string>(GalvotoDriverError.ValueOutOfRange, string.Format("{0}: {1} ({2})", GalvotoLocalResources.IncorrectReponse, text, attribute.InternalName));
            return isNumber ? text.Substring(text.Length - maxLength) : text.Substring(0, maxLength);
        }

        private static object Parse(Type packetType, string text)
        {
            var info = GetOrAddProcessedSerializationInfo(packetType);
            var delimiter = info.PacketAttribute.FieldDelimiter;
            // TrimEnd removes every trailing EOT, but only one trailing delimiter is removed after
            // it. For example, "A|B|" followed by EOT becomes "A|B", which gives the tokens A and
            // B. Empty text still gives one empty token.
            if (info.PacketAttribute.AddEot)
                text = text.TrimEnd(Eot);
            if (info.PacketAttribute.AppendDelimiterToLast && text.EndsWith(delimiter.ToString(), StringComparison.Ordinal))
                text = text.Substring(0, text.Length - 1);

            var tokens = text.Split(delimiter);
            var position = 0;
            var packet = Read(packetType, info, tokens, ref position);
            // Tokens left over mean the response has more fields than the packet.
            if (position < tokens.Length && !IgnoreFieldsExcess)
                return Fail<object>(GalvotoDriverError.IncorrectResponse, GalvotoLocalResources.IncorrectReponse);
            return packet;
        }

        // Reads the fields of a packet from the tokens of its parent; fields missing at the end keep their defaults
        private static object Read(Type packetType, ProcessedSerializationInfo info, string[] tokens, ref int position)
        {
            // A parameterless constructor, public or not, is preferred so that field initializers
            // run. Without one, the object starts with every field zero or null.
            var packet = packetType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(packetType, true)
                : FormatterServices.GetUninitializedObject(packetType);

            // The loop stops when the tokens run out, so trailing fields keep the values the
            // object was created with.
            for (var index = 0; index < info.Fields.Count && position < tokens.Length; index++)
            {
                var field = info.Fields[index].Key;
                var attribute = info.Fields[index].Value;
                if (typeof(IList).IsAssignableFrom(field.FieldType))
                {
                    // a list takes the tokens that the fields after it leave
                    var list = (IList) Activator.CreateInstance(field.FieldType);
                    var itemType = field.FieldType.GetGenericArguments()[0];
                    // This leaves one token for each field after the list. For example, with 6
                    // tokens and fields a, list, b, c, the list (index 1) gets end 6 - 2 = 4 and
                    // takes tokens 1 to 3; b reads token 4 and c reads token 5.
                    var end = tokens.Length - (info.Fields.Count - index - 1);
                    while (position < end)
                        list.Add(ReadValue(attribute, itemType, info.PacketAttribute.FieldDelimiter, tokens, ref position));
                    field.SetValue(packet, list);
                }
                else
                {
                    field.SetValue(packet, ReadValue(attribute, field.FieldType, info.PacketAttribute.FieldDelimiter, tokens, ref position));
                }
            }
            return packet;
        }

        private static object ReadValue(GalvotoFieldAttribute attribute, Type type, char delimiter, string[] tokens, ref int position)
        {
            // A scalar uses exactly one token and advances the shared position past it.
            if (!typeof(IGalvotoPacket).IsAssignableFrom(type))
                return ParseValue(attribute, type, tokens[position++]);
            if (type.IsInterface)
            {
                // the packet type of such a field is known to the sender only
                position++;
                return null;
            }

            // a nested packet in its parent's delimiter spans as many tokens as it has fields
            var info = GetOrAddProcessedSerializationInfo(type);
            // With the same delimiter, the nested fields are read inline from the shared tokens.
            // With a different delimiter, the whole nested packet is a single token that Parse
            // splits again, with its own excess check.
            return info.PacketAttribute.FieldDelimiter == delimiter
                ? Read(type, info, tokens, ref position)
                : Parse(type, tokens[position++]);
        }

        private static object ParseValue(GalvotoFieldAttribute attribute, Type type, string token)
        {
            if (attribute.FixedValue != null && token != attribute.FixedValue)
                return Fail<object>(GalvotoDriverError.IncorrectResponse, GalvotoLocalResources.IncorrectReponse);
            // This call only validates. With ThrowIfOutOfRange, an over-long token fails;
            // otherwise the cut result is dropped and the full token is parsed.
            CheckLength(attribute, token, type != typeof(string));
            try
            {
                return ParseScalar(attribute, type, token);
            }
            catch (Exception e) when (e is FormatException || e is OverflowException)
            {
                // The fallback text is parsed without this catch, so a malformed
                // DefaultValueOnError escapes as its own exception.
                if (attribute.DefaultValueOnError != null)
                    return ParseScalar(attribute, type, attribute.DefaultValueOnError);
                return Fail<object>(GalvotoDriverError.IncorrectResponse, GalvotoLocalResources.IncorrectReponse);
            }
        }

        private static object ParseScalar(GalvotoFieldAttribute attribute, Type type, string token)
        {
            if (type == typeof(string))
                return token;
            // An empty token gives the type's default value, such as 0 or false; strings were
            // already returned as they are.
            if (token.Length == 0)
                return Activator.CreateInstance(type);
            if (type == typeof(bool))
                return token == "1" || (token == "0" ? false : bool.Parse(token));
            if (type == typeof(decimal))
                return decimal.Parse(token, NumberStyles.Number, CultureInfo.InvariantCulture);

            // Hex tokens such as "FF" (255) must have no "0x" prefix. Values outside the target
            // type make ChangeType throw an OverflowException, which ParseValue handles.
            var integer = attribute.IsHex
                ? long.Parse(token, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture)
                : long.Parse(token, NumberStyles.Integer, CultureInfo.InvariantCulture);
            return Convert.ChangeType(integer, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Hands the error to ExceptionHelper.ThrowDeviceError. The typed default return lets
        /// callers use the call as a return expression.
        /// </summary>
        private static T Fail<T>(GalvotoDriverError error, string message)
        {
            ExceptionHelper.ThrowDeviceError(error, message);
            return default(T);
        }
    }
}
