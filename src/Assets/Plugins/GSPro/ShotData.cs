/*
 * Plain data containers for a shot message. ShotData holds device, units, shot counter and API
 * version fields, plus nested ball, club and option objects that are null until assigned.
 * ShotDataOptions holds five boolean flags. Nothing here validates values or ties the flags to
 * whether BallData or ClubData is actually set.
 */
namespace GSPro
{
    public class ShotData
    {
        public string DeviceID { get; set; }

        public string Units { get; set; }

        public int ShotNumber { get; set; }

        public string APIversion { get; set; }

        /// <summary>
        /// Its type is BalllData, spelled as it stands, and it is separate from Velsalio.BallData.
        /// </summary>
        public BalllData BallData { get; set; }
        public ClubData ClubData { get; set; }
        public ShotDataOptions ShotDataOptions { get; set; }
    }

    public class BalllData
    {
        public float Speed { get; set; }
        public float SpinAxis { get; set; }
        public float TotalSpin { get; set; }
        public float BackSpin { get; set; }
        public float SideSpin { get; set; }
        public float HLA { get; set; }
        public float VLA { get; set; }
        public float CarryDistance { get; set; }
    }

    public class ClubData
    {
        public float Speed { get; set; }
        public float AngleOfAttack { get; set; }
        public float FaceToTarget { get; set; }
        public float Lie { get; set; }
        public float Loft { get; set; }
        public float Path { get; set; }
        public float SpeedAtImpact { get; set; }
        public float VerticalFaceImpact { get; set; }
        public float HorizontalFaceImpact { get; set; }
        public float ClosureRate { get; set; }

    }

    /// <summary>
    /// Every flag defaults to false, so a new instance reports no ball data, no club data and no
    /// heartbeat until set.
    /// </summary>
    public class ShotDataOptions
    {
        public bool ContainsBallData { get; set; }
        public bool ContainsClubData { get; set; }
        public bool LaunchMonitorIsReady { get; set; }
        public bool LaunchMonitorBallDetected { get; set; }
        public bool IsHeartBeat { get; set; }

    }
}
