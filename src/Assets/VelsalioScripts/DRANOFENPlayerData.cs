/*
 * Message holding handedness and club type strings, tagged with Command "PlayerData". Both values
 * are stored without checks.
 */
namespace Velsalio
{
    public class DRANOFENPlayerData : DRANOFENMessage
    {
        public DRANOFENPlayerData(string handed, string clubType)
        {
            Command = "PlayerData"; Handedness = handed; ClubType = clubType;
        }

        public string Handedness { get; set; }

        public string ClubType { get; set; }
    }
}
