// Stand-in for the host's input and screen: typed commands between frames instead of a mouse and a window,
// and a printout of what a person would read on the screen.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using TMPro;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class HostConsole
    {
        public const string Help = "commands: click NAME | key KEY [KEY...] | send NAME METHOD [ARG] | mouse X Y | type NAME TEXT | wait SECONDS | show";

        /// <summary>Runs the frame loop, executing the commands read from input between frames, until the application quits or the input ends.</summary>
        public static void Run(TextReader input)
        {
            BlockingCollection<string> lines = new BlockingCollection<string>();
            Thread reader = new Thread(() =>
            {
                for (string l; (l = input.ReadLine()) != null;) lines.Add(l);
                lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();

            while (!Application.isQuitting && !lines.IsCompleted)
            {
                PlayerLoop.Run(0);
                while (!Application.isQuitting && lines.TryTake(out string line)) Execute(line);
            }
        }

        /// <summary>Finds the active object of that name, or path.</summary>
        public static GameObject Find(string nameOrPath)
            => GameObject.AllInHierarchyOrder().FirstOrDefault(go => go.activeInHierarchy && (go.name == nameOrPath || PathOf(go).EndsWith("/" + nameOrPath)));

        public static void Execute(string line)
        {
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            GameObject target = words.Length > 1 && words[0] != "key" && words[0] != "wait" && words[0] != "mouse" ? Find(words[1]) : null;
            switch (words[0])
            {
                case "click" when words.Length == 2:
                    Button b = target != null ? target.GetComponent<Button>() : null;
                    if (b == null) Console.WriteLine("> no active button " + words[1]);
                    else if (!b.IsInteractable()) Console.WriteLine("> " + words[1] + " cannot be clicked");
                    else b.OnPointerClick();
                    break;
                case "key" when words.Length > 1:
                    Key[] keys = words.Skip(1).Select(k => Enum.Parse<Key>(k, true)).ToArray();
                    Keyboard.current.Press(keys);
                    PlayerLoop.Frame();
                    Keyboard.current.Release(keys);
                    PlayerLoop.Frame();
                    break;
                case "send" when words.Length >= 3 && target != null:
                    target.SendMessage(words[2], words.Length > 3 ? string.Join(" ", words.Skip(3)) : null, SendMessageOptions.DontRequireReceiver);
                    break;
                case "mouse" when words.Length == 3:
                    Mouse.current.WarpCursorPosition(new Vector2(float.Parse(words[1]), float.Parse(words[2])));
                    break;
                case "type" when words.Length >= 2 && target != null && target.GetComponent<TMP_InputField>() != null:
                    target.GetComponent<TMP_InputField>().text = string.Join(" ", words.Skip(2));
                    break;
                case "wait" when words.Length == 2:
                    PlayerLoop.Run(double.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture));
                    break;
                case "show":
                    Console.WriteLine(Show());
                    break;
                default:
                    Console.WriteLine("> not understood (or no such active object): " + line + "\n" + Help);
                    break;
            }
        }

        static string PathOf(GameObject go) => (go.transform.parent != null ? PathOf(go.transform.parent.gameObject) : "") + "/" + go.name;

        /// <summary>What a person would read on the screen: each active object's text, button and image, in hierarchy order.</summary>
        public static string Show()
        {
            StringWriter w = new StringWriter();
            w.WriteLine("----- screen -----");
            foreach (GameObject go in GameObject.AllInHierarchyOrder().Where(g => g.activeInHierarchy))
            {
                string indent = new string(' ', 2 * (PathOf(go).Count(c => c == '/') - 1));
                foreach (Component c in go.components)
                {
                    switch (c)
                    {
                        case TMP_Text t when t.enabled && t.text != "":
                            w.WriteLine(indent + go.name + ": \"" + t.text.Replace("\n", "\\n") + "\"");
                            break;
                        case TMP_InputField f:
                            w.WriteLine(indent + go.name + ": [" + f.text + "]");
                            break;
                        case Button b:
                            w.WriteLine(indent + go.name + ": button" + (b.IsInteractable() ? "" : " (cannot be clicked)"));
                            break;
                        case Image i when i.enabled && (i.sprite != null || i.fillAmount < 1):
                            w.WriteLine(indent + go.name + ": image " + (i.sprite != null ? i.sprite.name : "none") + (i.fillAmount < 1 ? " fill " + i.fillAmount.ToString("0.00") : ""));
                            break;
                    }
                }
            }
            w.Write("------------------");
            return w.ToString();
        }
    }
}
