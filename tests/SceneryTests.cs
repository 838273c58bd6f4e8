/*
 * One test for each thing the mod does. Each runs the built example as its own process, a fresh
 * game session since Main's fields are static, in a temporary game folder holding the noise bundle
 * and, where a setting is off, a config.cfg, and reads what it prints.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace RealScenery.Tests
{
    public class SceneryTests
    {
        /// <summary>
        /// Where the Map0 copies are expected in the gym and in the park, written as the stub's
        /// Vector3 and Quaternion ToString print them; several tests share these.
        /// </summary>
        const string ringInGym = "at (-594.87, -208.8043, -453.5485) turned (0, 16.7218, 0)";
        const string ringInPark = "at (598.605, 435.6898, 835.7606) turned (-0, 143.6651, 0)";

        /// <summary>
        /// The game folder of the latest Run, read back by tests that check files the run wrote;
        /// xUnit runs the tests of one class one at a time, so it is the current test's own folder.
        /// </summary>
        static string folder;

        /// <summary>
        /// Without a config the mod starts from its defaults; any config text is written as
        /// config.cfg before the run.
        /// </summary>
        static string Run(string config, params string[] args)
        {
            folder = Directory.CreateTempSubdirectory().FullName;
            string settings = Path.Combine(folder, "UserData", "RealScenery");
            Directory.CreateDirectory(Path.Combine(settings, "assets"));
            // An empty file is enough for the noise bundle, since the AssetBundle stub only checks
            // that the file exists.
            File.WriteAllBytes(Path.Combine(settings, "assets", "noise"), new byte[0]);
            if (config != null) File.WriteAllText(Path.Combine(settings, "config.cfg"), config);
            // The temporary folder is the working directory, so relative paths the run uses
            // resolve inside it.
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
            // The built example is expected next to the test assembly.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
            foreach (string arg in args) start.ArgumentList.Add(arg);
            using var process = Process.Start(start);
            string output = process.StandardOutput.ReadToEnd();
            string errors = process.StandardError.ReadToEnd();
            process.WaitForExit();
            // A nonzero exit fails the test with both streams as the message.
            Assert.True(process.ExitCode == 0, output + errors);
            return output;
        }

        /// <summary>
        /// What the example printed after each visit, in order.
        /// </summary>
        static string[] Visits(string output) => output.Split("\nIn ").Skip(1).ToArray();

        [Fact]
        public void LoadFindsTheModAndKeepsItsSettings()
        {
            // The config holds only one of the two settings.
            string output = Run("UseNoiseShader = false\n");
            Assert.StartsWith("Loaded mod RealScenery 1.0.0", output);
            string saved = File.ReadAllText(Path.Combine(folder, "UserData", "RealScenery", "config.cfg"));
            // The saved false survives, the missing LoadOtherMapModels is added at true, and the
            // file is rewritten with the category header and entries in creation order; \r is
            // dropped because WriteAllLines ends lines with the platform newline.
            Assert.Equal("[RealScenery]\nLoadOtherMapModels = true\nUseNoiseShader = false\n", saved.Replace("\r", ""));
        }

        [Fact]
        public void FirstGymVisitLoadsTheOtherArenasBehindTheLoadingBox()
        {
            string output = Run(null, "Gym");
            // Each line lists the kept roots when that scene's event fires, before the mod reacts,
            // and each load adds the copies taken from the scene before it: Map0's three, then
            // Map1's two, then the park's two.
            Assert.Contains("Scene Map0 loaded; kept: Player, New Game Object\n", output);
            Assert.Contains("Scene Map1 loaded; kept: Player, New Game Object, Map0(Clone), Map0Collission(Clone), Map0Leaves(Clone)\n", output);
            Assert.Contains("Scene Park loaded; kept: Player, New Game Object, Map0(Clone), Map0Collission(Clone), Map0Leaves(Clone), MAP1(Clone), MAP1Collission(Clone)\n", output);
            Assert.Contains("Scene Gym loaded; kept: Player, New Game Object, Map0(Clone), Map0Collission(Clone), Map0Leaves(Clone), MAP1(Clone), MAP1Collission(Clone), PARK(Clone), PARKCollission(Clone)\n", output);
            string gym = Visits(output).Single();
            // The New Game Object root kept during the loads is gone by the time of the report.
            Assert.DoesNotContain("New Game Object", gym);
            Assert.Contains($"kept Map0(Clone) active True {ringInGym}", gym);
            // Of Map0Collission's children, only the one at index 2 is on layer 9.
            Assert.Contains($"kept Map0Collission(Clone) active True {ringInGym} layer-9 children [2]", gym);
            Assert.Contains($"kept Map0Leaves(Clone) active True {ringInGym}", gym);
            Assert.Contains("kept MAP1Collission(Clone) active True at (150.3282, 132.742, -850.3828) turned (358.7525, 123.929, 0) layer-9 children [1]", gym);
            Assert.Contains("kept PARKCollission(Clone) active True at (453.8069, -633.0633, -507.6878) turned (0, 227.87, 0)", gym);
            // The gym's own moss copy is kept but switched off in the gym.
            Assert.Contains("kept GYMMoss(Clone) active False", gym);
            Assert.Contains("vista layer 9, colliders 1", gym);
            Assert.Contains("notification slab active False", gym);
            Assert.Contains("kill cubes 1", gym);
        }

        [Fact]
        public void LaterGymVisitPlacesTheKeptCopiesWithoutLoading()
        {
            string output = Run(null, "Gym", "Map0", "Gym", "Gym");
            string[] visits = Visits(output);
            // Gym, another map, then the gym twice more: a single Scene Park line shows the other
            // arenas are loaded only on the first gym visit.
            Assert.Single(output.Split("Scene Park loaded").Skip(1));
            // On Map0 no copy is switched on.
            Assert.DoesNotContain("(Clone) active True", visits[1]);
            Assert.Contains($"kept Map0Leaves(Clone) active True {ringInGym}", visits[2]);
            Assert.Contains("vista layer 9, colliders 1", visits[2]);
            Assert.Contains("kill cubes 1", visits[2]);
            // The repeated event for the gym is ignored.
            Assert.Contains("vista layer 0, colliders 0", visits[3]);
            Assert.Contains("kill cubes 0", visits[3]);
        }

        [Fact]
        public void BlendGivesTheVistaACollisionCopyNoiseAndFarView()
        {
            string gym = Visits(Run("LoadOtherMapModels = false\n", "Gym")).Single();
            // With the other arenas off only the blend shows: the vista's collider copy has the
            // stub quad's four vertices, and Noise.mat follows the placeholder material.
            Assert.Contains("vista layer 9, colliders 1 with vertices [4], materials [Placeholder, Noise.mat]", gym);
            Assert.Contains("bounds (10000, 10000, 10000) (10000, 10000, 10000)", gym);
            // Four far clips: the head camera and the tablet's three.
            Assert.Contains("far clip [10000, 10000, 10000, 10000]", gym);
        }

        [Fact]
        public void ParkAsHostRaisesTheEventAndPlacesTheOtherArenas()
        {
            // Index 1 is the park, the second visit.
            string park = Visits(Run(null, "Gym", "Park"))[1];
            // The host raises true to the others and caches it in the room, so the cache holds one
            // event.
            Assert.Contains("room: raised [true] to Others, AddToRoomCache, reliable True", park);
            Assert.Contains("room cache 1", park);
            Assert.Contains("vista layer 9, colliders 1", park);
            Assert.Contains($"kept Map0Leaves(Clone) active True {ringInPark}", park);
            Assert.Contains($"kept Map0Collission(Clone) active True {ringInPark}", park);
            Assert.Contains("kept MAP1(Clone) active True at (-126.0535, 775.9761, 453.2735) turned (-0, 270.3223, 0)", park);
            Assert.Contains("kept GYMMoss(Clone) active True at (636.7192, 636.8054, 102.7793) turned (270, 155.581, 0)", park);
            // The park's own copy is kept but switched off in the park.
            Assert.Contains("kept PARK(Clone) active False", park);
            Assert.Contains("kill cubes 1", park);

            // Other arenas switched on only after the gym visit: none are loaded yet, the park
            // is blended all the same.
            park = Visits(Run("LoadOtherMapModels = false\n", "Gym", "LoadOtherMapModels=true", "Park"))[1];
            Assert.Contains("vista layer 9, colliders 1", park);
            Assert.Contains("kill cubes 0", park);
        }

        [Fact]
        public void ParkAsGuestWaitsForTheHostsEventAndRunsOnce()
        {
            // The guest's park gives two reports: visits[1] after the five-second wait, before the
            // host's event, and visits[2] after the event arrived twice.
            string[] visits = Visits(Run(null, "--guest", "Gym", "Park"));
            Assert.Contains("vista layer 0, colliders 0", visits[1]);
            Assert.DoesNotContain("(Clone) active True", visits[1]);
            Assert.Contains("vista layer 9, colliders 1", visits[2]);
            Assert.Contains($"kept Map0Leaves(Clone) active True {ringInPark}", visits[2]);
            // One kill cube after two deliveries shows the event was acted on once.
            Assert.Contains("kill cubes 1", visits[2]);
            // A guest raises nothing.
            Assert.DoesNotContain("room: raised", visits[2]);
        }

        [Fact]
        public void SettingsTurnOffTheOtherArenasAndTheNoise()
        {
            string output = Run("LoadOtherMapModels = false\nUseNoiseShader = false\n", "Gym", "Park");
            // With the other arenas off no extra map is loaded and no copies are made.
            Assert.DoesNotContain("Scene Map0", output);
            Assert.DoesNotContain("(Clone)", output);
            // The trailing newline checks that the placeholder is the only material, with no noise
            // added.
            foreach (string visit in Visits(output)) Assert.Contains("vista layer 9, colliders 1 with vertices [4], materials [Placeholder]\n", visit);
        }

        [Fact]
        public void MakeReadableMeshCopyKeepsBuffersAndSubmeshes()
        {
            var source = new Mesh();
            // Position is three Float32 (12 bytes) and TexCoord0 two Float16 (4 bytes), a stride
            // of 16, so four vertices take 64 bytes.
            var attributes = new[] { new VertexAttributeDescriptor(VertexAttribute.Position), new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float16, 2) };
            source.SetVertexBufferParams(4, attributes);
            // Distinct byte values, so any misplaced byte changes the comparison.
            byte[] vertices = Enumerable.Range(0, 64).Select(i => (byte)i).ToArray();
            source.SetVertexBufferData(vertices, 0, 0, 64);
            // Nine UInt32 indices take 36 bytes; i * 7 tops out at 245, so no value wraps.
            source.SetIndexBufferParams(9, IndexFormat.UInt32);
            byte[] indices = Enumerable.Range(0, 36).Select(i => (byte)(i * 7)).ToArray();
            source.SetIndexBufferData(indices, 0, 0, 36);
            source.subMeshCount = 2;
            // Two submeshes, indices 0 to 5 and 6 to 8, together cover all nine.
            source.SetSubMesh(0, new SubMeshDescriptor(0, 6));
            source.SetSubMesh(1, new SubMeshDescriptor(6, 3));

            Mesh copy = Main.MakeReadableMeshCopy(source);

            Assert.Equal(4, copy.vertexCount);
            Assert.Equal(attributes, copy.GetVertexAttributes());
            Assert.Equal(vertices, Bytes(copy.GetVertexBuffer(0)));
            Assert.Equal(IndexFormat.UInt32, copy.indexFormat);
            Assert.Equal(indices, Bytes(copy.GetIndexBuffer()));
            Assert.Equal(new[] { new SubMeshDescriptor(0, 6), new SubMeshDescriptor(6, 3) }, new[] { copy.GetSubMesh(0), copy.GetSubMesh(1) });
        }

        /// <summary>
        /// Reads a buffer back whole: stride times count is its byte length, so 16 × 4 = 64 for the
        /// vertices and 4 × 9 = 36 for the indices.
        /// </summary>
        static byte[] Bytes(GraphicsBuffer buffer)
        {
            var data = new Il2CppStructArray<byte>(buffer.stride * buffer.count);
            buffer.GetData(data);
            return (byte[])data.values;
        }
    }
}
