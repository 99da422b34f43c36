/*
 * Captures screenshots on hotkeys, either single timestamped images or numbered sequences, into
 * folders under a configurable output path. Update reads the keys, and a sequence runs as an outer
 * coroutine that starts either an every-frame loop or a fixed-rate loop. The isCapturingSequence
 * flag is shared by all of them: StopSequence clears it, and each loop exits the next time it
 * checks the flag. Captures use ScreenCapture at the chosen supersampling factor.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

public class ScreenCaptureController : MonoBehaviour
{
    public enum SequenceMode
    {
        FixedFrameRate,
        EveryFrame
    }

    [Header("Output")]
    [Tooltip("Relative to the Unity project folder, or use an absolute path.")]
    [SerializeField] private string outputPath = "ScreenCaptures";

    [Header("Individual Screenshots")]
    [SerializeField] private KeyCode singleScreenshotKey = KeyCode.F12;

    [Header("Sequence Capture")]
    [SerializeField] private KeyCode sequenceToggleKey = KeyCode.F9;
    [SerializeField] private SequenceMode sequenceMode = SequenceMode.EveryFrame;
    [Tooltip("Only used when Sequence Mode is Fixed Frame Rate.")]
    [SerializeField] private float sequenceFrameRate = 60f;

    [Header("Image Settings")]
    [Tooltip("1 = Game View resolution, 2 = double resolution, etc.")]
    [SerializeField] private int superSize = 1;

    private bool isCapturingSequence;
    private Coroutine captureCoroutine;
    private string singleImagesPath;
    private string sequencesPath;

    private void Awake()
    {
        SetupFolders();
    }

    private void Update()
    {
        if (Input.GetKeyDown(singleScreenshotKey))
        {
            CaptureSingleImage();
        }

        if (Input.GetKeyDown(sequenceToggleKey))
        {
            if (isCapturingSequence)
            {
                StopSequence();
            }
            else
            {
                StartSequence();
            }
        }
    }

    /// <summary>
    /// Computes both subfolder paths and creates them; CreateDirectory does nothing if a folder
    /// already exists.
    /// </summary>
    private void SetupFolders()
    {
        string fullOutputPath = GetFullOutputPath();
        singleImagesPath = Path.Combine(fullOutputPath, "Single Images");
        sequencesPath = Path.Combine(fullOutputPath, "Sequences");

        Directory.CreateDirectory(singleImagesPath);
        Directory.CreateDirectory(sequencesPath);
    }

    private string GetFullOutputPath()
    {
        if (Path.IsPathRooted(outputPath))
        {
            return outputPath;
        }

        // A relative path is resolved against the parent of the Assets folder, which is the
        // project root in the editor.
        return Path.Combine(Directory.GetParent(Application.dataPath).FullName, outputPath);
    }

    private void CaptureSingleImage()
    {
        // Milliseconds in the name keep rapid presses from writing to the same file.
        string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff");
        string fileName = "Screenshot_" + timestamp + ".png";
        string filePath = Path.Combine(singleImagesPath, fileName);

        ScreenCapture.CaptureScreenshot(filePath, superSize);
        Debug.Log("Screenshot captured:\n" + filePath);
    }

    private void StartSequence()
    {
        if (isCapturingSequence)
        {
            return;
        }

        // Runs the folder setup again so that folders deleted since Awake are recreated.
        SetupFolders();

        // The timestamp only goes down to seconds, so two sequences started in the same second
        // share a folder.
        string sequenceName = "Sequence_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        string sequenceFolder = Path.Combine(sequencesPath, sequenceName);
        Directory.CreateDirectory(sequenceFolder);

        isCapturingSequence = true;
        captureCoroutine = StartCoroutine(CaptureSequence(sequenceFolder));

        Debug.Log(
            "Started sequence capture.\n" +
            "Mode: " + sequenceMode + "\n" +
            "Output: " + sequenceFolder
        );
    }

    private void StopSequence()
    {
        if (!isCapturingSequence)
        {
            return;
        }

        isCapturingSequence = false;

        if (captureCoroutine != null)
        {
            // Stopping the outer coroutine does not stop the inner loop it started, which ends on
            // its own once it sees the cleared flag.
            StopCoroutine(captureCoroutine);
            captureCoroutine = null;
        }

        Debug.Log("Sequence capture stopped.");
    }

    private IEnumerator CaptureSequence(string sequenceFolder)
    {
        switch (sequenceMode)
        {
            case SequenceMode.FixedFrameRate:
                yield return StartCoroutine(CaptureFixedFrameRate(sequenceFolder));
                break;

            case SequenceMode.EveryFrame:
                yield return StartCoroutine(CaptureEveryFrame(sequenceFolder));
                break;
        }

        // These resets run only when the inner loop finishes by itself; StopSequence does the same
        // resets itself.
        isCapturingSequence = false;
        captureCoroutine = null;
    }

    private IEnumerator CaptureEveryFrame(string sequenceFolder)
    {
        int frameNumber = 0;
        Debug.Log("Every-frame capture started.");

        while (isCapturingSequence)
        {
            // Waiting for end of frame lets the frame finish rendering before it is captured.
            yield return new WaitForEndOfFrame();

            CaptureSequenceFrame(sequenceFolder, frameNumber);
            frameNumber++;
        }

        Debug.Log(
            "Every-frame capture finished.\n" +
            "Frames captured: " + frameNumber
        );
    }

    private IEnumerator CaptureFixedFrameRate(string sequenceFolder)
    {
        float gameFrameRate = GetGameFrameRate();
        float requestedCaptureFPS = Mathf.Max(1f, sequenceFrameRate);
        // The capture rate never goes above the game's frame rate. Example: 60 requested against a
        // target of 30 gives 30 fps and an interval of about 0.033 s.
        float actualCaptureFPS = Mathf.Min(requestedCaptureFPS, gameFrameRate);
        float captureInterval = 1f / actualCaptureFPS;

        int frameNumber = 0;
        float nextCaptureTime = Time.realtimeSinceStartup;

        Debug.Log(
            "Fixed-rate capture started.\n" +
            "Requested FPS: " + requestedCaptureFPS + "\n" +
            "Actual capture FPS: " + actualCaptureFPS
        );

        while (isCapturingSequence)
        {
            yield return new WaitForEndOfFrame();

            float now = Time.realtimeSinceStartup;

            if (now >= nextCaptureTime)
            {
                CaptureSequenceFrame(sequenceFolder, frameNumber);
                frameNumber++;

                // The next time advances by the interval rather than resetting to now, so after a
                // slow frame the loop catches up with one capture per frame.
                nextCaptureTime += captureInterval;
            }
        }

        Debug.Log(
            "Fixed-rate capture finished.\n" +
            "Frames captured: " + frameNumber
        );
    }

    private void CaptureSequenceFrame(string sequenceFolder, int frameNumber)
    {
        // Six-digit zero padding makes files sort in order; frame 42 becomes Frame_000042.png.
        string fileName = "Frame_" + frameNumber.ToString("000000") + ".png";
        string filePath = Path.Combine(sequenceFolder, fileName);

        ScreenCapture.CaptureScreenshot(filePath, superSize);
    }

    private float GetGameFrameRate()
    {
        if (Application.targetFrameRate > 0)
        {
            return Application.targetFrameRate;
        }

        // With no target set, the rate is estimated from the last unscaled frame time, and the
        // clamp avoids dividing by zero. Example: 0.016 s gives 62.5.
        return 1f / Mathf.Max(Time.unscaledDeltaTime, 0.0001f);
    }

    /// <summary>
    /// Runs on inspector edits to keep the rate at least 1 and the supersize at least 1.
    /// </summary>
    private void OnValidate()
    {
        sequenceFrameRate = Mathf.Max(1f, sequenceFrameRate);
        superSize = Mathf.Max(1, superSize);
    }
}
