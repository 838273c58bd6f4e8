/*
 * Blends distant scenery into the gym and park maps and can copy the other arenas into view around
 * them. The map-initialized handler drives everything: on the first gym visit with other maps
 * enabled, a coroutine loads each arena scene in turn, keeps inactive copies of its models across
 * scene loads, then reloads the gym. While the loading flag is set, the hide and blend steps are
 * skipped. On later gym visits and in the park, the stored copies are switched on and moved to
 * fixed poses. In the park, only the host starts the setup and then raises a cached Photon event
 * so guests run the same coroutine.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using RumbleModdingAPI.RMAPI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Il2CppRUMBLE.Managers;
using Il2CppRUMBLE.Utilities;
using Photon = Il2CppPhoton.Realtime;
using Il2CppExitGames.Client.Photon;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Actions = RumbleModdingAPI.RMAPI.Actions;
using System.Collections;

namespace RealScenery
{
    /// <summary>
    /// Every field is static, so scenery copies and flags persist for the whole session and are
    /// shared by all handlers and coroutines here.
    /// </summary>
    public class Main : RumbleModdingAPI.RMAPI.Utilities.RumbleMod
    {
        /// <summary>
        /// Copies of gym objects, shown only in the park; each is null until
        /// GetSceneryFromAllScenes has run.
        /// </summary>
        static private GameObject gymCollision;
        static private GameObject gym;
        static private GameObject gymMoss;

        /// <summary>
        /// Ring arena copies, placed in both gym and park.
        /// </summary>
        static private GameObject ring;
        static private GameObject ringCollision;
        static private GameObject ringLeaves;

        static private GameObject pit;
        static private GameObject pitCollision;

        static private GameObject park;
        static private GameObject parkCollision;
        /// <summary>
        /// Set once the park setup has started for the current map visit, so DoPark runs at most
        /// once per visit; the map handler clears it on every map change.
        /// </summary>
        static public bool alreadyEnabled = false;

        /// <summary>
        /// Becomes true as soon as the scenery load starts, so a second gym visit places the stored
        /// copies instead of loading scenes again.
        /// </summary>
        static private bool alreadyLoadedScenery = false;
        /// <summary>
        /// True from the start of the scene-by-scene load until the gym is initialized again; it
        /// stops the hide step, the park blend and the gym blend from running on the intermediate
        /// scenes.
        /// </summary>
        static private bool loadingSceneryIntoDDOL = false;
        static private GameObject loadingBox;

        /// <summary>
        /// Remembers the last initialized map so that a repeated event for the same map is ignored.
        /// </summary>
        static private string lastMap = "";

        //Preferences
        static MelonPreferences_Category PreferencesCategory;
        /// <summary>
        /// Both settings default to true and are read on each use, so a changed value applies from
        /// the next map load.
        /// </summary>
        static MelonPreferences_Entry<bool> ShouldLoadOtherMaps;
        static MelonPreferences_Entry<bool> ShouldUseNoise;

        /// <summary>
        /// Loaded from disk on the first ApplyNoiseTexture call and reused afterwards.
        /// </summary>
        static AssetBundle Assets;

        public override void OnLateInitializeMelon()
        {
            LoadPreferences();

            //Map changed into gym
            Actions.onMapInitialized += (map) =>
            {
                // Resetting alreadyEnabled here lets the park setup run again on the next park
                // visit.
                if (map == lastMap) { return; }
                lastMap = map;
                alreadyEnabled = false;

                //Disable any scenery from other maps if it's already been loaded to be loaded again later
                if (!loadingSceneryIntoDDOL && alreadyLoadedScenery)
                {
                    // The copies are DontDestroyOnLoad objects, so they would stay visible in
                    // every map unless hidden here; each placement method turns its own copies
                    // back on.
                    DissableAllScenery();
                }

                if (map == "Gym")
                {
                    // When this branch runs because the scenery load finished, the flag is cleared
                    // before placement, so the blend block below also runs on this pass.
                    RegisterEvents();

                    //Set this to false after loading scenery since the game fully resets now
                    if (loadingSceneryIntoDDOL)
                    {
                        loadingSceneryIntoDDOL = false;
                        //Notification area gets soft locked from some bs, whatever
                        GameObjects.Gym.INTERACTABLES.Notifications.NotificationSlabOther.GetGameObject().SetActive(false);
                    }

                    //Bring it all good back
                    if (ShouldLoadOtherMaps.Value) PlaceOtherMapsInGym();


                    //Only blend into the environment when it's the original scene (cause this also gets called after loading other scenes and the gym vista is good to go by then)
                    if (!loadingSceneryIntoDDOL)
                    {
                        GameObject vista = GameObjects.Gym.SCENE.GYMVista.GetGameObject();
                        AddCollider(vista);
                        // On the first gym visit with other maps enabled, PlaceOtherMapsInGym has
                        // just set the loading flag, so this block is skipped. It runs after the
                        // coroutine reloads the gym.
                        if (ShouldUseNoise.Value) ApplyNoiseTexture(vista);
                        ChangeCameraClipPlane();
                        RemoveGymKillBox();
                    }

                }
                else if (map == "Park" && !loadingSceneryIntoDDOL) //Only blend if we're not loading scenery since that's where the other scenery gets replaced and where we don't wanna blend again
                {
                    // Only the host starts the park setup here; guests wait for the event handled
                    // in OnEvent.
                    if (Calls.Players.IsHost())
                    {
                        MelonCoroutines.Start(DoPark());
                        // Raised after the coroutine has started; DoPark itself waits three
                        // seconds before changing anything.
                        SendEnable();
                        alreadyEnabled = true;
                    }
                    else
                    {
                    }
                }
            };
        }

        void PlaceOtherMapsInGym()
        {
            //If we haven't loaded in any other scenery yet
            if (!alreadyLoadedScenery)
            {
                //Loading new scenery
                alreadyLoadedScenery = true;
                // Set before the coroutine starts so the scene loads it triggers skip the hide and
                // blend steps.
                loadingSceneryIntoDDOL = true;
                MelonCoroutines.Start(GetSceneryFromAllScenes());
            }
            //If we already loaded in other scenery
            else
            {
                // Each call re-enables and repositions its stored copies; the pit call also
                // creates a new invisible kill-box cube each time.
                PlaceRingInGym();
                PlacePitInGym();
                PlaceParkInGym();
            }
        }

        void LoadPreferences()
        {
            PreferencesCategory = MelonPreferences.CreateCategory("RealScenery");
            // The entries are stored in this file rather than the shared preferences file.
            PreferencesCategory.SetFilePath("UserData/RealScenery/config.cfg");
            ShouldLoadOtherMaps = PreferencesCategory.CreateEntry<bool>("LoadOtherMapModels", true);
            ShouldUseNoise = PreferencesCategory.CreateEntry<bool>("UseNoiseShader", true);
        }

        public override void OnEvent(List<Il2CppSystem.Object> data)
        {
            // A guest that already ran the setup this visit ignores repeated events. The event
            // payload is never read.
            if (alreadyEnabled) return;
            MelonCoroutines.Start(DoPark());
            alreadyEnabled = true;
        }

        void SendEnable()
        {
            List<Il2CppSystem.Object> content = new List<Il2CppSystem.Object>();

            string awake = "true";
            content.Add((Il2CppSystem.String)awake);

            // AddToRoomCache keeps the event in the room, so players who join later also receive
            // it. Others excludes the host, which already started DoPark itself.
            Photon.RaiseEventOptions raiseEventOptions = new Photon.RaiseEventOptions() { Receivers = Photon.ReceiverGroup.Others, CachingOption = Photon.EventCaching.AddToRoomCache };
            RaiseEvent(content, raiseEventOptions, SendOptions.SendReliable);
        }

        IEnumerator DoPark()
        {
            // Park objects are looked up only after this delay. The placement below uses the
            // stored copies, so it is skipped until a gym visit has loaded them.
            yield return new WaitForSeconds(3);
            GameObject vista = GameObjects.Park.SCENE.ParkVIsta.GetGameObject();
            AddCollider(vista);
            if (ShouldUseNoise.Value) ApplyNoiseTexture(vista);
            RemoveParkKillBox();
            ChangeCameraClipPlane();
            if (ShouldLoadOtherMaps.Value && alreadyLoadedScenery)
            {
                PlaceGymInPark();
                PlacePitInPark();
                PlaceRingInPark();
            }
        }

        void RemoveGymKillBox()
        {
            GameObject sceneBoundaryPlayerGYM = GameObjects.Gym.LOGIC.Bounds.SceneBoundaryPlayerGYM.GetGameObject();
            GameObject sceneBoundaryStructuresGYM = GameObjects.Gym.LOGIC.Bounds.SceneBoundaryStructuresGYM.GetGameObject();
            // Boundaries are enlarged rather than removed, so players and structures stay inside
            // them even far from the arena.
            sceneBoundaryPlayerGYM.transform.localScale = new Vector3(10000, 10000, 10000);
            sceneBoundaryStructuresGYM.transform.localScale = new Vector3(10000, 10000, 10000);
        }

        void RemoveParkKillBox()
        {
            GameObject sceneBoundaryPlayerGYM = GameObjects.Park.LOGIC.Bounds.SceneBoundaryPlayerGYM.GetGameObject();
            GameObject sceneBoundaryStructuresGYM = GameObjects.Park.LOGIC.Bounds.SceneBoundaryStructuresGYM.GetGameObject();
            sceneBoundaryPlayerGYM.transform.localScale = new Vector3(10000, 10000, 10000);
            sceneBoundaryStructuresGYM.transform.localScale = new Vector3(10000, 10000, 10000);
        }

        /// <summary>
        /// Applies to every camera active at the moment of the call and to the three LCK tablet
        /// cameras of the local player, so the distant scenery is drawn out to 10000 units.
        /// </summary>
        void ChangeCameraClipPlane()
        {
            //Increase clip plane
            foreach (Camera camera in Camera.allCameras)
            {
                camera.farClipPlane = 10000;
            }
            var liv = Singleton<PlayerManager>.instance.localPlayer.Controller.GetComponentInChildren<Il2CppRUMBLE.Players.Subsystems.PlayerLIV>();
            liv.LckTablet.selfieCamera._camera.farClipPlane = 10000;
            liv.LckTablet.thirdPersonCamera._camera.farClipPlane = 10000;
            liv.LckTablet.firstPersonCamera._camera.farClipPlane = 10000;
        }

        void AddCollider(GameObject scenery)
        {
            // The layer number is reused for every collision object this mod adds.
            scenery.layer = 9;

            var meshFilter = scenery.GetComponent<MeshFilter>();
            // MeshFilter.mesh gives this object its own mesh instance; the collider receives a
            // copy rebuilt from GPU buffers rather than that mesh.
            Mesh originalMesh = meshFilter.mesh;
            Mesh readableMesh = MakeReadableMeshCopy(originalMesh);

            var meshCollider = scenery.AddComponent<MeshCollider>();
            meshCollider.sharedMesh = readableMesh;
        }

        GameObject LoadingSide()
        {
            // One face of the loading box: a unit cube with a black unlit material.
            GameObject LoadingSide = GameObject.CreatePrimitive(PrimitiveType.Cube);
            LoadingSide.GetComponent<Renderer>().material.shader = Shader.Find("Universal Render Pipeline/Unlit");
            LoadingSide.GetComponent<Renderer>().material.color = new Color(0f, 0f, 0f);
            return LoadingSide;
        }

        /// <summary>
        /// Builds a hollow black box that hides the view while scenes load. Faces sit at ±1 on each
        /// axis under a parent scaled to (3, 2, 3). For example, the top face ends up at y = 2 with
        /// height 2 and spans y 1..3, so the inside is x −1.5..1.5, y −1..1, z −1.5..1.5 before the
        /// box is moved.
        /// </summary>
        void CreateLoadingBox()
        {
            loadingBox = new GameObject();
            GameObject top = LoadingSide();
            top.transform.parent = loadingBox.transform;
            top.transform.position = new Vector3(0f, 1f, 0f);

            GameObject bottom = LoadingSide();
            bottom.transform.parent = loadingBox.transform;
            bottom.transform.position = new Vector3(0f, -1f, 0f);

            GameObject front = LoadingSide();
            front.transform.parent = loadingBox.transform;
            front.transform.position = new Vector3(0f, 0f, 1f);

            GameObject back = LoadingSide();
            back.transform.parent = loadingBox.transform;
            back.transform.position = new Vector3(0f, 0f, -1f);

            GameObject right = LoadingSide();
            right.transform.parent = loadingBox.transform;
            right.transform.position = new Vector3(1f, 0f, 0f);

            GameObject left = LoadingSide();
            left.transform.parent = loadingBox.transform;
            left.transform.position = new Vector3(-1f, 0f, 0f);

            loadingBox.transform.localScale = new Vector3(3f, 2f, 3f);
            GameObject.DontDestroyOnLoad(loadingBox);
        }

        /// <summary>
        /// Rebuilds a mesh by copying raw bytes out of its GPU vertex and index buffers, which
        /// works even when the mesh's CPU data can't be read.
        /// </summary>
        static public Mesh MakeReadableMeshCopy(Mesh nonReadableMesh)
        {
            Mesh meshCopy = new Mesh();
            meshCopy.indexFormat = nonReadableMesh.indexFormat;

            // Handle vertices
            GraphicsBuffer verticesBuffer = nonReadableMesh.GetVertexBuffer(0);
            // Buffer size in bytes is stride times count, for example 5000 vertices with a stride
            // of 32 give 160000 bytes. Only vertex stream 0 is read.
            int totalSize = verticesBuffer.stride * verticesBuffer.count;
            var data = new Il2CppStructArray<byte>(totalSize);
            verticesBuffer.GetData(data.Cast<Il2CppSystem.Array>());
            // Using the source's vertex count and attribute layout makes the copied bytes line up
            // with the same format.
            meshCopy.SetVertexBufferParams(nonReadableMesh.vertexCount, nonReadableMesh.GetVertexAttributes());
            meshCopy.SetVertexBufferData(data, 0, 0, totalSize);
            // Buffers returned by GetVertexBuffer and GetIndexBuffer must be released by the
            // caller.
            verticesBuffer.Release();

            // Handle triangles
            meshCopy.subMeshCount = nonReadableMesh.subMeshCount;
            GraphicsBuffer indexesBuffer = nonReadableMesh.GetIndexBuffer();
            int tot = indexesBuffer.stride * indexesBuffer.count;
            var indexesData = new Il2CppStructArray<byte>(tot);
            indexesBuffer.GetData(indexesData.Cast<Il2CppSystem.Array>());
            // The index format matches the source, so 16-bit or 32-bit indices are copied
            // unchanged.
            meshCopy.SetIndexBufferParams(indexesBuffer.count, nonReadableMesh.indexFormat);
            meshCopy.SetIndexBufferData(indexesData, 0, 0, tot);
            indexesBuffer.Release();

            // Restore submesh structure
            uint indexStart = 0;
            // Submeshes are assumed to sit back to back in the index buffer. With counts 300 and
            // 120, submesh 0 covers indices 0..299 and submesh 1 starts at 300.
            for (int i = 0; i < meshCopy.subMeshCount; i++)
            {
                uint indexCount = nonReadableMesh.GetIndexCount(i);
                meshCopy.SetSubMesh(i, new UnityEngine.Rendering.SubMeshDescriptor((int)indexStart, (int)indexCount));
                indexStart += indexCount;
            }

            // Normals are recomputed from the geometry rather than taken from the copied vertex
            // data.
            meshCopy.RecalculateNormals();
            meshCopy.RecalculateBounds();

            return meshCopy;
        }

        /// <summary>
        /// Each arena is loaded, waited on until done, and its objects are copied. Copies are
        /// deactivated and marked DontDestroyOnLoad so they survive the next load. Ending on the
        /// gym returns the player to the gym.
        /// </summary>
        IEnumerator GetSceneryFromAllScenes()
        {
            CreateLoadingBox();
            // The box is itself DontDestroyOnLoad, so it stays in place through every scene load
            // until it is destroyed at the end.
            loadingBox.transform.position = new Vector3(0f, 2f, 0f);
            //Load Ring
            AsyncOperation ringLoad = SceneManager.LoadSceneAsync("Map0");
            while (!ringLoad.isDone)
            {
                yield return null;
            }
            ring = GameObject.Instantiate(GameObjects.Map0.Scene.Map0.GetGameObject());
            ring.SetActive(false);
            GameObject.DontDestroyOnLoad(ring);
            ringCollision = GameObject.Instantiate(GameObjects.Map0.Scene.Map0Collission.GetGameObject());
            ringCollision.SetActive(false);
            // Only the collision child at this index gets the mod's collision layer.
            ringCollision.transform.GetChild(2).gameObject.layer = 9;
            GameObject.DontDestroyOnLoad(ringCollision);
            ringLeaves = GameObject.Instantiate(GameObjects.Map0.Scene.Map0Leaves.GetGameObject());
            ringLeaves.SetActive(false);
            GameObject.DontDestroyOnLoad(ringLeaves);

            //Load Pit
            AsyncOperation pitLoad = SceneManager.LoadSceneAsync("Map1");
            while (!pitLoad.isDone)
            {
                yield return null;
            }
            pit = GameObject.Instantiate(GameObjects.Map1.Scene.MAP1.GetGameObject());
            pit.SetActive(false);
            GameObject.DontDestroyOnLoad(pit);
            pitCollision = GameObject.Instantiate(GameObjects.Map1.Scene.MAP1Collission.GetGameObject());
            pitCollision.SetActive(false);
            pitCollision.transform.GetChild(1).gameObject.layer = 9;
            GameObject.DontDestroyOnLoad(pitCollision);

            //Load Park
            AsyncOperation parkLoad = SceneManager.LoadSceneAsync("Park");
            while (!parkLoad.isDone)
            {
                yield return null;
            }
            park = GameObject.Instantiate(GameObjects.Park.SCENE.PARK.GetGameObject());
            park.SetActive(false);
            GameObject.DontDestroyOnLoad(park);
            parkCollision = GameObject.Instantiate(GameObjects.Park.SCENE.PARKCollission.GetGameObject());
            parkCollision.SetActive(false);
            GameObject.DontDestroyOnLoad(parkCollision);

            //Load the Gym
            SceneManager.LoadScene("Gym");
            // The gym is loaded synchronously, then one second passes before its objects are
            // looked up and copied.
            yield return new WaitForSeconds(1);
            gymCollision = GameObject.Instantiate(GameObjects.Gym.SCENE.GYMCollission.GetGameObject());
            gymCollision.SetActive(false);
            GameObject.DontDestroyOnLoad(gymCollision);
            gym = GameObject.Instantiate(GameObjects.Gym.SCENE.GYM.GetGameObject());
            gym.SetActive(false);
            GameObject.DontDestroyOnLoad(gym);
            gymMoss = GameObject.Instantiate(GameObjects.Gym.SCENE.GYMMoss.GetGameObject());
            gymMoss.SetActive(false);
            GameObject.DontDestroyOnLoad(gymMoss);

            GameObject.Destroy(loadingBox);
        }

        void PlaceRingInGym()
        {
            // Position and rotation are fixed world values. The visual copy and the collision copy
            // get the same pose so they stay aligned.
            Vector3 position = new Vector3(-594.87f, -208.8043f, -453.5485f);
            Quaternion rotation = Quaternion.Euler(0f, 16.7218f, 0f);

            ring.SetActive(true);
            ring.transform.position = position;
            ring.transform.rotation = rotation;

            ringCollision.SetActive(true);
            ringCollision.transform.position = position;
            ringCollision.transform.rotation = rotation;

            ringLeaves.SetActive(true);
            ringLeaves.transform.position = position;
            ringLeaves.transform.rotation = rotation;
        }

        void PlacePitInGym()
        {
            Vector3 position = new Vector3(150.3282f, 132.742f, -850.3828f);
            Quaternion rotation = Quaternion.Euler(358.7525f, 123.929f, 0);

            pit.SetActive(true);
            pit.transform.position = position;
            pit.transform.rotation = rotation;

            pitCollision.SetActive(true);
            pitCollision.transform.position = position;
            pitCollision.transform.rotation = rotation;

            //Add Pit collider/kill box
            GameObject killPit = GameObject.CreatePrimitive(PrimitiveType.Cube);
            GameObject.Destroy(killPit.GetComponent<Renderer>());
            killPit.layer = 9;
            killPit.transform.position = new Vector3(151.0964f, 150.2166f, -806.7091f);
            killPit.transform.localScale = new Vector3(30.2875f, 0.5f, 34.442f);
            killPit.transform.rotation = Quaternion.Euler(356.054f,351.0813f,0);
        }

        void PlaceParkInGym()
        {
            Vector3 position = new Vector3(453.8069f, -633.0633f, -507.6878f);
            Quaternion rotation = Quaternion.Euler(0f, 227.87f, 0f);

            park.SetActive(true);
            park.transform.position = position;
            park.transform.rotation = rotation;

            parkCollision.SetActive(true);
            parkCollision.transform.position = position;
            parkCollision.transform.rotation = rotation;
        }

        //---Vice Versa---

        void PlaceRingInPark()
        {
            Vector3 position = new Vector3(598.605f, 435.6898f, 835.7606f);
            Quaternion rotation = Quaternion.Euler(-0f, 143.6651f, 0f);

            ring.SetActive(true);
            ring.transform.position = position;
            ring.transform.rotation = rotation;

            ringCollision.SetActive(true);
            ringCollision.transform.position = position;
            ringCollision.transform.rotation = rotation;

            ringLeaves.SetActive(true);
            ringLeaves.transform.position = position;
            ringLeaves.transform.rotation = rotation;
        }

        void PlacePitInPark()
        {
            Vector3 position = new Vector3(-126.0535f, 775.9761f, 453.2735f);
            Quaternion rotation = Quaternion.Euler(-0f, 270.3223f, 0f);

            pit.SetActive(true);
            pit.transform.position = position;
            pit.transform.rotation = rotation;

            pitCollision.SetActive(true);
            pitCollision.transform.position = position;
            pitCollision.transform.rotation = rotation;

            //Add Pit collider/kill box
            GameObject killPit = GameObject.CreatePrimitive(PrimitiveType.Cube);
            GameObject.Destroy(killPit.GetComponent<Renderer>());
            killPit.layer = 9;
            killPit.transform.position = new Vector3(-103.23f, 793.7326f, 418f);
            killPit.transform.localScale = new Vector3(30.2875f, 0.5f, 34.442f);
            killPit.transform.rotation = Quaternion.Euler(353.3074f, 156.0481f, 0);
        }

        void PlaceGymInPark()
        {
            Vector3 position = new Vector3(636.7192f, 636.8054f, 102.7793f);
            Quaternion rotation = Quaternion.Euler(0f, 155.581f, 0f);

            gym.SetActive(true);
            gym.transform.position = position;
            gym.transform.rotation = rotation;

            gymCollision.SetActive(true);
            gymCollision.transform.position = position;
            gymCollision.transform.rotation = rotation;
            // The moss uses the same yaw but a 270 degree x rotation instead of zero.
            gymMoss.SetActive(true);
            gymMoss.transform.position = position;
            gymMoss.transform.rotation = Quaternion.Euler(270f, 155.581f, 0f);
        }

        /// <summary>
        /// Requires that every stored copy exists; the caller only runs it once the scenery load
        /// has started.
        /// </summary>
        void DissableAllScenery()
        {
            ring.SetActive(false);
            ringCollision.SetActive(false);
            ringLeaves.SetActive(false);

            pit.SetActive(false);
            pitCollision.SetActive(false);

            park.SetActive(false);
            parkCollision.SetActive(false);

            gym.SetActive(false);
            gymCollision.SetActive(false);
            gymMoss.SetActive(false);
        }

        void ApplyNoiseTexture(GameObject gameObject)
        {
            if (Assets == null) Assets = AssetBundles.LoadAssetBundleFromFile("UserData\\RealScenery\\assets\\noise");

            // The material is loaded from the bundle on every call, while the bundle itself is
            // loaded only once.
            Material noise = Assets.LoadAsset<Material>("Noise.mat");


            var renderer = gameObject.GetComponent<MeshRenderer>();
            var currentMaterial = renderer.material;

            var newMaterials = new Il2CppSystem.Collections.Generic.List<Material>();
            newMaterials.Add(currentMaterial);
            newMaterials.Add(noise);

            // The noise material is added as a second material next to the current one. Unity
            // draws any material beyond the submesh count over the last submesh, so on a
            // single-submesh vista the noise is layered on top.
            renderer.SetMaterials(newMaterials);
        }
    }
}
