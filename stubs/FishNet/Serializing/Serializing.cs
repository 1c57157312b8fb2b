// Replacement for FishNet's FishNet.Serializing Writer/Reader (see README): a message is written to bytes
// and read back for each receiver, so every receiver gets its own copy, as over a network. Written are the
// public instance fields of structs and classes (all instance fields when a type has no public one),
// primitives, strings, enums, arrays, lists and nullables. Unity objects and connections go by reference.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace FishNet.Serializing
{
    public class Writer
    {
        private readonly MemoryStream _stream = new MemoryStream();
        private readonly BinaryWriter _writer;
        internal readonly List<object> References = new List<object>();

        public Writer()
        {
            _writer = new BinaryWriter(_stream);
        }

        public int Length => (int)_stream.Length;

        /// <summary>
        /// Returns a new byte array copied from the stream. FishNet's GetArraySegment instead
        /// returns an ArraySegment&lt;byte&gt; over the writer's own buffer.
        /// </summary>
        public byte[] GetArraySegment()
        {
            _writer.Flush();
            return _stream.ToArray();
        }

        /// <summary>
        /// Here any T is written by reflection, recursing through fields and throwing past a
        /// nesting depth of 64. FishNet instead calls the writer that is generated or registered
        /// for T.
        /// </summary>
        public void Write<T>(T value)
        {
            WriteValue(value, typeof(T), 0);
        }

        internal void WriteValue(object value, Type type, int depth)
        {
            if (depth > 64)
                throw new InvalidOperationException("FishNet Writer: nesting too deep in " + type);
            Type nullable = Nullable.GetUnderlyingType(type);
            if (nullable != null)
            {
                _writer.Write(value != null);
                if (value != null)
                    WriteValue(value, nullable, depth + 1);
                return;
            }
            if (type.IsEnum)
            {
                _writer.Write(Convert.ToInt64(value));
                return;
            }
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: _writer.Write((bool)value); return;
                case TypeCode.Byte: _writer.Write((byte)value); return;
                case TypeCode.SByte: _writer.Write((sbyte)value); return;
                case TypeCode.Int16: _writer.Write((short)value); return;
                case TypeCode.UInt16: _writer.Write((ushort)value); return;
                case TypeCode.Int32: _writer.Write((int)value); return;
                case TypeCode.UInt32: _writer.Write((uint)value); return;
                case TypeCode.Int64: _writer.Write((long)value); return;
                case TypeCode.UInt64: _writer.Write((ulong)value); return;
                case TypeCode.Single: _writer.Write((float)value); return;
                case TypeCode.Double: _writer.Write((double)value); return;
                case TypeCode.Decimal: _writer.Write((decimal)value); return;
                case TypeCode.Char: _writer.Write((char)value); return;
                case TypeCode.String:
                    _writer.Write(value != null);
                    if (value != null)
                        _writer.Write((string)value);
                    return;
            }
            if (SerializerCache.IsReference(type))
            {
                References.Add(value);
                _writer.Write(References.Count - 1);
                return;
            }
            if (!type.IsValueType)
            {
                _writer.Write(value != null);
                if (value == null)
                    return;
                // A field typed as a base class may hold a derived object: the object's own type is used.
                type = value.GetType();
                if (SerializerCache.IsReference(type))
                {
                    References.Add(value);
                    _writer.Write(References.Count - 1);
                    return;
                }
            }
            if (type.IsArray)
            {
                Array array = (Array)value;
                Type element = type.GetElementType();
                _writer.Write(array.Length);
                for (int i = 0; i < array.Length; i++)
                    WriteValue(array.GetValue(i), element, depth + 1);
                return;
            }
            if (SerializerCache.IsList(type, out Type listElement))
            {
                IList list = (IList)value;
                _writer.Write(list.Count);
                for (int i = 0; i < list.Count; i++)
                    WriteValue(list[i], listElement, depth + 1);
                return;
            }
            foreach (FieldInfo field in SerializerCache.Fields(type))
                WriteValue(field.GetValue(value), field.FieldType, depth + 1);
        }

        internal void Flush()
        {
            _writer.Flush();
        }
    }

    public class Reader
    {
        private readonly BinaryReader _reader;
        private readonly List<object> _references;

        public Reader(byte[] data) : this(data, null)
        {
        }

        internal Reader(byte[] data, List<object> references)
        {
            _reader = new BinaryReader(new MemoryStream(data));
            _references = references ?? new List<object>();
        }

        public T Read<T>()
        {
            return (T)ReadValue(typeof(T), 0);
        }

        internal object ReadValue(Type type, int depth)
        {
            Type nullable = Nullable.GetUnderlyingType(type);
            if (nullable != null)
                return _reader.ReadBoolean() ? ReadValue(nullable, depth + 1) : null;
            if (type.IsEnum)
                return Enum.ToObject(type, _reader.ReadInt64());
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return _reader.ReadBoolean();
                case TypeCode.Byte: return _reader.ReadByte();
                case TypeCode.SByte: return _reader.ReadSByte();
                case TypeCode.Int16: return _reader.ReadInt16();
                case TypeCode.UInt16: return _reader.ReadUInt16();
                case TypeCode.Int32: return _reader.ReadInt32();
                case TypeCode.UInt32: return _reader.ReadUInt32();
                case TypeCode.Int64: return _reader.ReadInt64();
                case TypeCode.UInt64: return _reader.ReadUInt64();
                case TypeCode.Single: return _reader.ReadSingle();
                case TypeCode.Double: return _reader.ReadDouble();
                case TypeCode.Decimal: return _reader.ReadDecimal();
                case TypeCode.Char: return _reader.ReadChar();
                case TypeCode.String: return _reader.ReadBoolean() ? _reader.ReadString() : null;
            }
            if (SerializerCache.IsReference(type))
                return _references[_reader.ReadInt32()];
            if (!type.IsValueType && !_reader.ReadBoolean())
                return null;
            if (type.IsArray)
            {
                int length = _reader.ReadInt32();
                Type element = type.GetElementType();
                Array array = Array.CreateInstance(element, length);
                for (int i = 0; i < length; i++)
                    array.SetValue(ReadValue(element, depth + 1), i);
                return array;
            }
            if (SerializerCache.IsList(type, out Type listElement))
            {
                int count = _reader.ReadInt32();
                IList list = (IList)Activator.CreateInstance(type);
                for (int i = 0; i < count; i++)
                    list.Add(ReadValue(listElement, depth + 1));
                return list;
            }
            object result = type.IsValueType ? Activator.CreateInstance(type)
                : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            foreach (FieldInfo field in SerializerCache.Fields(type))
                field.SetValue(result, ReadValue(field.FieldType, depth + 1));
            return result;
        }
    }

    /// <summary>Copies a message the way sending it would: written once, read once per receiver.</summary>
    internal sealed class SerializedMessage
    {
        private readonly byte[] _data;
        private readonly List<object> _references;
        private readonly Type _type;

        private SerializedMessage(byte[] data, List<object> references, Type type)
        {
            _data = data;
            _references = references;
            _type = type;
        }

        public int Length => _data.Length;

        public static SerializedMessage Create<T>(T message)
        {
            Writer writer = new Writer();
            writer.Write(message);
            return new SerializedMessage(writer.GetArraySegment(), writer.References, typeof(T));
        }

        public T Read<T>()
        {
            return new Reader(_data, _references).Read<T>();
        }

        public object ReadObject()
        {
            return new Reader(_data, _references).ReadValue(_type, 0);
        }
    }

    internal static class SerializerCache
    {
        private static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        public static bool IsReference(Type type)
        {
            // Scene objects and connections cannot be copied; FishNet sends them as ids and the receiver
            // looks up its own instance, which in one process is the same instance.
            return typeof(UnityEngine.Object).IsAssignableFrom(type) ||
                   typeof(Connection.NetworkConnection).IsAssignableFrom(type) ||
                   typeof(Delegate).IsAssignableFrom(type) || type == typeof(object) || type.IsInterface ||
                   type.IsPointer || type == typeof(Type);
        }

        public static bool IsList(Type type, out Type element)
        {
            element = null;
            if (!type.IsGenericType || type.GetGenericTypeDefinition() != typeof(List<>))
                return false;
            element = type.GetGenericArguments()[0];
            return true;
        }

        public static FieldInfo[] Fields(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out FieldInfo[] fields))
                    return fields;
                List<FieldInfo> all = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                {
                    all.InsertRange(0, t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                                   BindingFlags.DeclaredOnly)
                        .Where(f => !f.IsDefined(typeof(NonSerializedAttribute), false))
                        .OrderBy(f => f.MetadataToken));
                }
                List<FieldInfo> publicOnly = all.Where(f => f.IsPublic).ToList();
                fields = (publicOnly.Count > 0 ? publicOnly : all).ToArray();
                s_Fields[type] = fields;
                return fields;
            }
        }
    }
}
