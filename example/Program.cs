/*
 * Plays the mod loader and the game. It finds the mod through its MelonInfo attribute,
 * initializes it, then visits each map named on the command line, stepping frames until nothing
 * is pending, and prints what the mod did there. An argument Key=value changes that setting
 * between visits, as a settings menu in the game would. With --guest the local player is a guest,
 * who waits five seconds in the park before the host's event arrives, twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MelonLoader;
using RumbleModdingAPI.RMAPI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Il2CppRUMBLE.Managers;
using Il2CppRUMBLE.Players.Subsystems;
using Il2CppRUMBLE.Utilities;
using Photon = Il2CppPhoton.Realtime;

namespace Example
{
    static class Program
    {
        static void Main(string[] args)
        {
            // A list so the --guest flag can be taken out; what is left is visited in order, maps
            // and Key=value settings alike.
            var maps = args.ToList();
            // Remove gives true when the flag was there, so the player is host unless --guest is
            // given; only its first occurrence is taken out.
            Photon.Room.isHost = !maps.Remove("--guest");
            var info = Assembly.Load("RealScenery").GetCustomAttribute<MelonInfoAttribute>();
            // Creates the class named by the attribute's type argument, which needs a public
            // parameterless constructor.
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            Console.WriteLine($"Loaded mod {info.Name} {info.Version}");
            // Subscribed before the mod initializes, so on each load this handler runs ahead of
            // any handler the mod adds, and it lists the kept roots as they were before the mod
            // reacted to that map.
            Actions.onMapInitialized += (map) => Console.WriteLine($"Scene {map} loaded; kept: {string.Join(", ", Engine.dontDestroyOnLoad.Select(o => o.name))}");
            mod.OnLateInitializeMelon();

            foreach (string map in maps)
            {
                if (map.Contains('='))
                {
                    string[] setting = map.Split('=');
                    // The entry is looked up in the category named after the mod, so
                    // LoadOtherMapModels=false turns that entry off before the next map;
                    // bool.Parse throws on anything but true or false.
                    MelonPreferences.GetEntry<bool>(info.Name, setting[0]).Value = bool.Parse(setting[1]);
                    continue;
                }
                // Only queues the load; the scene is filled and the map event fires on the next
                // Engine.Step.
                SceneManager.LoadScene(map);
                if (map == "Park" && !Photon.Room.isHost)
                {
                    // Five seconds at ten frames per second is 50 steps; the first performs the
                    // queued load, and the rest let the guest's wait run before the first report.
                    for (int i = 0; i < 5 * Engine.framesPerSecond; i++) Engine.Step();
                    Print(map);
                    var hostEvent = new List<Il2CppSystem.Object> { (Il2CppSystem.String)"true" };
                    // Delivered twice with the same content, so the second report shows whether
                    // the mod acts on it only once.
                    Photon.Room.Deliver(hostEvent);
                    Photon.Room.Deliver(hostEvent);
                }
                // Steps at least once so coroutines started by the delivered event get a frame,
                // then keeps stepping until no load is pending and no coroutine waits.
                do Engine.Step(); while (Engine.Busy);
                Print(map);
            }
        }

        static void Print(string map)
        {
            Console.WriteLine($"In {map}:");
            // Only roots marked to survive loads are listed, not their children.
            foreach (GameObject kept in Engine.dontDestroyOnLoad)
            {
                // Indices, not names, of the direct children on layer 9: [2] means only the third
                // child is.
                var layer9 = Enumerable.Range(0, kept.transform.childCount).Where(i => kept.transform.GetChild(i).gameObject.layer == 9);
                Console.WriteLine($"  kept {kept.name} active {kept.activeSelf} at {kept.transform.position} turned {kept.transform.rotation} layer-9 children [{string.Join(", ", layer9)}]");
            }
            // Any map other than Gym looks for the park's vista, so a visit to Map0 or Map1 finds
            // none and skips this block.
            GameObject vista = GameObject.Find(map == "Gym" ? "GYMVista" : "ParkVIsta");
            if (vista != null)
            {
                var colliders = vista.GetComponents<MeshCollider>();
                Console.WriteLine($"  vista layer {vista.layer}, colliders {colliders.Length} with vertices [{string.Join(", ", colliders.Select(c => c.sharedMesh.vertexCount))}], materials [{string.Join(", ", vista.GetComponent<Renderer>().materials.Select(m => m.name))}]");
                // Both the gym's and the park's leaf trees name their boundaries ...GYM, so the
                // same lookup serves the park.
                Console.WriteLine($"  bounds {GameObject.Find("SceneBoundaryPlayerGYM").transform.localScale} {GameObject.Find("SceneBoundaryStructuresGYM").transform.localScale}");
            }
            GameObject slab = GameObject.Find("NotificationSlabOther");
            if (slab != null) Console.WriteLine($"  notification slab active {slab.activeSelf}");
            // The tablet's cameras are disabled, so allCameras leaves them out; they are appended
            // so their far clip shows too, and the head camera plus these three give four values.
            var tablet = Singleton<PlayerManager>.instance.localPlayer.Controller.GetComponentInChildren<PlayerLIV>().LckTablet;
            var cameras = Camera.allCameras.Concat(new[] { tablet.selfieCamera._camera, tablet.thirdPersonCamera._camera, tablet.firstPersonCamera._camera });
            Console.WriteLine($"  far clip [{string.Join(", ", cameras.Select(c => c.farClipPlane))}]");
            // Counts over all live objects, kept ones included.
            Console.WriteLine($"  kill cubes {Engine.objects.Count(o => o.name == "Cube" && o.layer == 9 && o.GetComponent<Renderer>() == null)}");
            // The log and cache are never cleared, so each report shows everything raised since
            // the program started.
            foreach (string line in Photon.Room.log) Console.WriteLine($"  room: {line}");
            Console.WriteLine($"  room cache {Photon.Room.cache.Count}");
        }
    }
}
