/*
 * Captures the screen about every ten seconds and keeps only the newest full-size capture. When
 * GetScreenshot is called, it returns a 320x180 bilinear downscale of that capture. Each new
 * capture or scaled copy destroys the previous one, so a texture returned earlier becomes invalid
 * after the next GetScreenshot call.
 */
using System;
using System.Collections;
using UnityEngine;

public class ScreenshotService : MonoBehaviour
{
    private float m_Timer;
    private Texture2D m_Screenshot;
    private Texture2D m_ScaledScreenshot;
    
    void Update()
    {
        // m_Timer starts at zero, so the first capture happens only after ten seconds of play
        // time.
        if (m_Timer + 10f < Time.time)
        {
            m_Timer = Time.time;
            CaptureScreenshot((texture) =>
            {
                m_Screenshot = texture;
            });
        }
    }

    private IEnumerator TakeScreenshotCoroutine(Action<Texture2D> callback)
    {
        // Waiting until the end of the frame means the capture contains the finished, fully
        // rendered frame.
        yield return new WaitForEndOfFrame();
        
        if (m_Screenshot)
        {
            Destroy(m_Screenshot);
        }
        
        m_Screenshot = ScreenCapture.CaptureScreenshotAsTexture();
        
        callback.Invoke(m_Screenshot);
    }

    void CaptureScreenshot(Action<Texture2D> callback)
    {
        StartCoroutine(TakeScreenshotCoroutine(callback));
    }
    
    public Texture2D GetScreenshot()
    {
        // If no capture exists yet, this returns the previous scaled texture, or null if there is
        // none.
        ScaleTexture(320, 180);
        return m_ScaledScreenshot;
    }
    
    private void ScaleTexture(int targetWidth, int targetHeight)
    {
        if (!m_Screenshot)
        {
            return;
        }
        
        if (m_ScaledScreenshot)
        {
            Destroy(m_ScaledScreenshot);
        }
        
        m_ScaledScreenshot = new Texture2D(targetWidth, targetHeight, TextureFormat.RGB24, true);
        
        Color [] texColors = m_ScaledScreenshot.GetPixels(0);
        // This reduces to 1/targetWidth, so for a width of 320, column x is sampled at x/320 of
        // the source.
        float u = 1.0f / m_Screenshot.width * (m_Screenshot.width / (float)targetWidth);
        float v = 1.0f / m_Screenshot.height * (m_Screenshot.height / (float)targetHeight);
        for( int i = 0; i < texColors.Length; i++ ) {
            // i walks row by row: with a width of 320, i=330 is column 10, row 1, sampled at
            // (10/320, 1/180).
            texColors[i] = m_Screenshot.GetPixelBilinear(u * (i % targetWidth), v * Mathf.Floor(i / targetWidth));
        }
        m_ScaledScreenshot.SetPixels( texColors, 0 );
        // Apply uploads the pixels and rebuilds the mipmaps, which exist because the texture was
        // created with mipmaps enabled.
        m_ScaledScreenshot.Apply();
    }
}
