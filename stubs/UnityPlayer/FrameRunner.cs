// Stand-in for the host player: runs the frames, about 30 a second, and turns the commands into the input of
// those frames. Coordinates are GUI coordinates (origin top-left), as Unity's GUI uses them.
//
//   click X Y    press and, one frame later, release the left button at X Y
//   down X Y     press the left button at X Y          up X Y    release it at X Y
//   move X Y     move the pointer (a drag while the button is down)
//   type TEXT    the characters of TEXT, as typed on a keyboard, in one frame
//   key NAME     press and release a key, by its KeyCode name (Return, Escape, Tab, Backspace, F1, ...)
//   wait S       let S seconds of frames run
//   screen       print every text of the last frame, IMGUI and uGUI, one per line with its rectangle
//   quit         stop (so does the end of the input)
//
// Every input command is followed by one frame without input, so a "screen" after it shows what the input did.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using UnityEngine;

namespace UnityPlayer
{
    /// <summary>
    /// Turns command lines into a queue of steps and runs one frame per loop, about 30 a second.
    /// Each loop first takes the steps that are ready: print steps and elapsed waits are handled at
    /// once, quit ends the run, and an unfinished wait or a frame step stops this. A frame step
    /// passes its events and pointer position to PlayerLoop.Frame; otherwise the frame gets no
    /// events and the last pointer position. Run returns 0 on quit, or when the input has ended and
    /// no step is left. A failing frame is logged and the loop goes on; a late frame resets the
    /// pace rather than catching up.
    /// </summary>
    internal sealed class FrameRunner
    {
        const double FrameSeconds = 1.0 / 30.0;

        abstract class Step { }

        sealed class FrameStep : Step
        {
            internal readonly List<HostEvent> events = new List<HostEvent>();
            internal Vector2 mouse;
        }

        sealed class WaitStep : Step
        {
            internal double seconds;
            internal double until = -1;
        }

        sealed class PrintStep : Step { }

        sealed class QuitStep : Step { }

        readonly Commands m_Commands;
        readonly Queue<Step> m_Steps = new Queue<Step>();
        readonly Stopwatch m_Clock = Stopwatch.StartNew();
        Vector2 m_Mouse;
        bool m_Held;
        Vector2 m_FrameMouse;

        internal FrameRunner(Commands commands)
        {
            m_Commands = commands;
        }

        double Now { get { return m_Clock.Elapsed.TotalSeconds; } }

        internal int Run()
        {
            double nextFrame = Now;
            while (true)
            {
                while (true)
                {
                    if (m_Steps.Count == 0)
                    {
                        if (!m_Commands.TryNext(out string line)) break;
                        Parse(line);
                        continue;
                    }
                    Step head = m_Steps.Peek();
                    if (head is PrintStep)
                    {
                        PrintScreen();
                        m_Steps.Dequeue();
                        continue;
                    }
                    if (head is QuitStep) return 0;
                    if (head is WaitStep wait)
                    {
                        if (wait.until < 0) wait.until = Now + wait.seconds;
                        if (Now >= wait.until)
                        {
                            m_Steps.Dequeue();
                            continue;
                        }
                    }
                    break;
                }
                if (m_Steps.Count == 0 && m_Commands.Finished) return 0;

                var events = new List<HostEvent>();
                if (m_Steps.Count > 0 && m_Steps.Peek() is FrameStep frame)
                {
                    m_Steps.Dequeue();
                    events = frame.events;
                    m_FrameMouse = frame.mouse;
                }
                try
                {
                    PlayerLoop.Frame(events, m_FrameMouse);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("[Player] frame failed: " + e);
                }

                nextFrame += FrameSeconds;
                double late = nextFrame - Now;
                if (late > 0) Thread.Sleep(TimeSpan.FromSeconds(late));
                else nextFrame = Now;
            }
        }

        // ----- commands -----

        void Parse(string line)
        {
            string trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith("#", StringComparison.Ordinal)) return;
            int space = trimmed.IndexOf(' ');
            string verb = (space < 0 ? trimmed : trimmed.Substring(0, space)).ToLowerInvariant();
            string rest = space < 0 ? "" : trimmed.Substring(space + 1);
            switch (verb)
            {
                case "click":
                    if (!Point(rest, out Vector2 at)) break;
                    Down(at);
                    Up(at);
                    Idle();
                    return;
                case "down":
                    if (!Point(rest, out at)) break;
                    Down(at);
                    Idle();
                    return;
                case "up":
                    if (!Point(rest, out at)) break;
                    Up(at);
                    Idle();
                    return;
                case "move":
                    if (!Point(rest, out at)) break;
                    Move(NewFrame(), at);
                    Idle();
                    return;
                case "type":
                    // The text is everything after "type ", spaces included.
                    Type(space < 0 ? "" : line.Substring(line.IndexOf(' ', line.IndexOf("type", StringComparison.OrdinalIgnoreCase)) + 1));
                    Idle();
                    return;
                case "key":
                    if (!Enum.TryParse(rest.Trim(), true, out KeyCode key) || key == KeyCode.None) break;
                    NewFrame().events.Add(new HostEvent { type = EventType.KeyDown, keyCode = key, position = m_Mouse });
                    NewFrame().events.Add(new HostEvent { type = EventType.KeyUp, keyCode = key, position = m_Mouse });
                    Idle();
                    return;
                case "wait":
                    if (!double.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds)) break;
                    m_Steps.Enqueue(new WaitStep { seconds = seconds });
                    return;
                case "screen":
                    m_Steps.Enqueue(new PrintStep());
                    return;
                case "quit":
                    m_Steps.Enqueue(new QuitStep());
                    return;
            }
            Console.Error.WriteLine("[Player] not understood: " + line);
        }

        static bool Point(string text, out Vector2 at)
        {
            at = Vector2.zero;
            string[] parts = text.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2) return false;
            if (!float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)) return false;
            if (!float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)) return false;
            at = new Vector2(x, y);
            return true;
        }

        FrameStep NewFrame()
        {
            var frame = new FrameStep { mouse = m_Mouse };
            m_Steps.Enqueue(frame);
            return frame;
        }

        void Idle() { NewFrame(); }

        void Move(FrameStep frame, Vector2 to)
        {
            if (m_Held && to != m_Mouse)
            {
                frame.events.Add(new HostEvent { type = EventType.MouseDrag, position = to, delta = to - m_Mouse });
            }
            m_Mouse = to;
            frame.mouse = to;
        }

        void Down(Vector2 at)
        {
            FrameStep frame = NewFrame();
            Move(frame, at);
            frame.events.Add(new HostEvent { type = EventType.MouseDown, position = at, button = 0 });
            m_Held = true;
        }

        void Up(Vector2 at)
        {
            FrameStep frame = NewFrame();
            Move(frame, at);
            frame.events.Add(new HostEvent { type = EventType.MouseUp, position = at, button = 0 });
            m_Held = false;
        }

        // Each character as a keyboard sends it: the key's own event (when it has a key), then the character.
        void Type(string text)
        {
            FrameStep down = NewFrame();
            var keys = new List<KeyCode>();
            foreach (char c in text)
            {
                KeyCode key = KeyOf(c);
                if (key != KeyCode.None)
                {
                    down.events.Add(new HostEvent { type = EventType.KeyDown, keyCode = key, position = m_Mouse });
                    keys.Add(key);
                }
                down.events.Add(new HostEvent { type = EventType.KeyDown, character = c, position = m_Mouse });
            }
            FrameStep up = NewFrame();
            foreach (KeyCode key in keys)
            {
                up.events.Add(new HostEvent { type = EventType.KeyUp, keyCode = key, position = m_Mouse });
            }
        }

        static KeyCode KeyOf(char c)
        {
            if (c >= 'a' && c <= 'z') return KeyCode.A + (c - 'a');
            if (c >= 'A' && c <= 'Z') return KeyCode.A + (c - 'A');
            if (c >= '0' && c <= '9') return KeyCode.Alpha0 + (c - '0');
            if (c == ' ') return KeyCode.Space;
            return KeyCode.None;
        }

        // ----- screen -----

        static void PrintScreen()
        {
            var lines = new List<string>();
            foreach (ScreenText t in ScreenRecord.Last)
            {
                bool field = t.kind == "field" || t.kind == "password" || t.kind == "ugui-field";
                if (t.text.Length == 0 && !field) continue;
                string kind = t.kind + (t.focused ? "+focus" : "") + (t.disabled ? "+off" : "");
                lines.Add(kind + " " + N(t.rect.x) + " " + N(t.rect.y) + " " + N(t.rect.width) + " " + N(t.rect.height) + " " + Escape(t.text));
            }
            var output = new StringBuilder();
            output.Append("# screen frame ").Append(ScreenRecord.s_LastFrame).Append(' ')
                .Append(Screen.width).Append('x').Append(Screen.height).Append(": ").Append(lines.Count).Append(" texts\n");
            foreach (string line in lines) output.Append(line).Append('\n');
            output.Append("# end\n");
            Console.Out.Write(output.ToString());
            Console.Out.Flush();
        }

        static string N(float value) { return Math.Round(value, 1).ToString("0.#", CultureInfo.InvariantCulture); }

        static string Escape(string text) { return text.Replace("\r", "").Replace("\n", "\\n"); }
    }
}
