// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIContent) (see README): nothing is drawn or laid
// out; each control is recorded in GUI.Recorded (kind, text) so the host can print the screen, and stub-only
// GUI.PressButton(label) makes the next Button with that label return true once.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Stub-only: one control drawn during OnGUI.</summary>
    public sealed class GUIRecord
    {
        public string Kind;
        public string Text;

        public GUIRecord(string kind, string text)
        {
            Kind = kind;
            Text = text;
        }

        public override string ToString()
        {
            return Kind + ": " + Text;
        }
    }

    public class GUIContent
    {
        public static GUIContent none => new GUIContent("");
        public string text;

        public GUIContent(string text)
        {
            this.text = text ?? "";
        }
    }

    public static class GUI
    {
        static int s_RecordFrame = int.MinValue;
        static readonly List<GUIRecord> s_Recorded = new List<GUIRecord>();
        static readonly List<string> s_PendingPresses = new List<string>();

        /// <summary>Stub-only: controls drawn by the OnGUI calls of the current frame (empty when none drew).</summary>
        public static List<GUIRecord> Recorded
        {
            get
            {
                if (s_RecordFrame != Time.frameCount)
                {
                    s_Recorded.Clear();
                }
                return s_Recorded;
            }
        }

        /// <summary>Stub-only: the next Button (GUILayout) with exactly this label returns true once.</summary>
        public static void PressButton(string label)
        {
            s_PendingPresses.Add(label);
        }

        /// <summary>Stub-only: drops the recording and pending presses.</summary>
        public static void ResetState()
        {
            s_Recorded.Clear();
            s_RecordFrame = int.MinValue;
            s_PendingPresses.Clear();
        }

        /// <summary>The first GUI call of a frame drops the previous frame's recording.</summary>
        internal static void Record(string kind, string text)
        {
            if (s_RecordFrame != Time.frameCount)
            {
                s_Recorded.Clear();
                s_RecordFrame = Time.frameCount;
            }
            s_Recorded.Add(new GUIRecord(kind, text ?? ""));
        }

        internal static bool TakePress(string label)
        {
            int i = s_PendingPresses.IndexOf(label ?? "");
            if (i < 0)
            {
                return false;
            }
            s_PendingPresses.RemoveAt(i);
            return true;
        }

        public static void Label(Rect position, string text) { Record("Label", text); }

        public static void Box(Rect position, GUIContent content) { Record("Box", content?.text); }
    }

    public sealed class GUILayoutOption
    {
    }

    /// <summary>Records controls like GUI does; nothing is laid out, so areas and options change nothing.</summary>
    public static class GUILayout
    {
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }

        public static void BeginArea(Rect screenRect) { }

        public static void EndArea() { }

        public static void Label(string text, params GUILayoutOption[] options) { GUI.Record("Label", text); }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            GUI.Record("Button", text);
            return GUI.TakePress(text);
        }
    }
}
