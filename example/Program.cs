// Loads the structures of a BepInEx config folder (the argument, else example/config) and builds the first one.
using UnityEngine;

// The plugin reads its structure files from a SaveStructure folder under this path.
var world = new World(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "config"));
var menu = world.Menu();
Console.WriteLine("Hammer menu: " + string.Join(", ", menu.Select(p => p.m_name)));
var structure = menu.FirstOrDefault(p => p.m_name.StartsWith("Structure: "));
if (structure == null) return;
Console.WriteLine(structure.m_description);
world.Player.m_inventory["Wood"] = 5;
world.Player.m_inventory["Stone"] = 10;
// A unit quaternion whose y and w are both sin 45° = cos 45° = √0.5, so it turns a quarter turn,
// 90 degrees, about the y axis.
var quarterTurn = new Quaternion(0f, MathF.Sqrt(0.5f), 0f, MathF.Sqrt(0.5f));
world.Place(structure, new Vector3(20, 30, 0), quarterTurn);
foreach (var piece in UnityEngine.Object.FindObjectsOfType<Piece>()) Console.WriteLine($"  {Utils.GetPrefabName(piece.gameObject)} at {piece.transform.position}");
Console.WriteLine("Materials left: " + string.Join(", ", world.Player.m_inventory.Select(m => $"{m.Value} {m.Key}")));
world.Place(structure, new Vector3(20, 30, 8), quarterTurn);
// Destroying the loader object sends OnDestroy to the plugin, which removes its Harmony patches
// before the menu is listed again.
world.Unload();
Console.WriteLine("Hammer menu after unloading: " + string.Join(", ", world.Menu().Select(p => p.m_name)));
