/*
 * Builds simulator scenery in Awake from primitive cubes and cylinders under this object: a stage
 * deck with a nosing strip and three steps at the front, and a square box truss with optional
 * ground-support towers at both ends. Collision comes only from the deck and step cubes and from
 * one box collider on the truss root; nosing, plates and every tube lose their colliders.
 * Positions are computed in world units from the public fields, so changing the fields after Awake
 * does not move what was built. The static Instance, TrussZ, TrussBottomY and HangPoint expose the
 * hang line under the truss.
 */
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Simulator-only set: the stage podium and the hang truss, with collision on the deck, the steps
/// and the truss.
/// </summary>
public class StageSet : MonoBehaviour
{
    [Header("Stage (world units, metres)")]
    public bool buildStage = true;
    /// <summary>
    /// Stage fields are world-space metres: the deck sits on floorY and runs forward from
    /// backWallZ.
    /// </summary>
    public float floorY = -5.86f;
    public float backWallZ = -3.23f;
    public float stageWidth = 12.0f;
    public float stageDepth = 4.5f;
    public float stageHeight = 0.6f;

    [Header("Truss")]
    public bool buildTruss = true;
    [Tooltip("Height of the truss centre (world Y)")]
    public float trussY = 0.75f;
    [Tooltip("Distance from the back wall")]
    public float trussZFromWall = 3.9f;
    public float trussLeftX = -12.2f, trussRightX = 10.8f;

    public bool groundSupport = true;
    public float trussSize = 0.29f;

    public Material trussMaterial;  // steel
    public Material deckMaterial;   // concrete

    /// <summary>Centre of the stage deck (world X).</summary>
    public float stageCenterX = 0f;

    /// <summary>
    /// Set by whichever StageSet ran Awake last; OnDestroy clears it only if it still points to
    /// this one.
    /// </summary>
    public static StageSet Instance { get; private set; }

    /// <summary>
    /// With the defaults, −3.23 + 3.9 = 0.67.
    /// </summary>
    public float TrussZ => backWallZ + trussZFromWall;

    /// <summary>Bottom face of the truss (used to hang a fixture below it).</summary>
    public float TrussBottomY => trussY - trussSize * 0.5f;

    void Awake()
    {
        Instance = this;
        if (buildStage) BuildStage();
        if (buildTruss) BuildTruss();
    }

    void OnDestroy() { if (Instance == this) Instance = null; }

    /// <summary>A point along the hang line; t in [0,1] from left to right, inset from the ends.</summary>
    public Vector3 HangPoint(float t)
    {
        // The ends are inset 0.6 m, so t = 0 gives x = −11.6 and t = 1 gives x = 10.2; Lerp clamps
        // t outside [0,1] to the ends.
        const float slotInset = 0.6f;
        // Y sits 3 cm under the truss's bottom face: 0.75 − 0.145 − 0.03 = 0.575 with the
        // defaults.
        return new Vector3(Mathf.Lerp(trussLeftX + slotInset, trussRightX - slotInset, t), TrussBottomY - 0.03f, TrussZ);
    }

    // MARK: - Stage

    void BuildStage()
    {
        var root = new GameObject("Stage").transform;
        root.SetParent(transform, false);

        // The deck's centre depth: it starts at the back wall and reaches stageDepth towards +Z.
        float cz = backWallZ + stageDepth / 2f;
        // Block sets the world position but a local scale, so sizes follow any scale on this
        // object's transform.
        var deck = Block(root, "Deck", new Vector3(stageCenterX, floorY + stageHeight / 2f, cz),
                         new Vector3(stageWidth, stageHeight, stageDepth), deckMaterial, true);

        // Nosing strip at the front edge.
        Block(root, "Nosing", new Vector3(stageCenterX, floorY + stageHeight - 0.015f, cz + stageDepth / 2f - 0.02f),
              new Vector3(stageWidth, 0.03f, 0.04f), trussMaterial, false);

        // Three steps up to the deck at the front right.
        const int risers = 3;
        for (int i = 0; i < risers; i++)
        {
            // Heights step up in quarters of the stage height: 0.15, 0.30 and 0.45 m for 0.6,
            // which leaves the last 0.15 m rise to the deck.
            float h = stageHeight * (i + 1) / (risers + 1);
            // Step i sits (2 − i) × 0.3 m in front of the first position, so the tallest step is
            // the one nearest the deck edge, each 0.3 m deep and 1 m wide at the right-hand end.
            Block(root, $"Step {i + 1}", new Vector3(stageCenterX + stageWidth / 2f - 0.6f, floorY + h / 2f,
                                      cz + stageDepth / 2f + 0.15f + (risers - 1 - i) * 0.3f),
                  new Vector3(1.0f, h, 0.3f), deckMaterial, true);
        }

        // Only the deck is marked static; the steps and nosing are not.
        deck.isStatic = true;
    }

    // MARK: - Truss

    void BuildTruss()
    {
        var root = new GameObject("Truss").transform;
        root.SetParent(transform, false);

        // Half the truss size puts each chord on a corner of the square cross-section.
        float half = trussSize / 2f;                  // centre to chord
        float z = TrussZ;
        float length = trussRightX - trussLeftX;

        var centre = new Vector3((trussLeftX + trussRightX) / 2f, trussY, z);

        // Four chords.
        for (int i = 0; i < 4; i++)
        {
            // i = 0..3 gives the corners (low, back), (low, front), (high, back), (high, front).
            float y = (i < 2 ? -1 : 1) * half;
            float d = (i % 2 == 0 ? -1 : 1) * half;
            Tube(root, $"Chord {i + 1}", centre + new Vector3(-length / 2f, y, d), centre + new Vector3(length / 2f, y, d), 0.048f);
        }

        // Zig-zag diagonals, one per section, alternating vertical and front/back planes.
        int sections = Mathf.Max(1, Mathf.RoundToInt(length / trussSize));
        // With the defaults, length = 23 m and 23 / 0.29 ≈ 79.3 rounds to 79 sections of about
        // 0.291 m.
        float sectionLength = length / sections;
        for (int i = 0; i < sections; i++)
        {
            float x0 = trussLeftX + i * sectionLength, x1 = x0 + sectionLength;
            // The lacing direction flips on each section, which gives the zig-zag along the truss.
            bool start = i % 2 == 0;
            foreach (float d in new[] { -half, half })
                Tube(root, "Lace", new Vector3(x0, trussY + (start ? -half : half), z + d), new Vector3(x1, trussY + (start ? half : -half), z + d), 0.02f);
            foreach (float y in new[] { -half, half })
                Tube(root, "Lace", new Vector3(x0, trussY + y, z + (start ? -half : half)), new Vector3(x1, trussY + y, z + (start ? half : -half)), 0.02f);
        }

        // One solid collider for the whole truss.
        var box = root.gameObject.AddComponent<BoxCollider>();
        // A BoxCollider's center and size are in the root's local space.
        box.center = centre;
        box.size = new Vector3(length, trussSize, trussSize);

        if (groundSupport)
            foreach (float x in new[] { trussLeftX, trussRightX })
            {
                // Each tower runs from the floor to the top chords of the truss.
                float top = trussY + half, bottom = floorY;

                for (int i = 0; i < 4; i++)
                {
                    float dx = (i < 2 ? -1 : 1) * half;
                    float dz = (i % 2 == 0 ? -1 : 1) * half;
                    Tube(root, "Tower chord", new Vector3(x + dx, bottom, z + dz), new Vector3(x + dx, top, z + dz), 0.048f);
                }

                // With the defaults, (0.895 + 5.86) / 0.29 ≈ 23.3 rounds to 23 tower sections.
                int towerSections = Mathf.Max(1, Mathf.RoundToInt((top - bottom) / trussSize));
                float step = (top - bottom) / towerSections;
                for (int i = 0; i < towerSections; i++)
                {
                    float y0 = bottom + i * step, y1 = y0 + step;
                    bool forward = i % 2 == 0;
                    // Tower lacing goes only on the two faces at z ± half, alternating direction
                    // each section.
                    foreach (float dz in new[] { -half, half })
                        Tube(root, "Tower lace", new Vector3(x + (forward ? -half : half), y0, z + dz), new Vector3(x + (forward ? half : -half), y1, z + dz), 0.02f);
                }

                // A plate for the feet.
                Block(root, "Base plate", new Vector3(x, floorY + 0.01f, z), new Vector3(0.8f, 0.02f, 0.8f), trussMaterial, false);
            }
    }

    // MARK: - Primitives

    static GameObject Block(Transform parent, string name, Vector3 pos, Vector3 size, Material m, bool collider)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        // Object.Destroy takes effect at the end of the frame, so the collider lingers until then.
        if (!collider) Object.Destroy(go.GetComponent<Collider>());
        go.transform.SetParent(parent, false);
        go.transform.position = pos;
        go.transform.localScale = size;
        // Without a material the primitive keeps its default material.
        if (m != null) go.GetComponent<Renderer>().sharedMaterial = m;
        return go;
    }

    void Tube(Transform parent, string name, Vector3 a, Vector3 b, float diameter)
    {
        // The cylinder is one unit across, so the x and z scales equal the diameter.
        var go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);       // y is up, 2 units tall
        go.name = name;
        Object.Destroy(go.GetComponent<Collider>());
        var t = go.transform;
        t.SetParent(parent, false);
        t.position = (a + b) / 2f;
        // Points the cylinder's y axis along the segment from a to b.
        t.up = (b - a).normalized;
        // The y scale is half the length because the mesh is 2 units tall; a 23 m chord gets a y
        // scale of 11.5.
        t.localScale = new Vector3(diameter, (b - a).magnitude / 2f, diameter);
        var r = go.GetComponent<Renderer>();
        if (trussMaterial != null) r.sharedMaterial = trussMaterial;
        // Tubes cast no shadows; only the material is shared with the blocks.
        r.shadowCastingMode = ShadowCastingMode.Off;
    }
}
