// Stand-in for S1API (modding API): phone apps, which the host creates once per loaded world.
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace S1API.PhoneApp
{
    public abstract class PhoneApp
    {
        // The apps of the current world, in creation order.
        public static readonly List<PhoneApp> Created = new List<PhoneApp>();

        private GameObject _container;

        protected abstract string AppName { get; }
        protected abstract string AppTitle { get; }
        protected abstract string IconLabel { get; }
        protected abstract string IconFileName { get; }
        protected virtual Sprite IconSprite => null;
        // The home-screen icon, read when the app is created.
        public Sprite Icon { get; private set; }

        protected virtual void OnCreated() { }
        protected abstract void OnCreatedUI(GameObject container);
        protected virtual void OnDestroyed() { }

        public void Open() { if (_container != null) _container.SetActive(true); }
        public bool IsOpen() => _container != null && _container.activeSelf;

        // Host call: makes each app class of the registered mods that this world doesn't have yet; its screen starts closed.
        public static void CreateAllForHost()
        {
            var seen = new HashSet<System.Reflection.Assembly>();
            foreach (var mod in MelonMod.RegisteredMelons)
            {
                if (!seen.Add(mod.GetType().Assembly)) continue;
                foreach (var t in mod.GetType().Assembly.GetTypes())
                {
                    if (t.IsAbstract || !typeof(PhoneApp).IsAssignableFrom(t) || Created.Exists(a => a.GetType() == t)) continue;
                    var app = (PhoneApp)Activator.CreateInstance(t, true);
                    Created.Add(app);
                    app.OnCreated();
                    app._container = new GameObject(app.AppName);
                    app._container.AddComponent<RectTransform>();
                    app._container.SetActive(false);
                    app.Icon = app.IconSprite;
                    app.OnCreatedUI(app._container);
                }
            }
        }

        // Host call: the world is gone, and its apps with it.
        public static void DestroyAllForHost()
        {
            foreach (var app in Created)
            {
                app.OnDestroyed();
                if (app._container != null) UnityEngine.Object.Destroy(app._container);
            }
            Created.Clear();
        }
    }
}
