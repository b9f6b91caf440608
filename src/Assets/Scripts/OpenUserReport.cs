/*
 * Initialises Unity Services and configures user reporting at start. On request it takes a
 * screenshot that includes the UI, then opens the report scene on top of the current one.
 * isOpening blocks repeat requests while the screenshot coroutine runs.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Unity.Services.Core;
using Unity.Services.UserReporting.Client;
using Unity.Services.UserReporting;

public class OpenUserReport : MonoBehaviour
{
    [SerializeField]
    private Camera _camera;
    [SerializeField]
    private Canvas _canvas;
    
    private bool isOpening;

    private async void Start()
	{
        await UnityServices.InitializeAsync();
        
        UserReportingClientConfiguration _config = new UserReportingClientConfiguration(
            5,
            5,
            100,
            100,
            MetricsGatheringMode.Legacy
        );
        
        UserReportingService.Instance.Configure(_config);
    }

    public void OpenUserReportScene()
    {
        if(isOpening) return;

        isOpening = true;
        
        StartCoroutine(TakeScreenShotAndLoadScene());
    }

    /// <summary>
    /// The canvas is switched to camera space so the camera renders the UI into the screenshot. The
    /// extra frame lets that change take effect before capture.
    /// </summary>
    IEnumerator TakeScreenShotAndLoadScene()
    {
        _canvas.renderMode = RenderMode.ScreenSpaceCamera;
        _canvas.worldCamera = _camera;

        yield return null;

        UserReportingService.Instance.TakeScreenshot(Screen.width, Screen.height, _camera);
        
        yield return new WaitForSeconds(0.5f);
        
        // Additive loading keeps the GSPro scene and its connections alive under the report scene.
        // The flag is cleared as soon as loading starts, not when it finishes.
        SceneManager.LoadSceneAsync("UserReporting", LoadSceneMode.Additive);
        isOpening = false;

        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
    }
}
