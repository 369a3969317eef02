// Stand-in for the game's remaining types: those the mod only names (typeof, GetComponent) and the
// declarations with the game's enums; the members of the others live in the area files beside this one.
using UnityEngine;

public partial class ZDO {}
public partial struct ZDOID {}
public partial class ZDOMan {}
public partial class ZNet : MonoBehaviour {}
public partial class ZNetPeer {}
public partial class ZNetView : MonoBehaviour {}
public partial class ZNetScene : MonoBehaviour {}
public partial class ZRoutedRpc {}
public partial class ZSyncTransform : MonoBehaviour {}
public partial class ZoneSystem : MonoBehaviour { public partial struct SectorIndex {} }
public partial class WorldGenerator {}
public partial class Heightmap : MonoBehaviour { public enum Biome { None, Meadows, BlackForest, Plains, Ocean } }
public static partial class Utils {}
public static partial class ZDOVars {}
public partial class Game : MonoBehaviour {}
public partial class Character : MonoBehaviour {}
public partial class Humanoid : Character {}
public partial class Player : Humanoid {}
public partial class Leviathan : MonoBehaviour {}
public partial class Smelter : MonoBehaviour {}
public partial class Plant : MonoBehaviour { public enum Status { Healthy, NotEnoughSpace, WrongBiome, NoAttachPiece, TooWet, NoAttachPosition, NotCultivated } }
public partial class ItemDrop : MonoBehaviour { public partial class ItemData { public partial class SharedData {} public enum ItemType { None, Material, Consumable, OneHandedWeapon, TwoHandedWeapon, Bow, Shield, Helmet, Chest, Legs, Shoulder, Utility, Tool, Torch } } }
public partial class WearNTear : MonoBehaviour {}
public partial class Piece : MonoBehaviour {}
public partial class TerrainModifier : MonoBehaviour { public enum PaintType { Dirt, Cultivate, Paved, Reset, ClearVegetation } }
public partial class TerrainOp : MonoBehaviour {}
public partial class Hud : MonoBehaviour {}
public partial class Minimap : MonoBehaviour { public partial class PinData {} public enum PinType { None, Icon3 } }
public partial class EffectList {}
public partial interface Hoverable {}
public partial class HitData {}
/// <summary>
/// Only three of the game's destructible kinds are declared here; the game's enum also has a kind
/// for characters, which this one lacks.
/// </summary>
public enum DestructibleType { None, Default, Tree }
public partial class Chat : MonoBehaviour {}
public partial class ClutterSystem : MonoBehaviour {}
public partial class EffectArea : MonoBehaviour {}
public partial class GameCamera : MonoBehaviour {}
public partial class InventoryGui : MonoBehaviour {}
public partial class Localization {}
public partial class Menu : MonoBehaviour {}
public partial class MessageHud : MonoBehaviour {}
public partial class ObjectDB : MonoBehaviour {}
public partial class ShieldGenerator : MonoBehaviour {}
public partial class TextInput : MonoBehaviour {}
public partial class UnifiedPopup : MonoBehaviour {}
public partial class Aoe : MonoBehaviour {}
public partial class Container : MonoBehaviour {}
public partial class CookingStation : MonoBehaviour {}
public partial class CraftingStation : MonoBehaviour {}
public partial class Destructible : MonoBehaviour {}
public partial class Fireplace : MonoBehaviour {}
public partial class Fish : MonoBehaviour {}
public partial class Floating : MonoBehaviour {}
public partial class InstanceRenderer : MonoBehaviour {}
public partial class Inventory {}
public partial class LodFadeInOut : MonoBehaviour {}
public partial class Pickable : MonoBehaviour {}
public delegate void PopupButtonCallback(); public partial class Projectile : MonoBehaviour {}
public partial class Ship : MonoBehaviour {}
public partial class SnapToGround : MonoBehaviour {}
public partial class SpawnArea : MonoBehaviour {}
public partial class StaticPhysics : MonoBehaviour {}
public partial class Tameable : MonoBehaviour {}
public partial class TeleportWorld : MonoBehaviour {}
public partial class Vagon : MonoBehaviour {}
public partial class YesNoPopup {}
public partial class ZSFX : MonoBehaviour {}
public partial class CamShaker : MonoBehaviour {}
public partial class Terminal : MonoBehaviour {}
public partial class Console : Terminal {}
public partial class ConfigurationManagerAttributes { public bool? IsAdminOnly; }
