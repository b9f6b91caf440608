/*
 * Shot message pairing BallData and ClubData under Command "SendShot". It keeps the given
 * references, which may be null.
 */
namespace Velsalio
{
    //Shot Data message
    public class DRANOFENShotData : DRANOFENMessage
    {
        public DRANOFENShotData(BallData ballData, ClubData clubData)
        {
            Command = "SendShot";
            BallData = ballData;
            ClubData = clubData;
        }

        public BallData BallData { get; set; }
        public ClubData ClubData { get; set; }
    }
}
