using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Keystone;

namespace OnFoot
{
    // Where you walk: how a place starts a walk, aims the view, and puts back
    // what it changed when the walk ends.
    public abstract class Place
    {
        // Where you are, for the shelf's note; null where there is nowhere to
        // walk.
        public static string Describe()
        {
            if (HighLogic.LoadedSceneIsEditor)
                return EditorDriver.editorFacility == EditorFacility.SPH ? "In the hangar." : "In the assembly building.";
            return null;
        }

        public abstract bool Start(out Vector3 feet, out float heading, out float pitch);
        public abstract void Begin();
        public abstract void Look(Vector3 eye, Quaternion facing, float fieldOfView, float walking);
        public abstract void Was(out Vector3 eye, out Quaternion facing, out float fieldOfView);
        public abstract void End();

        public abstract bool Still { get; }

        public abstract int Solid { get; }

        public abstract string About { get; }

        // Which way is up, and how hard the world there pulls.
        public virtual Vector3 Up
        {
            get { return Vector3.up; }
        }
        public virtual float Gravity
        {
            get { return 9.81f; }
        }

        protected CursorLockMode cursorWas;
        protected bool cursorShownWas;
        protected bool interfaceWas;
        protected bool interfaceHidden;

        protected const string LockName = "OnFoot";

        // The place you could walk in now, or, if there is none, why not (so a
        // message can say what to do instead).
        public static Place Here(out string why)
        {
            why = null;
            if (HighLogic.LoadedSceneIsEditor)
                return EditorPlace.Make(out why);

            return null;
        }

        // Takes mouse and keyboard for looking and walking, and gives them
        // back.
        protected void TakePointer()
        {
            // The pointer's state before the walk is written down here, for GivePointer to put
            // back; a second call before GivePointer would write over it with the walk's own
            // locked state.
            cursorWas = Cursor.lockState;
            cursorShownWas = Cursor.visible;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        protected void GivePointer()
        {
            Cursor.lockState = cursorWas;
            Cursor.visible = cursorShownWas;
        }

        // Lets go of the mouse for a menu to use while walking still, and has
        // it back once the menu is shut.
        public void Pointer(bool held)
        {
            // The state written down by TakePointer is not touched, so GivePointer still puts back
            // the pointer as it was before the walk.
            Cursor.lockState = held ? CursorLockMode.Locked : CursorLockMode.None;
            Cursor.visible = !held;
        }

        // The game's own interface, hidden while you are walking.
        protected void HideInterface()
        {
            interfaceWas = KSP.UI.UIMasterController.Instance != null && KSP.UI.UIMasterController.Instance.IsUIShowing;
            // An interface already hidden is left so, and ShowInterface will not show it when the
            // walk ends.
            if (!interfaceWas)
                return;

            // Marked before the event fires, so ShowInterface still tries to undo it if the event
            // throws.
            interfaceHidden = true;
            try
            {
                GameEvents.onHideUI.Fire();
            }
            catch (Exception e)
            {
                Kit.Log(Foot.Name, "hiding the interface: " + e.Message);
            }
        }

        protected void ShowInterface()
        {
            if (!interfaceHidden)
                return;

            // Cleared first, so a second call does nothing.
            interfaceHidden = false;
            // Called only if nothing else has put them back already.
            if (KSP.UI.UIMasterController.Instance != null && KSP.UI.UIMasterController.Instance.IsUIShowing)
                return;

            try
            {
                GameEvents.onShowUI.Fire();
            }
            catch (Exception e)
            {
                Kit.Log(Foot.Name, "showing the interface: " + e.Message);
            }
        }

        // The cameras' clip planes and field of view, written down so they
        // are put back exactly as they were.
        protected struct Kept
        {
            public Camera Cam;
            public float Near, Far, Fov;
        }

        protected static List<Kept> Keep(IEnumerable<Camera> cams)
        {
            List<Kept> kept = new List<Kept>();
            foreach (Camera cam in cams)
            {
                // Cameras already gone are skipped; PutBack likewise skips any destroyed since.
                if (cam == null)
                    continue;
                kept.Add(new Kept { Cam = cam, Near = cam.nearClipPlane, Far = cam.farClipPlane, Fov = cam.fieldOfView });
            }
            return kept;
        }

        protected static void PutBack(List<Kept> kept)
        {
            if (kept == null)
                return;
            foreach (Kept row in kept)
            {
                if (row.Cam == null)
                    continue;
                row.Cam.nearClipPlane = row.Near;
                row.Cam.farClipPlane = row.Far;
                row.Cam.fieldOfView = row.Fov;
            }
        }
    }
}
