/*
 * Reads the "UNITY_ids" glTF extension and turns its accessor data into tables of InstanceId
 * values, one table per extension entry. Inject hooks the importer's accessor-loading event, and
 * Inject for an instantiator registers a UnityIdsImportInstance that maps loaded objects. Each
 * table's accessor bytes are cut into 16-byte groups, and each group is formatted as a lowercase
 * 36-character hyphenated hex string. The string builder uses static scratch buffers and a lazily
 * built lookup table that every call shares. GetIds serves the tables until Dispose clears them.
 */
using System;
using GLTFast;
using GLTFast.Addons;
using Unity.Cloud.Common;
using Unity.Collections;

namespace Unity.Cloud.DataStreaming.GltfLoader
{
    /// <summary>
    /// Core extension definition for "UNITY_ids"
    /// Defines an extension property which can be handled through custom import
    /// bindings, enabling states of binary glTF content. Notably, determining
    /// translated gltf indices to instance objects from other domain data.
    /// </summary>
    [Serializable]
    class UnityIdsExtension
    {
        /// <summary>
        /// Each entry's ids value is an accessor index, passed to the accessor getter to fetch that
        /// table's raw GUID bytes.
        /// </summary>
        public UnityIdTable[] tables;
    }

    partial class UnityIdsImport : ImportAddonInstance
    {
        /// <summary>
        /// Holds 32 hex digits plus 4 hyphens, reused by every GetGuidString call.
        /// </summary>
        static readonly char[] k_GuidAsStringBuffer = new char[36];
        /// <summary>
        /// Maps each byte value to its two hex characters packed into one uint.
        /// </summary>
        private static uint[] s_ByteAsHexChars;

        static readonly byte[] k_GuidBuffer = new byte[16];
        GLTFast.Newtonsoft.GltfImport m_GltfImport;
        InstanceId[][] m_IDTables;

        public override bool SupportsGltfExtension(string extensionName)
            => ExtensionUnityIds.SupportsExtension(extensionName);

        public override void Inject(GltfImportBase gltfImportBase)
        {
            // Only the Newtonsoft importer is handled; any other importer leaves this addon
            // unregistered and m_GltfImport unset.
            if (gltfImportBase is not GLTFast.Newtonsoft.GltfImport gltfImport)
                return;

            m_GltfImport = gltfImport;

            m_GltfImport.AddImportAddonInstance<UnityIdsImport>(this);
            m_GltfImport.LoadAccessorDataEvent += GltfImportLoadAccessorDataEvent;
        }

        public override void Inject(IInstantiator instantiator)
        {
            if (instantiator is StreamingGltfastInstantiator streamingGltfastInstantiator)
            {
                var instanceMapper = new UnityIdsImportInstance(m_GltfImport, streamingGltfastInstantiator);
                instanceMapper.Register();
            }
        }

        internal static void GltfImportLoadAccessorDataEventInternal(Func<int, NativeSlice<byte>> getAccessor,
            GLTFast.Newtonsoft.Schema.Root gltf,
            ref InstanceId[][] idTables)
        {
            if (!TryGetUnityIdTables(gltf, out var unityIdTables))
                return;

            // Has one slot per extension table, matched by position to the tables in the
            // extension.
            idTables = new InstanceId[unityIdTables.Length][];
            for (var tableIndex = 0; tableIndex < unityIdTables.Length; tableIndex++)
            {
                var unityIdTable = unityIdTables[tableIndex];

                if (TryGetGuidTable(getAccessor(unityIdTable.ids), out var idTable))
                {
                    idTables[tableIndex] = idTable;
                }
            }
        }

        internal static bool TryGetUnityIdTables(GLTFast.Newtonsoft.Schema.Root gltf, out UnityIdTable[] unityIdTables)
        {
            unityIdTables = null;

            if (gltf.extensions != null && gltf.extensions.TryGetValue<UnityIdsExtension>(ExtensionUnityIds.EXTENSION_NAME, out var unityIdsExtension))
            {
                unityIdTables = unityIdsExtension?.tables;
                return unityIdTables is { Length: > 0 };
            }

            return false;
        }

        internal static bool TryGetGuidTable(NativeSlice<byte> indexData, out InstanceId[] guidTable)
        {
            // Rejects empty data and any length that is not a multiple of 16, so a partial GUID is
            // never read; otherwise the method always returns true.
            if (indexData.Length <= 0 || indexData.Length % 16 != 0)
                throw new InvalidArgumentException("Invalid GUID accessor");

            guidTable = new InstanceId[indexData.Length / 16];
            for (int id = 0; id < guidTable.Length; id++)
            {
                var idArray = indexData.Slice(id * 16, 16);
                guidTable[id] = new InstanceId(GetGuidString(idArray));
            }

            return true;
        }

        internal static string GetGuidString(NativeSlice<byte> bytes)
        {
            if (bytes.Length != 16)
                throw new InvalidArgumentException($"GUID string requires exactly 16 bytes, got {bytes.Length} bytes");

            // The hyphens go at fixed positions 8, 13, 18 and 23, giving the 8-4-4-4-12 layout;
            // the loop never writes over them.
            k_GuidAsStringBuffer[8] = k_GuidAsStringBuffer[13] = k_GuidAsStringBuffer[18] = k_GuidAsStringBuffer[23] = '-';
            bytes.CopyTo(k_GuidBuffer);

            var byteAsHexChars = GetOrCreateLookupTable();

            // Number of '-' separators placed before the current byte in the target string.
            int separatorCount = 0;

            for (int byteIndex = 0; byteIndex < k_GuidBuffer.Length; byteIndex++)
            {
                // Byte 4 is written at index 2*4+1 = 9, just after the first hyphen, and byte 15
                // at 2*15+4 = 34, filling the last two characters.
                if (byteIndex == 4 || byteIndex == 6 || byteIndex == 8 || byteIndex == 10)
                    separatorCount++;

                int index = 2 * byteIndex + separatorCount;
                uint val = byteAsHexChars[k_GuidBuffer[byteIndex]];

                WriteUint32(k_GuidAsStringBuffer, index, val);
            }

            // The returned string is built from the shared buffer's current contents, so the
            // result is independent of later calls.
            return new string(k_GuidAsStringBuffer);
        }

        private static uint[] GetOrCreateLookupTable()
        {
            if (s_ByteAsHexChars != null)
            {
                return s_ByteAsHexChars;
            }

            s_ByteAsHexChars = new uint[256];
            for (int idx = 0; idx < 256; idx++)
            {
                // Byte 171 formats as "ab", which is stored as ('a' << 16) + 'b'.
                WriteUint32(s_ByteAsHexChars, idx, idx.ToString("x2"));
            }

            return s_ByteAsHexChars;
        }

        private static void WriteUint32(uint[] buffer, int index, string s)
        {
            buffer[index] = ((uint)s[0] << 16) + s[1];
        }

        private static void WriteUint32(char[] buffer, int index, uint val)
        {
            // Unpacks a lookup entry: the high 16 bits are the first hex digit and the low 16 bits
            // the second.
            buffer[index] = (char)(val >> 16);
            buffer[index + 1] = (char)val;
        }

        internal InstanceId[] GetIds(int idsIndex)
        {
            // With no tables loaded, any index yields an empty array; once tables exist, the index
            // must be in range.
            return m_IDTables != null ? m_IDTables[idsIndex] : Array.Empty<InstanceId>();
        }

        public override void Dispose()
        {
            m_IDTables = null;
        }
    }
}
