using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Elnevel.RuntimeConsole;
using UnityEngine;
using UnityEngine.UI;

namespace Elnevel.Host
{
    /// <summary>
    /// Keyboard, mouse and console typing as Unity would deliver them. A background thread reads
    /// standard input lines into a queue; before each frame at most one pending line is taken.
    ///   !press KEY            KEY (a KeyCode name) down for one frame
    ///   !hold KEY FRAMES      KEY down for FRAMES frames
    ///   !axis NAME VALUE FRAMES   an input axis held at VALUE for FRAMES frames (NAME may hold spaces)
    ///   !mouse DX DY FRAMES   the mouse moved by (DX, DY) in each of FRAMES frames
    ///   !click NAME [right]   the mouse moves onto the active object named NAME (pointer enter and exit
    ///                         go to its handlers through the event system) and clicks there with the
    ///                         left (or right) button; a Button clicked with the left button is pressed
    ///   !drag FROM TO         the left button goes down over the object FROM, the mouse moves onto TO,
    ///                         the button comes up there
    ///   !look                 prints what is on screen and playing (see <see cref="Look"/>)
    ///   !wait FRAMES          runs FRAMES frames before the next line
    ///   anything else         typed into the console window and submitted with Return (the console
    ///                         key opens the window first when it is closed)
    /// When standard input ends, a few frames run and QUIT is typed.
    /// </summary>
    internal sealed class HostInput
    {
        private const int FramesBeforeInput = 3;
        private const int FramesAfterEnd = 5;
        private const int FramesToForceQuit = 600;

        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        private readonly Queue<Action> steps = new Queue<Action>();
        private readonly Dictionary<KeyCode, int> heldKeys = new Dictionary<KeyCode, int>();
        private readonly HashSet<KeyCode> releasedKeys = new HashSet<KeyCode>();
        private readonly Dictionary<string, int> heldAxes = new Dictionary<string, int>();
        private Vector2 mouseDelta;
        private int mouseFrames;
        private int waitFrames;
        private int frame;
        private bool endHandled;
        private int framesSinceQuitTyped = -1;

        /// <summary>Where the host's readouts go (standard output unless set).</summary>
        public Action<string> Print = line => System.Console.Out.WriteLine(line);

        /// <summary>Queues a line as if it were typed on standard input.</summary>
        public void Enqueue(string line) => lines.Add(line);

        /// <summary>Whether a queued line, key or wait is still to be played.</summary>
        public bool Busy => lines.Count > 0 || steps.Count > 0 || waitFrames > 0 || heldKeys.Count > 0 || heldAxes.Count > 0 || mouseFrames > 0;

        public void Start()
        {
            var reader = new Thread(() =>
            {
                string line;
                while ((line = System.Console.In.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true, Name = "stdin" };
            reader.Start();
        }

        /// <summary>
        /// Sets what the coming frame reads: releases what expired, then runs one step or line. A step
        /// that throws (a click whose handler fails) is logged, as Unity logs an exception from an
        /// input handler, and the input goes on.
        /// </summary>
        public void BeforeFrame()
        {
            try { Step(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        private void Step()
        {
            frame++;
            Release();

            if (framesSinceQuitTyped >= 0 && ++framesSinceQuitTyped > FramesToForceQuit)
            {
                System.Console.Error.WriteLine("[host] the game did not quit after QUIT; quitting");
                Application.Quit();
                return;
            }
            if (steps.Count > 0) { steps.Dequeue()(); return; }
            if (waitFrames > 0) { waitFrames--; return; }
            if (frame <= FramesBeforeInput || ConsoleController.Instance == null) return;

            if (lines.TryTake(out string line, lines.IsAddingCompleted ? 0 : 16))
            {
                Handle(line.Trim());
            }
            else if (lines.IsCompleted && !endHandled)
            {
                endHandled = true;
                waitFrames = FramesAfterEnd;
            }
            else if (endHandled && framesSinceQuitTyped < 0)
            {
                Type("QUIT");
                framesSinceQuitTyped = 0;
            }
        }

        private void Handle(string line)
        {
            if (line.Length == 0) return;
            if (!line.StartsWith("!")) { Type(line); return; }

            string[] a = line.Substring(1).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string verb = a.Length > 0 ? a[0].ToLowerInvariant() : "";
            switch (verb)
            {
                case "press" when a.Length >= 2 && TryKey(a[1], out KeyCode pk):
                    Hold(pk, 1);
                    break;
                case "hold" when a.Length >= 3 && TryKey(a[1], out KeyCode hk) && int.TryParse(a[2], out int hf):
                    Hold(hk, Math.Max(1, hf));
                    break;
                case "axis" when a.Length >= 4 && TryFloat(a[^2], out float v) && int.TryParse(a[^1], out int af):
                    string axis = string.Join(" ", a, 1, a.Length - 3);
                    UnityEngine.Input.SetAxis(axis, v);
                    heldAxes[axis] = Math.Max(1, af);
                    break;
                case "mouse" when a.Length >= 4 && TryFloat(a[1], out float dx) && TryFloat(a[2], out float dy) && int.TryParse(a[3], out int mf):
                    mouseDelta = new Vector2(dx, dy);
                    mouseFrames = Math.Max(1, mf);
                    UnityEngine.Input.SetMouseDelta(mouseDelta);
                    break;
                case "look":
                    foreach (string shown in Look.Lines()) Print(shown);
                    break;
                case "click" when a.Length >= 2:
                    string target = line.Substring(line.IndexOf(' ') + 1).Trim();
                    bool right = a.Length >= 3 && a[^1].Equals("right", StringComparison.OrdinalIgnoreCase);
                    Click(right ? target.Substring(0, target.Length - 5).TrimEnd() : target, right);
                    break;
                case "drag" when a.Length >= 3:
                    Drag(a[1..]);
                    break;
                case "wait" when a.Length >= 2 && int.TryParse(a[1], out int wf):
                    waitFrames = Math.Max(0, wf - 1);
                    break;
                default:
                    System.Console.Error.WriteLine($"[host] not understood: {line}");
                    break;
            }
        }

        /// <summary>
        /// Types a line into the console window as a player would: the console key first when the
        /// window is closed, then the text in the input field and Return, each key for one frame.
        /// </summary>
        private void Type(string text)
        {
            ConsoleController console = ConsoleController.Instance;
            if (!console.IsOpen)
            {
                Hold(KeyCode.BackQuote, 1);
                steps.Enqueue(() => Submit(text));
            }
            else Submit(text);
            steps.Enqueue(() => { });   // Return comes up again
        }

        private void Submit(string text)
        {
            ConsoleController.Instance.window.inputField.text = text;
            Hold(KeyCode.Return, 1);
        }

        /// <summary>
        /// A click as the mouse gives it: the pointer moves onto the named object (the event system
        /// sends pointer exit and enter to the handlers on the way), the button goes down for a
        /// frame there and comes up; a Button clicked with the left button is pressed then.
        /// </summary>
        private void Click(string name, bool right)
        {
            GameObject target = Find(name);
            if (target == null) return;
            PointAt(target);
            Hold(right ? KeyCode.Mouse1 : KeyCode.Mouse0, 1);
            if (!right && target.GetComponent<Button>() is Button button) steps.Enqueue(() => button.Press());
        }

        /// <summary>
        /// A drag: the left button goes down over the object FROM, the pointer moves onto TO while
        /// it is held, and it comes up there. Names may hold spaces: the words are split where both
        /// halves name active objects.
        /// </summary>
        private void Drag(string[] words)
        {
            for (int i = 1; i < words.Length; i++)
            {
                GameObject from = Find(string.Join(" ", words[..i]), false), to = Find(string.Join(" ", words[i..]), false);
                if (from == null || to == null) continue;
                PointAt(from);
                Hold(KeyCode.Mouse0, 3);
                steps.Enqueue(() => PointAt(to));
                return;
            }
            System.Console.Error.WriteLine($"[host] no two active objects named '{string.Join(" ", words)}'");
        }

        /// <summary>The active object named NAME, a Button first; NAME#N is the N-th of them (from 1).</summary>
        private static GameObject Find(string name, bool report = true)
        {
            int nth = 1, mark = name.LastIndexOf('#');
            if (mark > 0 && int.TryParse(name.Substring(mark + 1), out int n) && n >= 1) { nth = n; name = name.Substring(0, mark); }
            var found = new List<GameObject>();
            foreach (Button button in UnityEngine.Object.FindObjectsOfType<Button>())
                if (button.gameObject.name == name) found.Add(button.gameObject);
            foreach (GameObject go in UnityEngine.Object.FindObjectsOfType<GameObject>())
                if (go.name == name && !found.Contains(go)) found.Add(go);
            if (nth <= found.Count) return found[nth - 1];
            if (report) System.Console.Error.WriteLine($"[host] no active object named '{name}'" + (nth > 1 ? $" (#{nth})" : ""));
            return null;
        }

        /// <summary>Moves the mouse onto the object's centre on screen and tells the event system that the pointer is over it.</summary>
        private static void PointAt(GameObject target)
        {
            Vector2 position;
            if (target.transform is RectTransform rect)
            {
                Vector3 centre = rect.TransformPoint(rect.rect.center);
                Canvas canvas = target.GetComponentInParent<Canvas>();
                Camera cam = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
                position = cam == null ? (Vector2)centre : (Vector2)cam.WorldToScreenPoint(centre);
            }
            else position = Camera.main != null ? (Vector2)Camera.main.WorldToScreenPoint(target.transform.position) : Vector2.zero;
            UnityEngine.Input.SetMousePosition(position);
            UnityEngine.EventSystems.EventSystem.current?.SetPointerOver(target, position);
        }

        private void Hold(KeyCode key, int frames)
        {
            if (heldKeys.ContainsKey(key) || releasedKeys.Contains(key))
            {
                // still down, or let up only now: it comes up for a frame first, so that this is a press of its own
                heldKeys.Remove(key);
                UnityEngine.Input.SetKey(key, false);
                steps.Enqueue(() => Hold(key, frames));
                return;
            }
            UnityEngine.Input.SetKey(key, true);
            heldKeys[key] = frames;
        }

        private void Release()
        {
            releasedKeys.Clear();
            foreach (KeyCode key in new List<KeyCode>(heldKeys.Keys))
                if (--heldKeys[key] <= 0) { heldKeys.Remove(key); releasedKeys.Add(key); UnityEngine.Input.SetKey(key, false); }
            foreach (string axis in new List<string>(heldAxes.Keys))
                if (--heldAxes[axis] <= 0) { heldAxes.Remove(axis); UnityEngine.Input.ReleaseAxis(axis); }
            if (mouseFrames > 0 && --mouseFrames > 0) UnityEngine.Input.SetMouseDelta(mouseDelta);
        }

        private static bool TryKey(string name, out KeyCode key)
        {
            if (Enum.TryParse(name, true, out key)) return true;
            System.Console.Error.WriteLine($"[host] no KeyCode named '{name}'");
            return false;
        }

        private static bool TryFloat(string s, out float v) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
    }
}
