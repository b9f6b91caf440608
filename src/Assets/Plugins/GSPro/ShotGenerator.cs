/*
 * Splits a total spin rate into back and side spin using the spin axis in degrees, e.g. 3000 at
 * 10° gives about 2954.4 back and 520.9 side.
 */
using UnityEngine;

public class ShotGenerator : MonoBehaviour
{
    [SerializeField]
    private GSProManager _manager;

    public void ConvertSpinData(float spinRate ,float spinAxis, out float backSpin, out float sideSpin)
    {
        backSpin = spinRate * Mathf.Cos(spinAxis * Mathf.PI / 180);
        sideSpin = spinRate * Mathf.Sin(spinAxis * Mathf.PI / 180);
    }
}
