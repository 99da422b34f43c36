/*
 * Tests the screen capture keys and the stage geometry. The capture theory loads a scene holding
 * only a ScreenCaptureController and presses F12 for one PNG. It then presses F9 twice, half a
 * second apart, for a sequence, and counts the new files under ScreenCaptures next to the
 * project's data folder. The stage test sends a two-par rig to the simulator and probes the set
 * with downward raycasts and HangPoint.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class CaptureAndStageTests : SceneTest
{
    [Theory]
    [InlineData(ScreenCaptureController.SequenceMode.EveryFrame, 31, 31)]   // the frames of both presses and the 29 between
    [InlineData(ScreenCaptureController.SequenceMode.FixedFrameRate, 12, 13)]   // 24 a second, not rounded to whole frames
    public void F12TakesOneShotF9StartsAndStopsASequence(ScreenCaptureController.SequenceMode mode, int min, int max)
    {
        string root = Path.Combine(Directory.GetParent(Application.dataPath).FullName, "ScreenCaptures");
        bool existed = Directory.Exists(root);
        // Entries that already exist are listed first, so only files made by this test are counted
        // and removed.
        var before = existed ? Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories) : new string[0];
        try
        {
            Host.Load("capture", () =>
                Scenes.Set(Scenes.Set(new GameObject("Screen Capture").AddComponent<ScreenCaptureController>(),
                    "sequenceMode", mode), "sequenceFrameRate", 24f));
            // One frame lets the scene start before the first key press.
            Host.Step();
            Host.Press(KeyCode.F12);
            Host.Step();
            var shot = Assert.Single(Directory.GetFiles(Path.Combine(root, "Single Images")).Except(before));
            Assert.EndsWith(".png", shot);

            Host.Press(KeyCode.F9);
            // Each Run(0.5f) is 30 frames at 1/60 s, and the second F9 is handled in the first
            // frame of the next Run. That gives EveryFrame its 31 frames. At 24 per second, half a
            // second is 12 frames.
            Host.Run(0.5f);
            Host.Press(KeyCode.F9);
            Host.Run(0.5f);
            var sequence = Assert.Single(Directory.GetDirectories(Path.Combine(root, "Sequences"), "Sequence_*").Except(before));
            var frames = Directory.GetFiles(sequence).Select(Path.GetFileName).OrderBy(f => f).ToList();
            Assert.InRange(frames.Count, min, max);
            // Only the ends are checked. The names are zero-padded, so ordinal order is frame
            // order. Unique numbers that start at 0 and end at count - 1 leave no gap.
            Assert.Equal("Frame_000000.png", frames[0]);
            Assert.Equal($"Frame_{frames.Count - 1:000000}.png", frames.Last());
        }
        finally
        {
            // Longer paths are deleted first, so inner entries go before their folders. The Exists
            // checks skip entries that a recursive delete has already removed.
            if (!existed) Directory.Delete(root, true);
            else
                foreach (var e in Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories).Except(before).OrderByDescending(e => e.Length))
                    if (File.Exists(e)) File.Delete(e); else if (Directory.Exists(e)) Directory.Delete(e, true);
        }
    }

    /// <summary>
    /// RaycastAll returns hits in no set order, so they are sorted nearest first. The ray starts 2
    /// m up, reaches 20 m down and ignores triggers.
    /// </summary>
    static RaycastHit[] Down(float x, float z) => Physics.RaycastAll(new Ray(new Vector3(x, 2f, z), Vector3.down), 20f, ~0, QueryTriggerInteraction.Ignore)
        .OrderBy(h => h.distance).ToArray();

    [Fact]
    public void StageHasColliderOnDeckStepsTrussAndNewFixturesHangFromTheTruss()
    {
        int port = FreePort();
        Scenes.Simulator(port, FreePort());
        SendRig(port, Aim.Rig(("a", "par", 1), ("b", "par", 5)));
        Assert.True(RunUntil(() => Aim.Lamp("b") != null));
        var set = StageSet.Instance;
        var names = Object.FindObjectsByType<Transform>().Select(t => t.name).ToList();
        Assert.Equal(8, names.Count(n => n == "Tower chord"));
        Assert.Equal(2, names.Count(n => n == "Base plate"));
        Assert.Contains("Nosing", names);

        Assert.Equal("Deck", Down(0f, -1f)[0].transform.name);
        // The top face of the deck is at floorY + stageHeight.
        Assert.Equal(set.floorY + set.stageHeight, Down(0f, -1f)[0].point.y, 0.001f);
        Assert.Equal("Step 1", Down(5.4f, 2.02f)[0].transform.name);
        float lace = set.trussLeftX + 10.5f * (set.trussRightX - set.trussLeftX) / 79f;   // the middle of the 11th of 79 sections
        // Through the lacing, the ray must hit only the truss and then the floor, nothing in
        // between.
        Assert.Equal(new[] { "Truss", "Floor" }, Down(lace, set.TrussZ).Select(h => h.transform.name));

        var left = set.HangPoint(0f);
        // HangPoint(0) is 0.6 m in from the left end and 0.03 m below the truss bottom.
        // HangPoint(1) is 0.6 m in from the right end.
        Assert.Equal(new Vector3(set.trussLeftX + 0.6f, set.TrussBottomY - 0.03f, set.TrussZ), left);
        Assert.Equal(set.trussRightX - 0.6f, set.HangPoint(1f).x, 0.001f);
        // With two fixtures, the lamps hang at 0.375 and 0.625 of that span, symmetric about its
        // middle.
        Assert.Equal(set.HangPoint(0.375f), Aim.Lamp("a").transform.position);
        Assert.Equal(set.HangPoint(0.625f), Aim.Lamp("b").transform.position);
    }
}
