using System;
using System.Collections;
using Elnevel.UI;
using Elnevel.Saving;
using UnityEngine;

namespace Elnevel.Utility
{
    /// <summary>
    /// Screenshot class to take game related screenshots.
    /// The in-game HUD gets hidden and restored during screenshot capture.
    /// </summary>
    public class Screenshotter : MonoBehaviour
    {
        /// <summary>
        /// Screenshot files are named like: Screen_yyyy-MM-dd_HH-mm-ss.png
        /// </summary>
        private const string filenameFormat = "Screen_{0}.png";

        /// <summary>
        /// Local date and time format
        /// </summary>
        private const string dateFormat = "yyyy-MM-dd_HH-mm-ss";

        private const string captureMessage = "Screenshot '{0}' captured.";

        /// <summary>
        /// Flag which gets set to true while capturing the screenshot
        /// </summary>
        private bool isCapturing;

        private UIManager uiManager;
        private InGameHUD inGameHUD;
        private SaveLoadManager saveLoadManager;

        private void Awake()
        {
            uiManager = GameManager.UIManager;
            inGameHUD = uiManager.inGameHUD;
            saveLoadManager = GameManager.SaveLoadManager;
        }

        public void CaptureScreenshot()
        {
            CaptureScreenshot(Screen.width, Screen.height);
        }

        /// <summary>
        /// Ignores a new request while a capture is still running.
        /// </summary>
        public void CaptureScreenshot(int resX, int resY)
        {
            if (isCapturing)
            {
                return;
            }

            StartCoroutine(EncodeScreenshot(resX, resY));
        }

        /// <summary>
        /// The HUD is hidden and restored within the same coroutine, and isCapturing guards it.
        /// resX and resY are not used in the capture.
        /// </summary>
        private IEnumerator EncodeScreenshot(int resX, int resY)
        {
            isCapturing = true;

            // hide UI
            inGameHUD.Hide();

            // waits until the frame is rendered
            yield return new WaitForEndOfFrame();

            // encode texture
            Texture2D screenshot = ScreenCapture.CaptureScreenshotAsTexture(); // captures raw screen data in format: ARGB32 (doesn't include an alpha channel, despite "ARGB")

            // get current timestamp and format filename
            DateTime curTime = DateTime.Now;
            // Uses local time to second precision. Two captures in the same second get the same
            // filename.
            string timestamp = curTime.ToString(dateFormat);
            string filename = string.Format(filenameFormat, timestamp);

            // save as file
            saveLoadManager.SaveScreenshot(filename, screenshot);

            // show UI again
            inGameHUD.Restore();

            // log event
            Console.Log(string.Format(captureMessage, filename));

            // dispose resources
            Destroy(screenshot);

            isCapturing = false;
        }
    }
}
