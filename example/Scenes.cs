/*
 * Builds each scene by passing Host.Load a name and a delegate that creates the GameObjects and
 * sets the values an inspector would hold. Set writes serialized fields by reflection, private
 * ones too, and returns the component so several calls can be chained on one line. Block makes
 * static cubes with a world position and size, optionally under a parent. MainCamera places a
 * camera turned toward a point.
 */
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

/// <summary>
/// The three scenes, built in code with the objects and inspector values a scene file would hold.
/// </summary>
public static class Scenes
{
    /// <summary>The DMX light simulator: the room around the stage, with the toolbar.</summary>
    public static void Simulator(int port = 5052, int editPort = 5058)
    {
        Host.Load("simulator", () =>
        {
            // 5052 is the default UDP port the receiver listens on; the caller can pass another.
            New("DMX Receiver").AddComponent<DmxUdpReceiver>().port = port;
            New("Rig").AddComponent<DmxRig>();

            var room = New("Room");
            var houseLights = room.AddComponent<HouseLights>();
            // The house-light area matches the inside faces of the room blocks below. The floor,
            // centred at y -5.96 with height 0.2, has its top at -5.86, and the ceiling's
            // underside is at 2.2. The back wall's inner face is at z -3.23 and the front wall's
            // at 16. The side walls' inner faces are at x -14 and 13.
            houseLights.areaMin = new Vector3(-14f, -5.86f, -3.23f);
            houseLights.areaMax = new Vector3(13f, 2.2f, 16f);
            room.AddComponent<LampAimer>();
            Block(room, "Floor", new Vector3(-0.5f, -5.96f, 6.385f), new Vector3(27f, 0.2f, 19.23f));
            Block(room, "Ceiling", new Vector3(-0.5f, 2.3f, 6.385f), new Vector3(27f, 0.2f, 19.23f));
            // Each wall is 8.06 high centred at y -1.83, so it spans from the floor's top at -5.86
            // to the ceiling's underside at 2.2.
            Block(room, "Back wall", new Vector3(-0.5f, -1.83f, -3.33f), new Vector3(27f, 8.06f, 0.2f));
            Block(room, "Front wall", new Vector3(-0.5f, -1.83f, 16.1f), new Vector3(27f, 8.06f, 0.2f));
            Block(room, "Left wall", new Vector3(-14.1f, -1.83f, 6.385f), new Vector3(0.2f, 8.06f, 19.23f));
            Block(room, "Right wall", new Vector3(13.1f, -1.83f, 6.385f), new Vector3(0.2f, 8.06f, 19.23f));

            New("Atmosphere").AddComponent<SimAtmosphere>();
            // A Fog override is added to the profile; the scene listing in Program prints its mean
            // free path.
            New("Global Volume").AddComponent<Volume>().profile.Add<Fog>();
            New("Stage Set").AddComponent<StageSet>();
            New("Toolbar").AddComponent<SimToolbar>();
            // Piano sends its notes to this same edit port whenever a RigEditor exists.
            New("Rig Editor").AddComponent<RigEditor>().pluginEditPort = editPort;
            New("Screen Capture").AddComponent<ScreenCaptureController>();
            // The camera stands near the front wall at z 14 and looks toward the back wall,
            // dropping one unit over the 14-unit run.
            MainCamera(new Vector3(0f, -2.8f, 14f), new Vector3(0f, -3.8f, 0f));
        });
    }

    /// <summary>The stand-alone lamp bar: no toolbar; DmxLightRig makes its own receiver.</summary>
    public static void LampBar()
    {
        Host.Load("lampbar", () =>
        {
            // Camera at the origin, looking along +z.
            MainCamera(Vector3.zero, Vector3.forward);
            New("Lamp Bar").AddComponent<DmxLightRig>();
            var room = New("Room");
            room.AddComponent<HouseLights>();
            room.AddComponent<LampAimer>();
            New("Rig").AddComponent<DmxRig>();
            New("Rig Editor").AddComponent<RigEditor>();
        });
    }

    /// <summary>The player-movement playground.</summary>
    public static void Player()
    {
        Host.Load("player", () =>
        {
            // The ground is 80 by 80, with its top surface at y 0 (centre -0.5, height 1).
            Block(null, "Ground", new Vector3(0f, -0.5f, 0f), new Vector3(80f, 1f, 80f));
            // Rotating -20 degrees about x tilts the block into a ramp; the steep slope below uses
            // -45.
            Block(null, "Slope", new Vector3(12f, 1.5f, 10f), new Vector3(6f, 1f, 14f)).transform.rotation = Quaternion.Euler(-20f, 0f, 0f);
            Block(null, "Steep slope", new Vector3(5f, 3.3f, 10f), new Vector3(6f, 1f, 10f)).transform.rotation = Quaternion.Euler(-45f, 0f, 0f);
            Block(null, "Wall left", new Vector3(-8f, 4f, 0f), new Vector3(1f, 8f, 30f));
            Block(null, "Wall right", new Vector3(8f, 4f, -6f), new Vector3(1f, 8f, 12f));

            var player = New("Player");
            // Layer 3 marks the player; the motor's groundMask below, ~(1 << 3), holds every layer
            // except 3, so the player's own collider is not in it.
            player.layer = 3;
            player.transform.position = new Vector3(0f, 1f, 0f);
            player.AddComponent<Rigidbody>();
            // With Minimum combine, a contact takes the smaller friction of the two surfaces, so
            // the capsule's zero applies against everything it touches.
            player.AddComponent<CapsuleCollider>().sharedMaterial = new PhysicsMaterial
            {
                dynamicFriction = 0f, staticFriction = 0f, frictionCombine = PhysicsMaterialCombine.Minimum
            };
            player.AddComponent<PlayerInputReader>();
            player.AddComponent<PlayerLook>();
            Set(player.AddComponent<PlayerMotor>(), "groundMask", (LayerMask)~(1 << 3));
            Set(player.AddComponent<NormalMovement>(), "slopeDeceleration", new[] { 40f, 20f, 8f });
            player.AddComponent<SpecialMovement>();
            player.AddComponent<WallMovement>();
            player.AddComponent<ParalizedMovement>();
            player.AddComponent<PlayerMovementState>();
            player.AddComponent<PlayerMovementStateCoordinator>();
            player.AddComponent<PlayerMovementDebugger>();
            player.AddComponent<PhysicsContactDebugger>();
            var cheats = player.AddComponent<AutoWin_Debug>();
            // Cheats are switched on, and the private win field gets a point 35 units ahead of the
            // start.
            cheats.EnableCheats = true;
            Set(cheats, "win", new Vector3(0f, 1f, 35f));
            var cameraRoot = New("CameraRoot");
            // Passing false keeps the local values; the camera root then sits 0.6 above the
            // player's origin and moves with it.
            cameraRoot.transform.SetParent(player.transform, false);
            cameraRoot.transform.localPosition = new Vector3(0f, 0.6f, 0f);

            var enemy = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            enemy.name = "Enemy";
            enemy.transform.position = new Vector3(0f, 1f, 20f);
            enemy.AddComponent<Rigidbody>();
            // Set returns the component, so both fields are set in one chain: the enemy's player
            // field gets the player's transform, and its speed becomes 10.
            Set(Set(enemy.AddComponent<Enemy>(), "player", player.transform), "speed", 10f);

            var explosions = New("Explosions");
            for (int i = 0; i < 4; i++)
                Block(explosions, "Crate " + (i + 1), new Vector3(-3f + 2f * i, 0.5f, -4f), Vector3.one).AddComponent<Rigidbody>();
            var handler = explosions.AddComponent<ExplotionHandler>();
            // The fields are found by name, so each string must match a field on ExplotionHandler
            // exactly, case included.
            Set(handler, "Player", player.transform);
            Set(handler, "CameraRoot", cameraRoot.transform);
            Set(handler, "BulletExplosionStrength", 2000f);
            Set(handler, "BulletExplosionRadius", 6f);
            Set(handler, "playerBulletExplosionStrength", 12f);
            Set(handler, "playerBulletExplosionRadius", 5f);
            Set(handler, "playerBulletExplosionBands", new[] { 0.25f, 0.5f, 1f });
            Set(handler, "bulletMaxPlayerSpeed", 15f);

            // The camera gets a CameraFollow whose target is the player and whose Offset is 3 up
            // and 7 back along z.
            Set(Set(MainCamera(new Vector3(0f, 3f, -6f), new Vector3(0f, 1f, 0f)).AddComponent<CameraFollow>(), "target", player.transform),
                "Offset", new Vector3(0f, 3f, -7f));
            Block(null, "Smoke", new Vector3(3f, 3f, 3f), Vector3.one * 0.3f).AddComponent<Destroy>();
            New("Settings").AddComponent<EditorFPSLimiter>();
        });
    }

    static GameObject New(string name) => new GameObject(name);

    static GameObject MainCamera(Vector3 position, Vector3 lookAt)
    {
        var go = New("Main Camera");
        go.AddComponent<Camera>();
        go.transform.position = position;
        // LookAt turns the camera so its forward axis points at lookAt.
        go.transform.LookAt(lookAt);
        return go;
    }

    static GameObject Block(GameObject parent, string name, Vector3 position, Vector3 size)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        // Parenting comes before the world position is set, so the block lands at the given
        // position even under a moved parent. Scale is set locally, though, so a scaled parent
        // would change its world size.
        if (parent != null) go.transform.SetParent(parent.transform, false);
        go.transform.position = position;
        go.transform.localScale = size;
        go.isStatic = true;
        return go;
    }

    /// <summary>An inspector value: sets a serialized field, private ones too.</summary>
    public static T Set<T>(T component, string field, object value)
    {
        // GetField searches the static type T for public and non-public instance fields; private
        // fields of its base classes are not found. A name that matches no field gives null, and
        // SetValue then throws NullReferenceException. A value of the wrong type makes SetValue
        // throw ArgumentException.
        typeof(T).GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(component, value);
        return component;
    }
}
