/*
 * Tracks whether one of the wrapped IMGUI text controls holds keyboard focus, so other code can
 * tell when typing is in progress. Each OnGUI pass must start with BeginGuiPass and end with
 * EndGuiPass. In between, the wrappers draw their control and call Register, which records the
 * focused control's id and its screen rectangle. Clicks outside that rectangle drop focus.
 * EndGuiPass compares what was registered during the pass with the current keyboard control, to
 * decide whether editing continues.
 */
using System;
using UnityEngine;

namespace TickTerminalBench
{
    internal static class TerminalTextInput
    {
        private static int registeredControl;
        private static bool editing;
        private static Rect focusedScreenRect;
        private static Vector2 rootScreenOrigin;

        /// <summary>
        /// Zero means no control, so an unregistered pass never counts as focused.
        /// </summary>
        internal static bool IsFocusedControl(int registered, int keyboard) { return registered>0&&registered==keyboard; }
        /// <summary>
        /// Reports false while the application is unfocused, and on the frame the left button goes
        /// down outside the focused rectangle, before the GUI pass has reacted.
        /// </summary>
        internal static bool Editing { get { return Application.isFocused&&editing&&(!Input.GetMouseButtonDown(0)||focusedScreenRect.Contains(Pointer)); } }
        /// <summary>
        /// Input.mousePosition has its origin at the bottom left, while GUI coordinates start at
        /// the top left, so y is flipped.
        /// </summary>
        private static Vector2 Pointer { get { return new Vector2(Input.mousePosition.x,Screen.height-Input.mousePosition.y); } }

        internal static void BeginGuiPass()
        {
            rootScreenOrigin=GUIUtility.GUIToScreenPoint(Vector2.zero);
            // A mouse-down outside the registered rectangle clears both GUI focus and keyboard
            // control before any control is drawn.
            if(editing&&Event.current.type==EventType.MouseDown&&!focusedScreenRect.Contains(Pointer)){GUI.FocusControl(null);GUIUtility.keyboardControl=0;editing=false;}
            registeredControl=0;
        }

        internal static void EndGuiPass()
        {
            bool current=IsFocusedControl(registeredControl,GUIUtility.keyboardControl);
            if(editing&&!current&&Event.current.type==EventType.Repaint)
            {
                // If focus has moved from a wrapped field to a TextEditor control that did not
                // register this pass, the repaint clears that focus.
                var terminalEditor=GUIUtility.GetStateObject(typeof(TextEditor),GUIUtility.keyboardControl) as TextEditor;
                if(GUIUtility.keyboardControl>0&&terminalEditor?.controlID==GUIUtility.keyboardControl)
                {
                    GUI.FocusControl(null);
                    GUIUtility.keyboardControl=0;
                }
            }
            editing=current;
        }

        internal static void Reset() { editing=false; registeredControl=0; }

        private static void Register(Rect rect)
        {
            int control=GUIUtility.keyboardControl;
            if(!GUI.enabled||control==0)return;
            var editor=GUIUtility.GetStateObject(typeof(TextEditor),control) as TextEditor;
            // Registers only when the focused editor's position equals this rect, meaning the
            // control just drawn is the one holding focus.
            if(editor==null||editor.controlID!=control||editor.position!=rect)return;
            registeredControl=control;
            Vector2 a=GUIUtility.GUIToScreenPoint(rect.min)-rootScreenOrigin,b=GUIUtility.GUIToScreenPoint(rect.max)-rootScreenOrigin;
            // Corners are converted to screen space relative to the root origin and reordered with
            // min and max, so a flipping GUI matrix still yields a valid rectangle.
            focusedScreenRect=Rect.MinMaxRect(Mathf.Min(a.x,b.x),Mathf.Min(a.y,b.y),Mathf.Max(a.x,b.x),Mathf.Max(a.y,b.y));
        }

        internal static string TextField(Rect rect,string text,int maxLength=-1,GUIStyle style=null)
        { string result=GUI.TextField(rect,text??"",maxLength,style??GUI.skin.textField);Register(rect);return result; }
        internal static string PasswordField(Rect rect,string text,char mask,int maxLength,GUIStyle style)
        { string result=GUI.PasswordField(rect,text??"",mask,maxLength,style);Register(rect);return result; }
        internal static string TextArea(Rect rect,string text,int maxLength,GUIStyle style)
        { string result=GUI.TextArea(rect,text??"",maxLength,style);Register(rect);return result; }
    }
}
