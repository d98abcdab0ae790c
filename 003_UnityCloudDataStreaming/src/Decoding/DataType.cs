using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Unity.Cloud.DataStreaming.Decoding
{
    /// <summary>
    /// A kind of file the streaming reads: its file extensions, MIME types and leading bytes. Instances are compared by
    /// reference, so each kind exists once.
    /// </summary>
    internal sealed class DataType
    {
        /// <summary>
        /// A tileset, or any JSON file.
        /// </summary>
        public static readonly DataType Json = new DataType(new[] { ".json" }, new[] { "application/json" }, new byte[0][]);

        /// <summary>
        /// Binary glTF, starting with "glTF".
        /// </summary>
        public static readonly DataType Glb = new DataType(new[] { ".glb" }, new[] { "model/gltf-binary" }, new[] { new byte[] { 0x67, 0x6C, 0x54, 0x46 } });

        /// <summary>
        /// glTF as JSON.
        /// </summary>
        public static readonly DataType Gltf = new DataType(new[] { ".gltf" }, new[] { "model/gltf+json" }, new byte[0][]);

        static readonly DataType[] k_All = { Json, Glb, Gltf };

        /// <summary>
        /// The MIME types whose content is text.
        /// </summary>
        public static HashSet<string> AsciiMimeTypes { get; } = new HashSet<string> { "application/json", "model/gltf+json", "text/plain" };

        readonly string[] m_FileExtensions;

        public IReadOnlyList<string> MimeTypes { get; }
        public IReadOnlyList<byte[]> MagicNumbers { get; }

        DataType(string[] fileExtensions, string[] mimeTypes, byte[][] magicNumbers)
        {
            m_FileExtensions = fileExtensions;
            MimeTypes = mimeTypes;
            MagicNumbers = magicNumbers;
        }

        /// <summary>
        /// The type of a path by its extension, ignoring case; null when no type has it.
        /// </summary>
        public static DataType GetByFileExtension(string path)
        {
            var extension = Path.GetExtension(path);
            return k_All.FirstOrDefault(type => type.m_FileExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase));
        }

        public override string ToString() => MimeTypes[0];
    }
}
