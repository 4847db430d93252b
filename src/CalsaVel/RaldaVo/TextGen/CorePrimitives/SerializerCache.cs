using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace CalsaVel.RaldaVo.TextGen.CorePrimitives
{
    /// <summary>
    /// XML serialization with one XmlSerializer per type, built on first use and kept, since
    /// building one is far slower than using it. The editor serializes the whole document on
    /// every change (for undo and for the renderer), and the renderer deserializes it on the work
    /// queue's thread, so every member is safe to call from any thread.
    /// </summary>
    public static class SerializerCache
    {
        private static readonly Dictionary<Type, XmlSerializer> serializers = new Dictionary<Type, XmlSerializer>();

        /// <summary>
        /// Writes the object, as its runtime type, to the stream at its current position. The
        /// stream is left open where the writing ended.
        /// </summary>
        public static void Serialize(object value, Stream stream)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            GetSerializer(value.GetType()).Serialize(stream, value);
        }

        /// <summary>
        /// Writes the object, as its runtime type, to the file. An existing file is replaced only
        /// when overwrite is true; otherwise it raises an IOException. The file is written only
        /// once the whole object has serialized, so a failure leaves no partial file behind.
        /// </summary>
        public static void Serialize(object value, string file, bool overwrite)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            if (string.IsNullOrEmpty(file))
            {
                throw new ArgumentException("A file name is needed.", "file");
            }

            using (MemoryStream buffer = new MemoryStream())
            {
                Serialize(value, buffer);
                using (FileStream stream = new FileStream(file, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    buffer.WriteTo(stream);
                }
            }
        }

        /// <summary>
        /// Reads an object of the type from the stream's current position. With closeStream the
        /// stream is disposed afterwards, whether or not reading succeeded: the caller hands the
        /// stream over.
        /// </summary>
        public static object Deserialize(Stream stream, bool closeStream, Type type)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            try
            {
                if (type == null)
                {
                    throw new ArgumentNullException("type");
                }

                return GetSerializer(type).Deserialize(stream);
            }
            finally
            {
                if (closeStream)
                {
                    stream.Dispose();
                }
            }
        }

        /// <summary>
        /// Copies the source from its current position to its end into the destination at the
        /// destination's current position. Neither stream is rewound or closed.
        /// </summary>
        public static void CopyStream(Stream destination, Stream source)
        {
            if (destination == null)
            {
                throw new ArgumentNullException("destination");
            }
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            source.CopyTo(destination);
        }

        private static XmlSerializer GetSerializer(Type type)
        {
            lock (serializers)
            {
                XmlSerializer serializer;
                if (!serializers.TryGetValue(type, out serializer))
                {
                    serializer = new XmlSerializer(type);
                    serializers.Add(type, serializer);
                }
                return serializer;
            }
        }
    }
}
