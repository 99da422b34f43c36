/*
 * Public setters for frame pacing: one caps the frame rate, truncating the float to an int, and
 * the other switches vsync between off and every frame.
 */
using UnityEngine;

public class EditorFPSLimiter : MonoBehaviour
{
    public void ChangeMaxFPS(float maxfps)
    {
        // Unity ignores targetFrameRate while vsync is on, so vsync is turned off first.
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = (int)maxfps;
    }

    public void ChangeVsync(bool on)
    {
        if(on == true)
        {
            QualitySettings.vSyncCount = 1;
        }
        if (on == false)
        {
            QualitySettings.vSyncCount = 0;
        }
    }
}
