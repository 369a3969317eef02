// The engine's namespace for shader property kinds (read by the catalogue and dumps).
namespace UnityEngine.Rendering { public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int } }
