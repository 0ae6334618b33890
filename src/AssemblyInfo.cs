using MelonLoader;

// The loader loads a mod only through its MelonInfo: the mod class, its name, version and author.
[assembly: MelonInfo(typeof(PriviRo.ShowroomMod), "JJ's Luxury Autos", "1.0.0", "PriviRo")]
