/*
 * Builds each rig fixture's visible model from Unity primitive cubes and cylinders under
 * ctx.parent, choosing the shape from the fixture type's category. Each builder makes a root named
 * from the fixture, adds body parts in the body material and flat emissive lenses in the lens
 * material, makes a spot light through MakeLight, and wires a DmxLamp through Lamp, which it
 * returns. Moving heads also get a DmxMovingHead driving the yoke and head transforms. Fog
 * machines get a glow-only lamp and a DmxFogMachine with a nozzle point. MakeLight copies the
 * template light's settings and, when the HDRP type can be loaded, its extra light data.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Procedural stand-ins for every kind of stage kit, built from code alone. Each model
/// is built from primitives parented to one Root; the lamp and motion behaviours ride
/// on its root. The body uses the body material and only the lenses use the lens material.
/// </summary>
public static class FixtureModels
{
    /// <summary>
    /// Holds the inputs shared by every model built in a pass.
    /// </summary>
    public class Context
    {
        public Transform parent;
        public Material  body, lens;
        public Light     template;
        /// <summary>
        /// Every light made by MakeLight gets this as its intensity.
        /// </summary>
        public float     templateMaxIntensity = 8f;
    }

    public static DmxLamp Build(Context ctx, DmxRigData.Fixture f)
    {
        // The match is exact and case-sensitive, and a null or unknown category builds a par.
        switch (f.type.category)
        {
            case "Moving": return MovingHead(ctx, f);
            case "Strip":  return Bar(ctx, f);
            case "Effect": return Strobe(ctx, f);
            case "Fog":    return FogMachine(ctx, f);
            default:       return Par(ctx, f);
        }
    }

    static DmxLamp MovingHead(Context ctx, DmxRigData.Fixture f)
    {
        // Rotating 180 degrees about X flips the model, so the base is on top and the yoke and
        // head hang below it.
        var root = Root(ctx, f, Quaternion.Euler(180f, 0f, 0f));
        Box(ctx, "Base", root.transform,      new Vector3(0f, 0.045f, 0f), new Vector3(0.24f, 0.09f, 0.21f));
        Box(ctx, "Base top", root.transform,  new Vector3(0f, 0.093f, 0f), new Vector3(0.20f, 0.006f, 0.18f));
        // Yoke and head are empty pivots handed to DmxMovingHead, and every part under them turns
        // with them. The yoke pivot sits at 0.100, just above the base top, which ends at 0.096.
        var yoke = new GameObject("Yoke").transform;
        yoke.SetParent(root.transform, false);
        yoke.localPosition = new Vector3(0f, 0.100f, 0f);       // the column end
        Box(ctx, "Yoke plate", yoke, new Vector3(0f, 0.008f, 0f), new Vector3(0.20f, 0.016f, 0.075f));
        Box(ctx, "Yoke left",  yoke, new Vector3(-0.092f,  0.080f, 0f), new Vector3(0.016f, 0.150f, 0.070f));
        Box(ctx, "Yoke right", yoke, new Vector3( 0.092f,  0.080f, 0f), new Vector3(0.016f, 0.150f, 0.070f));
        Cyl(ctx, "Hub left",  yoke, new Vector3(-0.100f, 0.115f, 0f), new Vector3(0.05f, 0.006f, 0.05f), Quaternion.Euler(0f, 0f, 90f));
        Cyl(ctx, "Hub right", yoke, new Vector3( 0.100f, 0.115f, 0f), new Vector3(0.05f, 0.006f, 0.05f), Quaternion.Euler(0f, 0f, 90f));
        var head = new GameObject("Head").transform;
        head.SetParent(yoke, false);
        head.localPosition = new Vector3(0f, 0.115f, 0f);       // sits between the arms
        // This turns the head's +Z front, where the lenses and light sit, to point along the
        // yoke's +Y, which the root flip then points downward.
        head.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        Box(ctx, "Head body", head, new Vector3(0f, 0f, -0.010f), new Vector3(0.16f, 0.15f, 0.13f));
        Box(ctx, "Head back", head, new Vector3(0f, 0f, -0.085f), new Vector3(0.13f, 0.12f, 0.02f));
        Box(ctx, "Bezel", head, new Vector3(0f, 0f, 0.057f), new Vector3(0.15f, 0.14f, 0.006f));
        var lenses = new List<Renderer>();                      // 2x2 LED grid behind the emitter
        for (int i = 0; i < 4; i++)
        {
            // i = 0..3 gives (-0.034, -0.033), (0.034, -0.033), (-0.034, 0.033) and (0.034,
            // 0.033).
            float x = (i % 2 == 0 ? -1f : 1f) * 0.034f, y = (i < 2 ? -1f : 1f) * 0.033f;
            // z = 0.061 puts each disc just in front of the bezel face, which ends at 0.060.
            lenses.Add(Lens(ctx, $"LED {i + 1}", head, new Vector3(x, y, 0.061f), 0.052f));
        }
        // The light sits in front of the lenses, so they do not block it.
        var light = MakeLight(ctx, head, new Vector3(0f, 0f, 0.070f), f.type.beamAngle);
        var lamp  = Lamp(root, light, lenses);
        var mh = root.AddComponent<DmxMovingHead>();
        mh.lamp = lamp; mh.yoke = yoke; mh.head = head;
        return lamp;
    }

    static DmxLamp Par(Context ctx, DmxRigData.Fixture f)
    {
        // The front face is at local z of about 0, and the can reaches back along -Z.
        var root = Root(ctx, f, Quaternion.Euler(55f, 180f, 0f));
        var t = root.transform;
        // The primitive cylinder is 2 units tall, so a Y scale of 0.12 makes the can 0.24 long,
        // spanning z -0.25 to -0.01 once turned onto Z.
        Cyl(ctx, "Can", t, new Vector3(0f, 0f, -0.130f), new Vector3(0.20f, 0.12f, 0.20f), Quaternion.Euler(90f, 0f, 0f));
        Cyl(ctx, "Rim", t, new Vector3(0f, 0f, -0.012f), new Vector3(0.23f, 0.012f, 0.23f), Quaternion.Euler(90f, 0f, 0f));
        Cyl(ctx, "Back cap", t, new Vector3(0f, 0f, -0.255f), new Vector3(0.16f, 0.010f, 0.16f), Quaternion.Euler(90f, 0f, 0f));
        Box(ctx, "Bracket L", t, new Vector3(-0.125f, 0.070f, -0.130f), new Vector3(0.012f, 0.16f, 0.04f));
        Box(ctx, "Bracket R", t, new Vector3( 0.125f, 0.070f, -0.130f), new Vector3(0.012f, 0.16f, 0.04f));
        // Width 0.262 spans the side brackets at plus and minus 0.125, including their 0.012
        // thickness.
        Box(ctx, "Bracket top", t, new Vector3(0f, 0.150f, -0.130f), new Vector3(0.262f, 0.012f, 0.04f));
        var lens = Lens(ctx, "Lens", t, new Vector3(0f, 0f, -0.004f), 0.19f);
        var light = MakeLight(ctx, t, new Vector3(0f, 0f, 0.010f), f.type.beamAngle);
        return Lamp(root, light, new List<Renderer> { lens });
    }

    static DmxLamp Bar(Context ctx, DmxRigData.Fixture f)
    {
        var root = Root(ctx, f, Quaternion.Euler(55f, 180f, 0f));
        var t = root.transform;
        Box(ctx, "Housing", t, new Vector3(0f, 0f, -0.050f), new Vector3(1.00f, 0.09f, 0.09f));
        Box(ctx, "Bracket", t, new Vector3(0f, 0.060f, -0.050f), new Vector3(0.30f, 0.030f, 0.05f));
        var lenses = new List<Renderer>();
        for (int i = 0; i < 8; i++)
            lenses.Add(Lens(ctx, $"LED {i + 1}", t, new Vector3(-0.4375f + i * 0.125f, 0f, -0.002f), 0.070f));
        // A wide pool: the beam is at least 40 degrees.
        var light = MakeLight(ctx, t, new Vector3(0f, 0f, 0.010f), Mathf.Max(f.type.beamAngle, 40f));
        return Lamp(root, light, lenses);
    }

    static DmxLamp Strobe(Context ctx, DmxRigData.Fixture f)
    {
        var root = Root(ctx, f, Quaternion.Euler(55f, 180f, 0f));
        var t = root.transform;
        Box(ctx, "Housing", t, new Vector3(0f, 0f, -0.050f), new Vector3(0.40f, 0.16f, 0.09f));
        // The flash window is a flat cube made directly rather than through Lens, so it stays a
        // rectangle facing +Z.
        var flash = GameObject.CreatePrimitive(PrimitiveType.Cube);
        flash.name = "Lens";
        Strip(flash, ctx.lens);
        flash.transform.SetParent(t, false);
        flash.transform.localPosition = new Vector3(0f, 0f, -0.003f);
        flash.transform.localScale = new Vector3(0.34f, 0.10f, 0.004f);
        // The beam is at least 60 degrees.
        var light = MakeLight(ctx, t, new Vector3(0f, 0f, 0.010f), Mathf.Max(f.type.beamAngle, 60f));
        return Lamp(root, light, new List<Renderer> { flash.GetComponent<Renderer>() });
    }

    static DmxLamp FogMachine(Context ctx, DmxRigData.Fixture f)
    {
        // Only a Y rotation is applied, so the machine stands upright.
        var root = Root(ctx, f, Quaternion.Euler(0f, 180f, 0f));
        var t = root.transform;
        Box(ctx, "Housing", t, new Vector3(0f, 0.130f, 0f), new Vector3(0.28f, 0.26f, 0.42f));
        Cyl(ctx, "Nozzle", t, new Vector3(0f, 0.160f, 0.23f), new Vector3(0.07f, 0.03f, 0.07f), Quaternion.Euler(90f, 0f, 0f));
        var led = GameObject.CreatePrimitive(PrimitiveType.Cube);
        led.name = "Status LED";
        Strip(led, ctx.lens);
        led.transform.SetParent(t, false);
        led.transform.localPosition = new Vector3(0.09f, 0.22f, 0.211f);
        led.transform.localScale = new Vector3(0.03f, 0.015f, 0.004f);
        // This lamp has no target light and only its status LED glows. Its fields are set before
        // Init, as in Lamp.
        var lamp = root.AddComponent<DmxLamp>();
        lamp.autoLens = false; lamp.effectOnly = true;       // no light, no lens - glow only
        lamp.lampRenderer = led.GetComponent<Renderer>(); lamp.emissionStrength = 20f;
        lamp.Init();
        var fog = root.AddComponent<DmxFogMachine>();
        fog.lamp = lamp;
        var nozzle = new GameObject("Nozzle exit").transform;
        nozzle.SetParent(t, false);
        // The nozzle cylinder ends at z 0.26, so the exit point is 0.01 beyond its tip.
        nozzle.localPosition = new Vector3(0f, 0.160f, 0.270f);
        fog.nozzle = nozzle;
        return lamp;
    }

    // ---- assembly helpers ------------------------------------------------

    static GameObject Root(Context ctx, DmxRigData.Fixture f, Quaternion rotation)
    {
        // For example, label "Front wash" and id 3 give "Front wash (3)".
        var root = new GameObject(f.label + " (" + f.id + ")");
        root.transform.SetParent(ctx.parent, false);
        // This sets the world rotation, not the local one, so the fixture's facing does not depend
        // on the parent's rotation.
        root.transform.rotation = rotation;
        return root;
    }

    /// <summary>Wires DmxLamp onto the root: light, lens and all.</summary>
    static DmxLamp Lamp(GameObject root, Light light, List<Renderer> lenses)
    {
        var lamp = root.AddComponent<DmxLamp>();
        lamp.targetLight = light;
        lamp.autoLens = false;                               // this model built its own lenses
        // lenses must hold at least one renderer, and every caller passes one or more.
        lamp.lampRenderer = lenses[0];
        for (int i = 1; i < lenses.Count; i++) lamp.extraRenderers.Add(lenses[i]);
        lamp.emissionStrength = 60f;                         // bright disc on a lit lens
        lamp.Init();
        return lamp;
    }

    static void Strip(GameObject go, Material m)
    {
        // Object.Destroy takes effect at the end of the frame, not at once.
        Object.Destroy(go.GetComponent<Collider>());         // no colliders needed
        var r = go.GetComponent<Renderer>();
        // With a null material the primitive keeps its default material.
        if (m != null) r.sharedMaterial = m;
        r.shadowCastingMode = ShadowCastingMode.Off;         // model parts cast no shadows
    }

    static GameObject Box(Context ctx, string name, Transform parent, Vector3 pos, Vector3 size)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        Strip(go, ctx.body);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        go.transform.localScale = size;
        return go;
    }

    static GameObject Cyl(Context ctx, string name, Transform parent, Vector3 pos, Vector3 scale, Quaternion rot)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        go.name = name;
        Strip(go, ctx.body);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        go.transform.localRotation = rot;
        go.transform.localScale = scale;
        return go;
    }

    /// <summary>A flush emissive disc - the source on an otherwise dark body. Local +Z is its front.</summary>
    static Renderer Lens(Context ctx, string name, Transform parent, Vector3 pos, float diameter)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        go.name = name;
        Strip(go, ctx.lens);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        go.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);   // cylinder axis +Y → lamp +Z
        // A Unity cylinder is 1 unit across and 2 tall, so this makes a disc of the given diameter
        // that is 0.006 thick.
        go.transform.localScale = new Vector3(diameter, 0.003f, diameter);
        return go.GetComponent<Renderer>();
    }

    /// <summary>A spot light whose settings are copied from the scene's template light,
    /// when there is one, including its HDRP light data.</summary>
    static Light MakeLight(Context ctx, Transform parent, Vector3 pos, float spotAngle)
    {
        var go = new GameObject("Light");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        var light = go.AddComponent<Light>();
        light.type = LightType.Spot;
        light.shadows = LightShadows.None;
        var tmpl = ctx.template;
        // The HDRP type is looked up by name at runtime, so this compiles without that package.
        // Without it, the light is a plain Light.
        var t = System.Type.GetType("UnityEngine.Rendering.HighDefinition.HDAdditionalLightData, Unity.RenderPipelines.HighDefinition.Runtime");
        if (t != null)
        {
            var hd = go.AddComponent(t);
            var src = tmpl != null ? tmpl.GetComponent(t) : null;
            // A JSON round trip copies the template's serialised HDRP settings onto the new
            // component.
            if (src != null) JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(src), hd);
        }
        if (tmpl != null)
        {
            light.lightUnit        = tmpl.lightUnit;
            light.luxAtDistance    = tmpl.luxAtDistance;
            light.enableSpotReflector = tmpl.enableSpotReflector;
            light.color            = tmpl.color;
            light.bounceIntensity  = tmpl.bounceIntensity;
            light.shadows          = tmpl.shadows;
            light.renderingLayerMask = tmpl.renderingLayerMask;
        }
        light.useColorTemperature = false;                   // colour goes to .color
        // Intensity always comes from the context, even when a template is present.
        light.intensity = ctx.templateMaxIntensity;
        light.range     = tmpl != null ? tmpl.range : 30f;
        // For example, 200 clamps to 160 with an inner angle of 96, and 30 stays 30 with an inner
        // angle of 18.
        light.spotAngle = Mathf.Clamp(spotAngle, 2f, 160f);
        light.innerSpotAngle = light.spotAngle * 0.6f;
        return light;
    }
}
