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
                    Answer(UIHost.Click(Element(argument)), argument);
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
                    var position = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    Input.mousePosition = new Vector3(Number(position[1]), Number(position[2]));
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

        /// <summary>Performs an input action with no value, a float or a Vector2, held for one frame.</summary>
        void Press(string actionName, string values)
        {
            var action = actionName == null ? null : MainScene.InputActions.FindAction(actionName);
            if (action == null || !action.enabled)
            {
                m_Output.WriteLine($"no enabled action '{actionName}'");
                return;
            }

            var numbers = (values ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Number).ToArray();
            action.Begin(numbers.Length switch
            {
                0 => null,
                1 => numbers[0],
                _ => new Vector2(numbers[0], numbers[1]),
            });
            PlayerLoop.RunFrame();
            action.End();
            m_Output.WriteLine("ok");
        }

        static VisualElement Element(string name) => name == null ? null : UIHost.Find(name);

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
