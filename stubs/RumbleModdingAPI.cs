/*
 * Stand-in for the modding API (RumbleModdingAPI.RMAPI): the map event, the host check, bundle
 * loading, the mods' base class with room events, and the tree of the maps' objects, each leaf
 * finding its object in the loaded scene by the leaf's name.
 */
using System;
using System.Collections.Generic;
using Il2CppExitGames.Client.Photon;
using Il2CppPhoton.Realtime;
using MelonLoader;
using UnityEngine;

namespace RumbleModdingAPI.RMAPI
{
    public static class Actions
    {
        public static Action<string> onMapInitialized;
    }

    public static class Calls
    {
        public static class Players
        {
            public static bool IsHost() => Room.isHost;
        }
    }

    public static class AssetBundles
    {
        public static AssetBundle LoadAssetBundleFromFile(string path) => AssetBundle.LoadFromFile(path);
    }

    public class Leaf<T>
    {
        public static GameObject GetGameObject() => GameObject.Find(typeof(T).Name);
    }

    public static class GameObjects
    {
        public static class Gym
        {
            public static class INTERACTABLES
            {
                public static class Notifications { public class NotificationSlabOther : Leaf<NotificationSlabOther> { } }
            }

            public static class SCENE
            {
                public class GYMVista : Leaf<GYMVista> { }
                public class GYMCollission : Leaf<GYMCollission> { }
                public class GYM : Leaf<GYM> { }
                public class GYMMoss : Leaf<GYMMoss> { }
            }

            public static class LOGIC
            {
                public static class Bounds
                {
                    public class SceneBoundaryPlayerGYM : Leaf<SceneBoundaryPlayerGYM> { }
                    public class SceneBoundaryStructuresGYM : Leaf<SceneBoundaryStructuresGYM> { }
                }
            }
        }

        public static class Park
        {
            public static class SCENE
            {
                public class ParkVIsta : Leaf<ParkVIsta> { }
                public class PARK : Leaf<PARK> { }
                public class PARKCollission : Leaf<PARKCollission> { }
            }

            public static class LOGIC
            {
                public static class Bounds
                {
                    public class SceneBoundaryPlayerGYM : Leaf<SceneBoundaryPlayerGYM> { }
                    public class SceneBoundaryStructuresGYM : Leaf<SceneBoundaryStructuresGYM> { }
                }
            }
        }

        public static class Map0
        {
            public static class Scene
            {
                public class Map0 : Leaf<Map0> { }
                public class Map0Collission : Leaf<Map0Collission> { }
                public class Map0Leaves : Leaf<Map0Leaves> { }
            }
        }

        public static class Map1
        {
            public static class Scene
            {
                public class MAP1 : Leaf<MAP1> { }
                public class MAP1Collission : Leaf<MAP1Collission> { }
            }
        }
    }
}

namespace RumbleModdingAPI.RMAPI.Utilities
{
    public class RumbleMod : MelonMod
    {
        public virtual void OnEvent(List<Il2CppSystem.Object> data) { }
        public void RegisterEvents() => Room.Register(this);
        public void RaiseEvent(List<Il2CppSystem.Object> content, RaiseEventOptions options, SendOptions sendOptions) => Room.Raise(content, options, sendOptions);
    }
}
