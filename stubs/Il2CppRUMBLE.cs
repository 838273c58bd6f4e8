/*
 * Stand-in for the game (Il2CppRUMBLE): the local player with its head and tablet cameras, made
 * once and kept across loads, and a placeholder for each object of a map that the API names,
 * made as the map loads.
 */
using System;
using System.Linq;
using Il2CppRUMBLE.Managers;
using Il2CppRUMBLE.Players;
using Il2CppRUMBLE.Players.Subsystems;
using Il2CppRUMBLE.Utilities;
using RumbleModdingAPI.RMAPI;
using UnityEngine;
using UnityEngine.Rendering;

namespace Il2CppRUMBLE
{
    public static class Game
    {
        internal static void Fill(string scene)
        {
            _ = Singleton<PlayerManager>.instance;
            foreach (Type leaf in Leaves(typeof(GameObjects).GetNestedType(scene)))
            {
                var placeholder = new GameObject(leaf.Name);
                placeholder.AddComponent<MeshFilter>().mesh = Quad();
                placeholder.AddComponent<MeshRenderer>().material = new Material { name = "Placeholder" };
                for (int i = 0; i < 3; i++) new GameObject($"Child{i}").transform.parent = placeholder.transform;
            }
        }

        static Type[] Leaves(Type branch) => branch == null ? Type.EmptyTypes :
            branch.GetNestedTypes().SelectMany(t => t.BaseType.IsGenericType ? new[] { t } : Leaves(t)).ToArray();

        static Mesh Quad()
        {
            var mesh = new Mesh();
            var vertices = new byte[48];
            Buffer.BlockCopy(new float[] { 0, 0, 0, 1, 0, 0, 0, 0, 1, 1, 0, 1 }, 0, vertices, 0, 48);
            mesh.SetVertexBufferParams(4, new VertexAttributeDescriptor(VertexAttribute.Position));
            mesh.SetVertexBufferData(vertices, 0, 0, 48);
            var indices = new byte[12];
            Buffer.BlockCopy(new ushort[] { 0, 2, 1, 1, 2, 3 }, 0, indices, 0, 12);
            mesh.SetIndexBufferParams(6, IndexFormat.UInt16);
            mesh.SetIndexBufferData(indices, 0, 0, 12);
            mesh.subMeshCount = 1;
            mesh.SetSubMesh(0, new SubMeshDescriptor(0, 6));
            return mesh;
        }
    }
}

namespace Il2CppRUMBLE.Utilities
{
    public class Singleton<T> where T : new()
    {
        public static T instance = new T();
    }
}

namespace Il2CppRUMBLE.Managers
{
    public class PlayerManager
    {
        public Player localPlayer = new Player();
    }
}

namespace Il2CppRUMBLE.Players
{
    public class Player
    {
        public PlayerController Controller;

        public Player()
        {
            var body = new GameObject("Player");
            GameObject.DontDestroyOnLoad(body);
            Controller = body.AddComponent<PlayerController>();
            var head = new GameObject("Head");
            head.transform.parent = body.transform;
            head.AddComponent<Camera>();
            var liv = new GameObject("LIV");
            liv.transform.parent = body.transform;
            liv.AddComponent<PlayerLIV>().LckTablet = new LckTablet { selfieCamera = new LckCamera(liv), thirdPersonCamera = new LckCamera(liv), firstPersonCamera = new LckCamera(liv) };
        }
    }

    public class PlayerController : Component { }
}

namespace Il2CppRUMBLE.Players.Subsystems
{
    public class PlayerLIV : Component
    {
        public LckTablet LckTablet;
    }

    public class LckTablet
    {
        public LckCamera selfieCamera, thirdPersonCamera, firstPersonCamera;
    }

    public class LckCamera
    {
        public Camera _camera;

        public LckCamera(GameObject holder)
        {
            _camera = holder.AddComponent<Camera>();
            _camera.enabled = false;
        }
    }
}
