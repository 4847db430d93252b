using System;
using System.IO;
using System.Xml.Serialization;

namespace CalsaVel.RaldaVo.TextGen.CorePrimitives
{
    /// <summary>
    /// Stores per-user settings as XML files in one folder: TextGen under the user's application
    /// data folder, or the folder named by the TEXTGEN_CONFIG_DIR environment variable when that
    /// is set.
    /// </summary>
    public static class TitlerEnvironment
    {
        private const string ConfigDirVariable = "TEXTGEN_CONFIG_DIR";

        private static string ConfigurationFolder
        {
            get
            {
                string overridden = Environment.GetEnvironmentVariable(ConfigDirVariable);
                if (!string.IsNullOrEmpty(overridden))
                {
                    return overridden;
                }

                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TextGen");
            }
        }

        /// <summary>
        /// Deserializes the file as the given type. Returns null when the file does not exist or
        /// cannot be read or deserialized.
        /// </summary>
        public static object LoadConfiguration(string file, Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }

            string path = Path.Combine(ConfigurationFolder, file);
            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                XmlSerializer serializer = new XmlSerializer(type);
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    return serializer.Deserialize(stream);
                }
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
            catch (InvalidOperationException)
            {
                // XmlSerializer reports malformed or mismatched XML this way.
                return null;
            }
        }

        /// <summary>
        /// Serializes the value, as its runtime type, over the file, creating the folder if
        /// needed. I/O and serialization errors are not caught.
        /// </summary>
        public static void SaveConfiguration(string file, object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            string folder = ConfigurationFolder;
            Directory.CreateDirectory(folder);

            XmlSerializer serializer = new XmlSerializer(value.GetType());
            using (FileStream stream = new FileStream(Path.Combine(folder, file), FileMode.Create, FileAccess.Write, FileShare.None))
            {
                serializer.Serialize(stream, value);
            }
        }
    }
}
