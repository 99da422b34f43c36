// Stand-in for the Unity engine (written from the project's callers, not from Unity's source):
// nothing is drawn. Lights, renderers, materials, cameras, textures and volumes keep what they are given.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LightType { Spot, Point = 2 }
    public enum LightShadows { None }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Clamp = 1 }
    public enum FilterMode { Bilinear = 1 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public LightShadows shadows { get; set; }
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public bool useColorTemperature { get; set; }
        public Rendering.LightUnit lightUnit { get; set; }
        public float luxAtDistance { get; set; } = 1f;
        public bool enableSpotReflector { get; set; }
        public float bounceIntensity { get; set; } = 1f;
        public int renderingLayerMask { get; set; } = 1;
    }

    public class Renderer : Component
    {
        Material _shared, _instance;
        MaterialPropertyBlock _block;

        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get => _instance ?? _shared;
            set { _shared = value; _instance = null; }
        }

        /// <summary>This renderer's own copy of its material, made on first use.</summary>
        public Material material
        {
            get => _instance ??= new Material(_shared ?? Material.Default);
            set => _instance = value;
        }

        public void GetPropertyBlock(MaterialPropertyBlock block) => block.CopyFrom(_block);

        public void SetPropertyBlock(MaterialPropertyBlock block)
        {
            _block ??= new MaterialPropertyBlock();
            _block.CopyFrom(block);
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        readonly Color[] _pixels;

        /// <summary>
        /// The format and mipChain arguments are ignored here, so no mip levels are made; Unity's
        /// constructor honours both.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color c) => _pixels[y * width + x] = c;
        /// <summary>
        /// Does nothing here, where Unity uploads the pixels set so far to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            lock (_ids)
            {
                if (!_ids.TryGetValue(name, out int id)) _ids[name] = id = _ids.Count + 1;
                return id;
            }
        }
    }

    public sealed class Material : Object
    {
        internal static readonly Material Default = new Material((Shader)null) { name = "Default-Material" };
        readonly HashSet<string> _keywords = new HashSet<string>();

        /// <summary>
        /// The shader is ignored and not kept, unlike Unity, where a material renders with the
        /// shader it is made from.
        /// </summary>
        public Material(Shader shader) { }

        /// <summary>
        /// Copies only name, colour and keywords; Unity's copy constructor takes the source's
        /// shader and all its properties.
        /// </summary>
        public Material(Material source)
        {
            name = source.name;
            color = source.color;
            _keywords.UnionWith(source._keywords);
        }

        public Color color { get; set; } = Color.white;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();

        public void SetColor(int nameID, Color value) => _colors[nameID] = value;

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            _colors.Clear();
            if (other == null) return;
            foreach (var kv in other._colors) _colors[kv.Key] = kv.Value;
        }
    }

    /// <summary>A perspective camera; screen points are pixels from the bottom-left corner.</summary>
    public sealed class Camera : Behaviour
    {
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;

        /// <summary>The first enabled camera of the scene.</summary>
        public static Camera main
        {
            // Returns the first enabled camera found, whatever its tag; Unity's main is the first
            // enabled camera tagged MainCamera.
            get
            {
                foreach (var c in FindObjectsByType<Camera>())
                    if (c.enabled) return c;
                return null;
            }
        }

        /// <summary>
        /// The vertical field of view is fixed at 60 degrees and the aspect comes from the whole
        /// screen, while Unity uses each camera's fieldOfView and pixel rectangle.
        /// </summary>
        float TanHalf => MathF.Tan(60f * 0.5f * Mathf.Deg2Rad);
        float Aspect => (float)Screen.width / Screen.height;

        public Ray ScreenPointToRay(Vector3 p)
        {
            float x = (p.x / Screen.width * 2f - 1f) * TanHalf * Aspect;
            float y = (p.y / Screen.height * 2f - 1f) * TanHalf;
            return new Ray(transform.position, transform.rotation * new Vector3(x, y, 1f));
        }

        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (world - transform.position);
            if (Mathf.Abs(local.z) < 1e-6f) local.z = 1e-6f;
            float x = local.x / local.z / (TanHalf * Aspect), y = local.y / local.z / TanHalf;
            return new Vector3((x + 1f) * 0.5f * Screen.width, (y + 1f) * 0.5f * Screen.height, local.z);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum LightUnit { Lumen }

    public class VolumeParameter<T>
    {
        public T value;
        public bool overrideState;

        public VolumeParameter(T value = default) { this.value = value; }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    public class VolumeComponent : Object
    {
        public bool active = true;
    }

    public sealed class VolumeProfile : Object
    {
        public readonly List<VolumeComponent> components = new List<VolumeComponent>();

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (var c in components)
                if (c is T t)
                {
                    component = t;
                    return true;
                }
            component = null;
            return false;
        }

        /// <summary>
        /// The overrides argument is ignored, so every parameter keeps overrideState false; Unity
        /// sets each parameter's overrideState to it.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            var c = Activator.CreateInstance<T>();
            components.Add(c);
            return c;
        }
    }

    public sealed class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public VolumeProfile profile = new VolumeProfile();
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum TonemappingMode { None, ACES = 2 }
    public enum LocalVolumetricFogFalloffMode { Linear }
    public enum LocalVolumetricFogBlendingMode { Additive = 1 }

    public sealed class Bloom : VolumeComponent
    {
        public readonly VolumeParameter<float> intensity = new VolumeParameter<float>();
        public readonly VolumeParameter<float> scatter = new VolumeParameter<float>(0.7f);
    }

    public sealed class Tonemapping : VolumeComponent
    {
        public readonly VolumeParameter<TonemappingMode> mode = new VolumeParameter<TonemappingMode>();
    }

    public sealed class ScreenSpaceReflection : VolumeComponent
    {
        public readonly VolumeParameter<bool> enabled = new VolumeParameter<bool>();
    }

    public sealed class Fog : VolumeComponent
    {
        public readonly VolumeParameter<float> meanFreePath = new VolumeParameter<float>(400f);
        public readonly VolumeParameter<float> anisotropy = new VolumeParameter<float>();
    }

    public struct LocalVolumetricFogArtistParameters
    {
        public Color albedo;
        public float meanFreePath, anisotropy;
        public Vector3 size, positiveFade, negativeFade, textureTiling;
        public LocalVolumetricFogFalloffMode falloffMode;
        public LocalVolumetricFogBlendingMode blendingMode;

        public LocalVolumetricFogArtistParameters(Color color, float meanFreePath, float anisotropy)
        {
            this = default;
            albedo = color;
            this.meanFreePath = meanFreePath;
            this.anisotropy = anisotropy;
            size = Vector3.one;
        }
    }

    public sealed class LocalVolumetricFog : MonoBehaviour
    {
        public LocalVolumetricFogArtistParameters parameters;
    }
}
