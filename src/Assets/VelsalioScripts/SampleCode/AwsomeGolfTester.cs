/*
 * Converts spin rate and spin axis into backspin and sidespin.
 */
using UnityEngine;

public class AwsomeGolfTester : MonoBehaviour
{
    [SerializeField]
    private AwsomeGolfManager _manager;

    public void ConvertSpinData(float spinRate, float spinAxis, out float backSpin, out float sideSpin)
    {
        // Axis is in degrees: rate 3000 at axis 30 gives 2598 back, 1500 side.
        backSpin = spinRate * Mathf.Cos(spinAxis * Mathf.PI / 180.0f);
        sideSpin = spinRate * Mathf.Sin(spinAxis * Mathf.PI / 180.0f);
    }
}
