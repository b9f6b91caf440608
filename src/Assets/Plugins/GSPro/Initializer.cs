/*
 * Loads the scene named "GSPro" as soon as this component wakes.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class Initializer : MonoBehaviour
{
    private void Awake()
    {
        SceneManager.LoadScene("GSPro");
    }
}
