using UnityEngine;

/// <summary>
/// A simple moving head: two transforms whose rotation is driven by a pan/tilt
/// value read live from the DMX frame, at the fixture's start address. DmxRig
/// sets the channel layout when the rig is loaded.
///
/// The yoke rotates around Y for pan, the head around X for tilt.
///
/// Pan/tilt change with a speed limiter (like motors), so moves take a visible
/// moment. The speed channel picks the rate.
/// </summary>
public class DmxMovingHead : MonoBehaviour
{
    public DmxLamp lamp; // the body DmxLamp (the start address is read from here)
    public Transform yoke; // pan here
    public Transform head; // tilt here

    [Header("Channel offsets inside the fixture (-1 = not used)")]
    public int panOffset; // offset of the pan coarse channel (0 and up)
    public int panFineOffset = 1;
    public int tiltOffset = 2;
    public int tiltFineOffset = 3;
    public int speedOffset = 4;

    [Header("Movement")]
    public float panRangeDeg = 540f;
    public float tiltRangeDeg = 270f;
    [Tooltip("Degrees per second at speed channel 0 (fastest)")]
    public float maxSpeedDegPerSec = 300f;
    [Tooltip("Degrees per second at speed channel 255 (slowest)")]
    public float minSpeedDegPerSec = 25f;
    public bool invertPan;
    public bool invertTilt;

    public float CurrentPan { get; private set; }
    public float CurrentTilt { get; private set; }

    /// <summary>Set the channel layout from the rig (DmxRig calls this).</summary>
    public void ApplyChannelLayout(System.Collections.Generic.IList<string> channels, float panRange, float tiltRange)
    {
        panOffset = channels.IndexOf("pan");
        panFineOffset = channels.IndexOf("pan_fine");
        tiltOffset = channels.IndexOf("tilt");
        tiltFineOffset = channels.IndexOf("tilt_fine");
        speedOffset = channels.IndexOf("speed");
        panRangeDeg = panRange > 0f ? panRange : 540f;
        tiltRangeDeg = tiltRange > 0f ? tiltRange : 270f;
    }

    // --- Aiming ---

    /// <summary>
    /// Pan/tilt (0..1) that point this fixture at a world position. The direction is
    /// taken in the yoke's parent space: pan is the angle around Y, tilt the angle off
    /// the up axis. Of the two flip possibilities (and their 360° turns), the one inside
    /// the fixture's mechanical range with the smallest pan is used. Returns false if
    /// nothing is in range.
    /// </summary>
    public bool Solve(Vector3 target, out float pan01, out float tilt01)
    {
        // Both outputs start at the centre, so a failed solve still hands back mid-range values.
        pan01 = tilt01 = 0.5f;
        if (yoke == null || head == null)
            return false;
        // Measuring in the yoke's parent space keeps the yoke's own pan out of the direction. A
        // yoke without a parent falls back to this transform.
        Transform parent = yoke.parent != null ? yoke.parent : transform;
        Vector3 local = parent.InverseTransformDirection(target - head.position);
        if (local.sqrMagnitude < 1e-6f)
            return false; // target is (almost) the fixture itself
        local.Normalize();

        // Tilt is the angle off the up axis: 0° straight up, 90° level, 180° straight down.
        float tilt = Mathf.Acos(Mathf.Clamp(local.y, -1f, 1f)) * Mathf.Rad2Deg;
        float pan = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
        float panHalf = panRangeDeg * 0.5f;
        float tiltHalf = tiltRangeDeg * 0.5f;

        bool solved = false;
        float bestPan = 0f, bestTilt = 0f;
        // The flipped pose reaches the same direction with pan half a turn on and tilt mirrored.
        // For example, pan 30°, tilt 60° is the same as pan 210°, tilt -60°.
        foreach (var s in new[] { (pan, tilt), (pan + 180f, -tilt) })
        {
            float p0 = s.Item1;
            float t = s.Item2;
            // The 0.01° slack lets a target exactly on a limit pass despite float rounding.
            if (Mathf.Abs(t) > tiltHalf + 0.01f)
                continue;
            // These are whole-turn copies of the same pan. Among the ones in range, the smallest
            // magnitude wins.
            for (int k = -2; k <= 2; k++)
            {
                float p = p0 + 360f * k;
                if (Mathf.Abs(p) > panHalf + 0.01f)
                    continue;
                if (!solved || Mathf.Abs(p) < Mathf.Abs(bestPan))
                {
                    bestPan = p;
                    bestTilt = t;
                    solved = true;
                }
            }
        }
        if (!solved)
            return false; // beyond the mechanical reach

        // Inversion is applied after the mechanical solve, matching how Update inverts the value
        // it reads.
        if (invertPan)
            bestPan = -bestPan;
        if (invertTilt)
            bestTilt = -bestTilt;
        // Degrees map to 0..1 around the centre. With a 540° range, pan 90° gives 90/540 + 0.5 ≈
        // 0.667.
        pan01 = Mathf.Clamp01(bestPan / panRangeDeg + 0.5f);
        tilt01 = Mathf.Clamp01(bestTilt / tiltRangeDeg + 0.5f);
        return true;
    }

    float Read16(int coarse, int fine)
    {
        var rcv = DmxUdpReceiver.Instance;
        // An unmapped axis or a missing receiver reads as centre.
        if (rcv == null || lamp == null || coarse < 0)
            return 0.5f;
        int baseCh = lamp.startAddress;
        int value = rcv.Get(baseCh + coarse) << 8;
        // Coarse is the high byte and fine the low byte. Without a fine channel, coarse is
        // repeated, so 255 gives 0xFFFF = 1.0 and 128 gives 0x8080 ≈ 0.502.
        value |= fine >= 0 ? rcv.Get(baseCh + fine) : rcv.Get(baseCh + coarse);
        return value / 65535f;
    }

    void Update()
    {
        if (yoke == null || head == null)
            return;

        float panTarget = (Read16(panOffset, panFineOffset) - 0.5f) * panRangeDeg;
        float tiltTarget = (Read16(tiltOffset, tiltFineOffset) - 0.5f) * tiltRangeDeg;
        if (invertPan)
            panTarget = -panTarget;
        if (invertTilt)
            tiltTarget = -tiltTarget;

        float speed = maxSpeedDegPerSec;
        var rcv = DmxUdpReceiver.Instance;
        if (rcv != null && lamp != null && speedOffset >= 0)
            speed = Mathf.Lerp(maxSpeedDegPerSec, minSpeedDegPerSec, rcv.Get01(lamp.startAddress + speedOffset));

        // Both axes share one step, so neither moves faster than the chosen speed.
        float step = speed * Time.deltaTime;
        CurrentPan = Mathf.MoveTowards(CurrentPan, panTarget, step);
        CurrentTilt = Mathf.MoveTowards(CurrentTilt, tiltTarget, step);

        yoke.localRotation = Quaternion.Euler(0f, CurrentPan, 0f);
        // The -90° turns the head's forward axis up, so tilt 0 (the DMX centre) points straight
        // up, matching Solve.
        head.localRotation = Quaternion.Euler(-90f + CurrentTilt, 0f, 0f);
    }
}
