// Stand-in for part of the Unity engine: Resources.Load of UI views (.uxml), style sheets (.uss), input action assets (.inputactions) and images (.png).
using System.IO;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace UnityEngine
{
    public static partial class Resources
    {
        /// <summary>
        /// File types read by their own format: VisualTreeAsset from ".uxml", StyleSheet from
        /// ".uss", InputActionAsset from ".inputactions" (or ".json") holding an input actions
        /// JSON, Texture2D from ".png"; null for the other types.
        /// </summary>
        static string[] PreferredExtensions(System.Type type)
        {
            if (typeof(VisualTreeAsset).IsAssignableFrom(type))
            {
                return new[] { ".uxml" };
            }

            if (typeof(StyleSheet).IsAssignableFrom(type))
            {
                return new[] { ".uss" };
            }

            if (typeof(InputActionAsset).IsAssignableFrom(type))
            {
                return new[] { ".inputactions", ".json" };
            }

            if (typeof(Texture2D).IsAssignableFrom(type))
            {
                return new[] { ".png" };
            }

            return null;
        }

        static Object LoadByExtension(string file, System.Type type)
        {
            if (typeof(VisualTreeAsset).IsAssignableFrom(type))
            {
                return VisualTreeAsset.LoadFromFile(file);
            }

            if (typeof(StyleSheet).IsAssignableFrom(type))
            {
                return StyleSheet.LoadFromFile(file);
            }

            if (typeof(Texture2D).IsAssignableFrom(type))
            {
                var texture = new Texture2D(2, 2);
                texture.LoadImage(File.ReadAllBytes(file));
                return texture;
            }

            return InputActionAsset.FromJson(File.ReadAllText(file));
        }
    }
}
