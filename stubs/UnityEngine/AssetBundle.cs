// Stand-in for the engine's asset bundles. A placeholder bundle is a zip archive whose entry names are
// the asset names: a name not in it loads as null, a TextAsset gets the entry's bytes, and any other
// type is a blank object of that type with that name. The host does the prefab's part of a blank asset
// through OnLoad and NewPrefab, the stand-in's own calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private static readonly Dictionary<string, Action<Object, AssetBundle>> builders = new Dictionary<string, Action<Object, AssetBundle>>();
        private readonly Dictionary<string, byte[]> entries;
        private readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        private AssetBundle(Dictionary<string, byte[]> entries) { this.entries = entries; }

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError($"Unable to open archive file: {path}");
                return null;
            }
            try
            {
                using ZipArchive zip = ZipFile.OpenRead(path);
                var entries = new Dictionary<string, byte[]>();
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    using var data = new MemoryStream();
                    using (Stream stream = entry.Open())
                    {
                        stream.CopyTo(data);
                    }
                    entries[entry.FullName] = data.ToArray();
                }
                return new AssetBundle(entries) { name = Path.GetFileName(path) };
            }
            catch (InvalidDataException)
            {
                Debug.LogError($"Failed to read data for the AssetBundle '{path}'.");
                return null;
            }
        }

        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));

        public Object LoadAsset(string name, Type type)
        {
            if (!entries.TryGetValue(name, out byte[] bytes))
            {
                return null;
            }
            if (loaded.TryGetValue(name, out Object found) && type.IsInstanceOfType(found))
            {
                return found;
            }
            Object asset;
            if (type == typeof(TextAsset))
            {
                asset = new TextAsset(bytes) { name = name };
            }
            else if (type == typeof(GameObject))
            {
                asset = NewPrefab(name);
            }
            else
            {
                asset = (Object)Activator.CreateInstance(type, true);
                asset.name = name;
            }
            loaded[name] = asset;
            if (builders.TryGetValue(name, out Action<Object, AssetBundle> build))
            {
                build(asset, this);
            }
            return asset;
        }

        // The stand-in's own: the host fills in a blank asset of this name when it is loaded (the
        // bundle is at hand for the assets it refers to).
        public static void OnLoad(string assetName, Action<Object, AssetBundle> build) => builders[assetName] = build;

        // The stand-in's own: a blank prefab, kept out of the scene as assets are.
        public static GameObject NewPrefab(string name) => new GameObject(name) { asset = true };
    }

    public class TextAsset : Object
    {
        private readonly byte[] data;

        public TextAsset() : this(new byte[0]) { }

        internal TextAsset(byte[] data) { this.data = data; }

        public byte[] bytes => (byte[])data.Clone();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}
