// Stand-in for the Unity engine: Resources.Load from the Resources folder next to the program
// (AppContext.BaseDirectory/Resources): "<path>.txt" gives a TextAsset, "<path>.png" a Sprite.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static Object Load(string path) => Load(path, typeof(Object));

        private static Object Load(string path, Type type)
        {
            var key = type.Name + ":" + path;
            if (loaded.TryGetValue(key, out var asset) && asset != null) return asset;
            var file = Path.Combine(AppContext.BaseDirectory, "Resources", path);
            if (type.IsAssignableFrom(typeof(TextAsset)) && File.Exists(file + ".txt"))
                asset = new TextAsset(File.ReadAllText(file + ".txt")) { name = Path.GetFileName(path) };
            else if (type.IsAssignableFrom(typeof(Sprite)) && File.Exists(file + ".png"))
                asset = new Sprite { name = Path.GetFileName(path) };
            else
                return null;
            return loaded[key] = asset;
        }
    }

    public class TextAsset : Object
    {
        internal TextAsset(string text) => this.text = text;

        /// <summary>The file's text, read as UTF-8.</summary>
        public string text { get; }
    }
}
