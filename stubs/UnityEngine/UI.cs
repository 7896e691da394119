// A stand-in for Unity's engine, which can't be had here: the menu's events, buttons, fields and
// image, and typed lines in place of mouse and keyboard, with the menu printed as text.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using TMPro;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private Action _calls;

        public void AddListener(Action call) => _calls += call;

        public void Invoke() => _calls?.Invoke();
    }

    public class UnityEvent<T0>
    {
        private Action<T0> _calls;

        public void AddListener(Action<T0> call) => _calls += call;

        public void Invoke(T0 arg0) => _calls?.Invoke(arg0);
    }
}

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
    }

    public class Button : Selectable
    {
        public readonly Events.UnityEvent onClick = new();
    }

    public class RawImage : MonoBehaviour
    {
        public Color color = Color.white;
        public Texture texture;
    }
}

namespace TMPro
{
    public class TMP_InputField : Selectable
    {
        public readonly UnityEngine.Events.UnityEvent<string> onEndEdit = new();
        public string text = "";
    }
}

namespace UnityEngine
{
    /// <summary>
    /// Typed lines stand in for mouse and keyboard: a button's name clicks it; a field's name, a
    /// space and text ends an edit with that text. End of input closes the window.
    /// </summary>
    internal static class Menu
    {
        private static readonly ConcurrentQueue<string> Lines = new();

        internal static void Read(bool first)
        {
            if (first)
            {
                Print();
                // In batch mode there is no window to type into.
                if (!Application.isBatchMode) new Thread(Listen) { IsBackground = true }.Start();
            }

            while (Lines.TryDequeue(out string line))
            {
                if (line is null)
                {
                    Application.Quit();
                    return;
                }

                try
                {
                    Type(line);
                }
                catch (Exception exception)
                {
                    // As in Unity, a handler's exception is logged and the window goes on.
                    Console.Error.WriteLine(exception);
                }

                Print();
            }
        }

        private static void Listen()
        {
            string line;
            while ((line = Console.ReadLine()) is not null) Lines.Enqueue(line);
            Lines.Enqueue(null);
        }

        /// <summary>
        /// A disabled or hidden element ignores the line.
        /// </summary>
        private static void Type(string line)
        {
            foreach (Selectable element in Object.Live<Selectable>().Where(element => element.interactable).ToList())
            {
                if (element is Button button && line == button.name)
                {
                    button.onClick.Invoke();
                }
                else if (element is TMP_InputField field && line.StartsWith(field.name + " ", StringComparison.Ordinal))
                {
                    field.text = line.Substring(field.name.Length + 1);
                    field.onEndEdit.Invoke(field.text);
                }
            }
        }

        /// <summary>
        /// Each shown element with its text or state.
        /// </summary>
        private static void Print()
        {
            foreach (MonoBehaviour element in Object.Live<MonoBehaviour>())
            {
                string state = element switch
                {
                    TMP_InputField field => field.text + (field.interactable ? "" : " (disabled)"),
                    Selectable button => button.interactable ? "enabled" : "disabled",
                    RawImage => "shown",
                    _ => null
                };
                if (state is not null) Console.WriteLine($"{element.name}: {state}");
            }

            Console.WriteLine();
        }
    }
}
