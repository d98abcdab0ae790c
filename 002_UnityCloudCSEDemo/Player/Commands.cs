using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace Unity.Cloud.CSEDemo.Player
{
    /// <summary>
    /// The user's hands and eyes: one typed command a line (see README), answered on the given writer.
    /// Every command but wait and quit is followed by one frame, so the program reacts to it.
    /// </summary>
    public sealed class Commands
    {
        readonly TextWriter m_Output;

        public Commands(TextWriter output)
        {
            m_Output = output;
        }

        /// <summary>Runs one command line; false on quit.</summary>
        public bool Execute(string line)
        {
            var words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return true;
            }

            var argument = words.Length > 1 ? words[1] : null;
            var rest = words.Length > 2 ? words[2] : null;
            switch (words[0])
            {
                case "quit":
                    return false;
                case "wait":
                    var end = Time.timeAsDouble + Number(argument);
                    while (Time.timeAsDouble < end)
                    {
                        PlayerLoop.RunFrame();
                    }

                    m_Output.WriteLine("ok");
                    return true;
                case "click":
                    var target = rest == null ? argument : argument + " " + rest;
                    Answer(UIHost.Click(Element(target)), target);
                    break;
                case "type":
                    Answer(UIHost.Type(Element(argument), rest ?? string.Empty), argument);
                    break;
                case "set":
                    Answer(UIHost.SetValue(Element(argument), rest), argument);
                    break;
                case "pick":
                    Answer(UIHost.Pick(Element(argument), (int)Number(rest)), argument);
                    break;
                case "press":
                    Press(argument, rest);
                    break;
                case "mouse":
                    Input.mousePosition = new Vector3(Number(argument), Number(rest));
                    m_Output.WriteLine("ok");
                    break;
                case "show":
                    var roots = argument == null ? UIHost.Roots : new[] { Element(argument) }.Where(e => e != null);
                    foreach (var root in roots)
                    {
                        m_Output.Write(UIHost.Describe(root));
                    }

                    break;
                case "scene":
                    foreach (var root in PlayerLoop.GetRootGameObjects().Where(go => go.activeSelf))
                    {
                        Print(root, 0);
                    }

                    break;
                default:
                    m_Output.WriteLine($"unknown command '{words[0]}'");
                    return true;
            }

            PlayerLoop.RunFrame();
            return true;
        }

        /// <summary>
        /// Performs an input action with no value, a float or a Vector2, held for one frame. Actions
        /// joined by '+' are held together (e.g. Player/AltModifier+Player/Orbit): the last one takes
        /// the value, the ones before it are held as modifiers around it.
        /// </summary>
        void Press(string actionNames, string values)
        {
            var actions = (actionNames ?? string.Empty).Split('+').Select(name => MainScene.InputActions.FindAction(name)).ToArray();
            if (actions.Any(action => action == null || !action.enabled))
            {
                m_Output.WriteLine($"no enabled action '{actionNames}'");
                return;
            }

            var numbers = (values ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Number).ToArray();
            for (var i = 0; i < actions.Length; i++)
            {
                actions[i].Begin(i < actions.Length - 1 ? null : numbers.Length switch
                {
                    0 => null,
                    1 => numbers[0],
                    _ => new Vector2(numbers[0], numbers[1]),
                });
            }

            PlayerLoop.RunFrame();
            foreach (var action in actions.Reverse())
            {
                action.End();
            }

            m_Output.WriteLine("ok");
        }

        /// <summary>
        /// The displayed element of that name, else the first displayed one showing it as its text, label or
        /// tooltip (buttons the code makes have no name): what is hidden cannot be clicked or typed into.
        /// </summary>
        static VisualElement Element(string name)
        {
            if (name == null)
            {
                return null;
            }

            if (UIHost.Find(name) is { } named && named.IsDisplayedInHierarchy())
            {
                return named;
            }

            return UIHost.Roots.SelectMany(root => root.Query<VisualElement>().ToList()).FirstOrDefault(element => element.IsDisplayedInHierarchy() &&
                new[] { "text", "label", "tooltip" }.Any(property => element.GetType().GetProperty(property)?.GetValue(element) as string == name));
        }

        static float Number(string text) => float.Parse(text ?? "0", CultureInfo.InvariantCulture);

        void Answer(bool done, string name) => m_Output.WriteLine(done ? "ok" : $"cannot do that on '{name}'");

        void Print(GameObject gameObject, int depth)
        {
            var position = gameObject.transform.position;
            var state = gameObject.activeSelf ? string.Empty : " (inactive)";
            m_Output.WriteLine(FormattableString.Invariant($"{new string(' ', depth * 2)}{gameObject.name} ({position.x:0.##}, {position.y:0.##}, {position.z:0.##}){state}"));
            foreach (Transform child in gameObject.transform)
            {
                Print(child.gameObject, depth + 1);
            }
        }
    }
}
