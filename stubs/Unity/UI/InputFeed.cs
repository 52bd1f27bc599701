// Stand-in-only input feed: queues key, mouse and text events and applies them at the start of a frame.
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.StandIn
{
    public static class InputFeed
    {
        static readonly object gate = new object();
        // next: applied at the coming NextFrame; after: moved to next then (Tap's release).
        static List<System.Action> next = new List<System.Action>(), after = new List<System.Action>();

        static void Queue(System.Action a, bool later = false) { lock (gate) { (later ? after : next).Add(a); } }

        public static void Press(Key key) => Queue(() => Keyboard.current[key].Set(true));
        public static void Release(Key key) => Queue(() => Keyboard.current[key].Set(false));
        public static void Tap(Key key) { Press(key); Queue(() => Keyboard.current[key].Set(false), true); }
        public static void Type(string text) => Queue(() => { foreach (char c in text ?? "") Keyboard.current.onTextInput?.Invoke(c); });

        public static void MoveMouse(Vector2 screenPos) => Queue(() => Mouse.current.position.value = screenPos);
        public static void MouseDown() => Queue(() => Mouse.current.leftButton.Set(true));
        public static void MouseClick() { MouseDown(); Queue(() => Mouse.current.leftButton.Set(false), true); }

        // Called by Frame.Begin: ends last frame's edges, then applies this frame's queued events.
        public static void NextFrame()
        {
            List<System.Action> run;
            lock (gate) { run = next; next = after; after = new List<System.Action>(); }
            foreach (var k in Keyboard.current.All) k.EndFrame();
            var m = Mouse.current;
            m.leftButton.EndFrame(); m.rightButton.EndFrame(); m.middleButton.EndFrame();
            m.scroll.value = Vector2.zero;
            foreach (var a in run) a();
        }
    }
}
