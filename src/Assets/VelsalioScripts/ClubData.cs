/*
 * Club measurements for a shot, set by a four-argument constructor in property order.
 * DRANOFENShotData pairs them with BallData.
 */
namespace Velsalio{
    public class ClubData
    {
        public ClubData(float clubSpeed, float attackAngle, float clubPath, float dynamicLoft)
        {
            ClubSpeed = clubSpeed;
            AttackAngle = attackAngle;
            ClubPath = clubPath;
            DynamicLoft = dynamicLoft;
         
        }

        public float ClubSpeed { get; set; }
        public float AttackAngle { get; set; }
        public float ClubPath { get; set; }
        public float DynamicLoft { get; set; }
    }
}
