/*
 * Unity component that plays one clip as a ball-ready sound, gated by a UI toggle. Awake loads the
 * volume (default 0.5) and the on/off state (default on) from PlayerPrefs into the source, toggle
 * and slider. OnDisable writes both back and saves.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Velsalio.Services
{
    public class AudioPlayer : MonoBehaviour
    {
        [SerializeField] private Toggle ballReadySoundToggle;
        [SerializeField] private Slider ballReadySoundSlider;
        [SerializeField] private AudioSource audioSource;
        [SerializeField] private AudioClip audioClip;

        private void Awake()
        {
            audioSource.volume = PlayerPrefs.GetFloat("Volume", 0.5f);
            ballReadySoundToggle.isOn = PlayerPrefs.GetInt("IsOn", 1) == 1;
            // The slider is filled from the loaded source volume, so it shows the stored value.
            ballReadySoundSlider.value = audioSource.volume;
            audioSource.clip = audioClip;
        }

        public void Play()
        {
            if (ballReadySoundToggle.isOn)
            {
                audioSource.Play();
            }
        }

        public void Stop()
        {
            audioSource.Stop();
        }

        public void SetVolume(float volume)
        {
            // This change is only persisted when OnDisable runs.
            audioSource.volume = volume;
        }

        public void OnDisable()
        {
            PlayerPrefs.SetFloat("Volume", audioSource.volume);
            PlayerPrefs.SetInt("IsOn", ballReadySoundToggle.isOn ? 1 : 0);
            PlayerPrefs.Save();
        }
    }
}
