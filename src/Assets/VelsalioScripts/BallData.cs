/*
 * Ball measurements for a shot, set together by a seven-argument constructor whose parameters
 * follow the property order. The setters allow later changes.
 */
namespace Velsalio{
    public class BallData
    {
        /// <summary>
        /// There is no parameterless constructor, so every instance needs all seven values. They
        /// are stored as given, with no range checks or unit conversion.
        /// </summary>
        public BallData(float ballSpeed, float launchAngle, float launchDirection, float totalSpin, float spinAxis, float backSpin, float sideSpin)
        {
            BallSpeed = ballSpeed;
            LaunchAngle = launchAngle;
            LaunchDirection = launchDirection;
            TotalSpin = totalSpin;
            SpinAxis = spinAxis;
            BackSpin = backSpin;
            SideSpin = sideSpin;
        }
        public float BallSpeed { get; set; }
        public float LaunchAngle { get; set; }
        public float LaunchDirection { get; set; }
        public float TotalSpin { get; set; }
        public float SpinAxis { get; set; }
        public float BackSpin { get; set; }
        public float SideSpin { get; set; }
        

    }
}
