/*
 * Runs the additive report scene: it collects the player logs, builds a report and submits it with
 * the user's email and description. Awake and OnDestroy switch the window to 750×450 and back to
 * 450×580, the size the GSPro window uses. Start adds log attachments and then creates the report.
 * Submit sends it and hands the result to ShowPopup. On success ShowPopup unloads the scene, which
 * runs OnDestroy and clears the report.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using TMPro;
using Unity.Services.UserReporting;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class UserReportingManager : MonoBehaviour
{
    private readonly string sceneName = "UserReporting";

    [SerializeField]
    private TMP_InputField emailInput;
    [SerializeField]
    private TMP_InputField descriptionInput;

    [SerializeField]
    private Image previewImage;
    [SerializeField]
    private GameObject blackImage;
    [SerializeField]
    private GameObject successPopup;
    [SerializeField]
    private GameObject errorPopup;

    [Space]
    [SerializeField]
    private UnityEvent userReportSubmitting;

    private bool isSubmitting;

	private void Awake()
	{
		Screen.SetResolution(750, 450, false);
    }

	private void OnDestroy()
	{
		UserReportingService.Instance.ClearOngoingReport();
        
		Screen.SetResolution(450, 580, false);
    }

    /// <summary>
    /// An EventSystem is created only if the scene has none, so the inputs still work when this
    /// scene is loaded on its own.
    /// </summary>
    private void Start()
    {
        if (Application.isPlaying)
        {
            if (FindObjectOfType<EventSystem>() == null)
            {
                 GameObject eventSystem = new GameObject("EventSystem");
                 eventSystem.AddComponent<EventSystem>();
                 eventSystem.AddComponent<StandaloneInputModule>();
             }
        }

        userReportSubmitting = userReportSubmitting ?? new UnityEvent();
        
        string filePath = Path.Combine(Application.persistentDataPath, "Player.log");
        if(File.Exists(filePath))
        {
            // The log is opened with ReadWrite sharing so it can be read while another handle
            // still has it open for writing.
            using (FileStream fileStream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (StreamReader reader = new StreamReader(fileStream))
                {
                    var bytes = Encoding.UTF8.GetBytes(reader.ReadToEnd());

                    UserReportingService.Instance.AddAttachmentToReport("Player Log", "Player.log", bytes, "text/plain");
                }
            }
        }

        filePath = Path.Combine(Application.persistentDataPath, "Player-prev.log");
        if(File.Exists(filePath))
        {
            using (FileStream fileStream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (StreamReader reader = new StreamReader(fileStream))
                {
                    var bytes = Encoding.UTF8.GetBytes(reader.ReadToEnd());

                    UserReportingService.Instance.AddAttachmentToReport("Player-prev Log", "Player-prev.log", bytes, "text/plain");
                }
            }
        }

        UserReportingService.Instance.CreateNewUserReport();
    }

    private void SetThumbnail(Texture2D thumbnail)
    {
        if(previewImage != null && thumbnail != null)
        {
            previewImage.sprite = Sprite.Create(thumbnail, new Rect(0,0,thumbnail.width,thumbnail.height), new Vector2(0.5f, 0.5f));
            previewImage.preserveAspect = true;
        }
    }

    /// <summary>
    /// Does nothing while a submit is in progress or when the description is empty. blackImage
    /// covers the form until ShowPopup hides it.
    /// </summary>
    public void Submit()
	{
        if(isSubmitting || descriptionInput.text.Length < 1) return;

        isSubmitting = true;

        blackImage.SetActive(true);

        if(emailInput != null)
        {
            UserReportingService.Instance.SetReportSummary(emailInput.text);
            // The day dimension uses a two-digit year, e.g. "24-03-05".
            UserReportingService.Instance.AddDimensionValue("Day", DateTime.Now.ToString("yy-MM-dd"));
            UserReportingService.Instance.AddDimensionValue("User", emailInput.text);

            UserReportingService.Instance.SetReportSummary(emailInput.text);
        }

        if(descriptionInput != null)
        {
            UserReportingService.Instance.SetReportDescription(descriptionInput.text);
        }

        if(userReportSubmitting != null)
        {
            userReportSubmitting.Invoke();
        }

        UserReportingService.Instance.SendUserReport(uploadProgress =>
		{
        }, success =>
		{
            StartCoroutine(ShowPopup(success));
        });
    }


	public void Cancel()
	{
        SceneManager.UnloadSceneAsync(sceneName);
    }

    /// <summary>
    /// The popup stays up for two seconds. After a failure the scene stays open and isSubmitting is
    /// cleared, so the user can submit again.
    /// </summary>
    private IEnumerator ShowPopup(bool success)
    {
        var popup = success ? successPopup : errorPopup;
        popup.gameObject.SetActive(true);

        yield return new WaitForSeconds(2);

        blackImage.SetActive(false);
        popup.gameObject.SetActive(false);

        if(success)
        {
            Cancel();
        }

        isSubmitting = false;
    }
}
