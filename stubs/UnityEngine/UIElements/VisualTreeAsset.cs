// Stand-in for part of the Unity engine: UI Toolkit's VisualTreeAsset read from a UXML file, StyleSheet and PanelSettings as data.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// A UI tree read from UXML, copied into new elements by <see cref="Instantiate()"/> and
    /// <see cref="CloneTree(VisualElement)"/>.
    /// <para>
    /// Each XML element becomes an element of the type named by its tag: the local name is the
    /// class name and the XML namespace (or the prefix's namespace, e.g.
    /// xmlns:ui="UnityEngine.UIElements", xmlns:appui="Unity.AppUI.UI") the C# namespace; a tag
    /// without a namespace is looked up in UnityEngine.UIElements. Attributes: "name"; "class"
    /// (space-separated class names); "style" (inline "display: none; flex-grow: 1; opacity: 0.5;
    /// width: 70px; height: 50%"); "value" (through INotifyValueChanged, without a change event);
    /// every other attribute, kebab-case, sets the public writable property of the camelCase name
    /// when there is one ("text", "label", "tooltip", "low-value", "placeholder", "quiet", "size",
    /// …; strings, numbers, booleans and enum names). "Template" (src, name) and "Instance"
    /// (template) tags insert another UXML file's tree (src relative to this file) as a
    /// TemplateContainer; "Style" tags add a StyleSheet (kept, not applied). Unknown types and
    /// attributes are reported with Debug.LogWarning and skipped.
    /// </para>
    /// </summary>
    public class VisualTreeAsset : Object
    {
        const string k_DefaultNamespace = "UnityEngine.UIElements";

        readonly XElement m_Root;
        readonly string m_BaseDirectory;

        VisualTreeAsset(XElement root, string baseDirectory)
        {
            m_Root = root;
            m_BaseDirectory = baseDirectory;
        }

        /// <summary>Reads a UXML file.</summary>
        public static VisualTreeAsset LoadFromFile(string path)
        {
            var asset = FromUxml(File.ReadAllText(path), Path.GetDirectoryName(Path.GetFullPath(path)));
            asset.name = Path.GetFileNameWithoutExtension(path);
            return asset;
        }

        /// <summary>Reads UXML text; Template src paths are taken relative to <paramref name="baseDirectory"/>.</summary>
        public static VisualTreeAsset FromUxml(string uxml, string baseDirectory = null)
        {
            var document = XDocument.Parse(uxml);
            return new VisualTreeAsset(document.Root, baseDirectory ?? Directory.GetCurrentDirectory());
        }

        /// <summary>A new TemplateContainer holding a fresh copy of the tree.</summary>
        public TemplateContainer Instantiate()
        {
            var container = new TemplateContainer(name);
            CloneTree(container);
            return container;
        }

        public TemplateContainer CloneTree() => Instantiate();

        /// <summary>Adds a fresh copy of the tree's top-level elements to <paramref name="target"/>.</summary>
        public void CloneTree(VisualElement target)
        {
            var templates = new Dictionary<string, string>();
            foreach (var child in m_Root.Elements())
            {
                Build(child, target, templates);
            }
        }

        void Build(XElement xml, VisualElement parent, Dictionary<string, string> templates)
        {
            switch (xml.Name.LocalName)
            {
                case "Template":
                    templates[(string)xml.Attribute("name") ?? Path.GetFileNameWithoutExtension((string)xml.Attribute("src"))] = (string)xml.Attribute("src");
                    return;
                case "Style":
                    var src = (string)xml.Attribute("src");
                    if (src != null)
                    {
                        parent.styleSheets.Add(StyleSheet.LoadFromFile(ResolvePath(src)));
                    }

                    return;
                case "Instance":
                    var templateName = (string)xml.Attribute("template");
                    if (templateName == null || !templates.TryGetValue(templateName, out var templatePath))
                    {
                        Debug.LogWarning($"UXML: unknown template '{templateName}'.");
                        return;
                    }

                    var template = LoadFromFile(ResolvePath(templatePath));
                    var instance = new TemplateContainer(templateName);
                    template.CloneTree(instance);
                    ApplyAttributes(instance, xml);
                    parent.Add(instance);
                    // Children of an Instance are built as elements inside the TemplateContainer;
                    // Unity reads AttributeOverrides children there and applies them to the
                    // template's named elements, and this stub has no such handling.
                    foreach (var child in xml.Elements())
                    {
                        Build(child, instance, templates);
                    }

                    return;
            }

            var type = FindElementType(xml);
            if (type == null)
            {
                Debug.LogWarning($"UXML: no element type for <{xml.Name.LocalName}> ({xml.Name.NamespaceName}).");
                return;
            }

            var element = (VisualElement)Activator.CreateInstance(type);
            ApplyAttributes(element, xml);
            parent.Add(element);
            foreach (var child in xml.Elements())
            {
                Build(child, element, templates);
            }
        }

        string ResolvePath(string src)
        {
            // Unity finds the referenced asset by the guid and fileID in this query string; the
            // stub drops the query and goes by the path alone.
            src = src.Split('?')[0];
            if (src.StartsWith("/", StringComparison.Ordinal) || src.StartsWith("project:", StringComparison.Ordinal))
            {
                // Project-absolute paths: searched from this file's folder upward.
                var relative = src.Replace("project://database/", string.Empty).TrimStart('/');
                for (var dir = m_BaseDirectory; dir != null; dir = Path.GetDirectoryName(dir))
                {
                    var candidate = Path.Combine(dir, relative);
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
            }

            return Path.Combine(m_BaseDirectory, src);
        }

        static Type FindElementType(XElement xml)
        {
            var ns = xml.Name.NamespaceName;
            if (string.IsNullOrEmpty(ns))
            {
                ns = k_DefaultNamespace;
            }

            var fullName = ns + "." + xml.Name.LocalName;
            var type = FindLoadedType(fullName);
            if (type == null)
            {
                // The assembly may not be loaded yet: try the namespace and its prefixes as assembly names.
                var parts = ns.Split('.');
                for (var n = parts.Length; n > 0 && type == null; n--)
                {
                    try
                    {
                        type = Assembly.Load(new AssemblyName(string.Join(".", parts.Take(n)))).GetType(fullName);
                    }
                    catch (Exception)
                    {
                        // No assembly of that name.
                    }
                }
            }

            return type != null && typeof(VisualElement).IsAssignableFrom(type) && !type.IsAbstract ? type : null;
        }

        static Type FindLoadedType(string fullName)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = assembly.GetType(fullName);
                if (type != null)
                {
                    return type;
                }
            }

            return null;
        }

        static void ApplyAttributes(VisualElement element, XElement xml)
        {
            string value = null;
            foreach (var attribute in xml.Attributes())
            {
                if (attribute.IsNamespaceDeclaration)
                {
                    continue;
                }

                var key = attribute.Name.LocalName;
                switch (key)
                {
                    case "name":
                        element.name = attribute.Value;
                        break;
                    case "class":
                        foreach (var cls in attribute.Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            element.AddToClassList(cls);
                        }

                        break;
                    case "style":
                        ApplyInlineStyle(element, attribute.Value);
                        break;
                    case "value":
                        value = attribute.Value;
                        break;
                    default:
                        SetProperty(element, key, attribute.Value);
                        break;
                }
            }

            if (value != null)
            {
                SetInitialValue(element, value);
            }
        }

        static void SetProperty(VisualElement element, string key, string text)
        {
            // Attribute names map to properties by turning kebab-case into camelCase (low-value
            // becomes lowValue), not by the attribute names each Unity element type declares; so
            // tabindex, which Unity applies to tabIndex, matches no property here, because the
            // lookup is case-sensitive, and only gets a warning.
            var propertyName = string.Concat(key.Split('-').Select((part, i) => i == 0 || part.Length == 0 ? part : char.ToUpperInvariant(part[0]) + part.Substring(1)));
            var property = element.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(p => p.Name == propertyName && p.CanWrite && p.GetIndexParameters().Length == 0);
            if (property == null || !TryParse(text, property.PropertyType, out var parsed))
            {
                if (key != "template" && key != "src" && key != "editor-extension-mode")
                {
                    Debug.LogWarning($"UXML: attribute '{key}' is not used by {element.GetType().Name}.");
                }

                return;
            }

            property.SetValue(element, parsed);
        }

        static void SetInitialValue(VisualElement element, string text)
        {
            var notify = element.GetType().GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(INotifyValueChanged<>));
            if (notify == null)
            {
                SetProperty(element, "value", text);
                return;
            }

            var valueType = notify.GetGenericArguments()[0];
            if (TryParse(text, valueType, out var parsed))
            {
                notify.GetMethod(nameof(INotifyValueChanged<int>.SetValueWithoutNotify)).Invoke(element, new[] { parsed });
            }
        }

        internal static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string))
                {
                    value = text;
                }
                else if (type == typeof(bool))
                {
                    value = bool.Parse(text);
                }
                else if (type.IsEnum)
                {
                    var names = Enum.GetNames(type);
                    var match = names.FirstOrDefault(n => string.Equals(n.Replace("-", string.Empty), text.Replace("-", string.Empty), StringComparison.OrdinalIgnoreCase));
                    value = match != null ? Enum.Parse(type, match) : Enum.ToObject(type, int.Parse(text, CultureInfo.InvariantCulture));
                }
                else if (type.IsPrimitive || type == typeof(decimal))
                {
                    value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                }
                else
                {
                    return false;
                }

                return true;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (OverflowException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        static void ApplyInlineStyle(VisualElement element, string css)
        {
            // Only display, opacity, flex-grow, flex-shrink, width, height and -unity-font-style
            // are read; any other inline property is dropped without a warning, whereas Unity
            // applies every USS property written in the style attribute.
            foreach (var declaration in css.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = declaration.Split(new[] { ':' }, 2);
                if (parts.Length != 2)
                {
                    continue;
                }

                var property = parts[0].Trim();
                var text = parts[1].Trim();
                switch (property)
                {
                    case "display":
                        element.style.display = text == "none" ? DisplayStyle.None : DisplayStyle.Flex;
                        break;
                    case "opacity":
                        element.style.opacity = ParseFloat(text);
                        break;
                    case "flex-grow":
                        element.style.flexGrow = ParseFloat(text);
                        break;
                    case "flex-shrink":
                        element.style.flexShrink = ParseFloat(text);
                        break;
                    case "width":
                        // Keywords are not understood as they are in Unity: width: auto reaches
                        // float.Parse and throws FormatException, which nothing here catches, so
                        // the whole CloneTree or Instantiate call fails.
                        element.style.width = ParseLength(text);
                        break;
                    case "height":
                        element.style.height = ParseLength(text);
                        break;
                    case "-unity-font-style":
                        element.style.unityFontStyleAndWeight = text == "bold" ? FontStyle.Bold : text == "italic" ? FontStyle.Italic : text == "bold-and-italic" ? FontStyle.BoldAndItalic : FontStyle.Normal;
                        break;
                }
            }
        }

        static float ParseFloat(string text) => float.Parse(text.Replace("px", string.Empty).Replace("%", string.Empty), CultureInfo.InvariantCulture);

        static Length ParseLength(string text) => new Length(ParseFloat(text), text.EndsWith("%", StringComparison.Ordinal) ? LengthUnit.Percent : LengthUnit.Pixel);
    }

    /// <summary>A USS style sheet, kept as its text (styles are not applied: nothing is drawn).</summary>
    public class StyleSheet : Object
    {
        public StyleSheet(string text)
        {
            this.text = text ?? string.Empty;
        }

        public string text { get; }

        public static StyleSheet LoadFromFile(string path)
        {
            var sheet = new StyleSheet(File.Exists(path) ? File.ReadAllText(path) : string.Empty);
            sheet.name = Path.GetFileNameWithoutExtension(path);
            return sheet;
        }
    }

    /// <summary>Settings shared by UI documents (scale, sort order); data only.</summary>
    public class PanelSettings : ScriptableObject
    {
        public float scale = 1f;

        public float sortingOrder;

        public StyleSheet themeStyleSheet;
    }
}
