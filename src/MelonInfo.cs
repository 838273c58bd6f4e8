// The mod's registration: the loader finds the mod's class through this attribute.
using MelonLoader;

[assembly: MelonInfo(typeof(RealScenery.Main), "RealScenery", "1.0.0", "RealScenery")]
