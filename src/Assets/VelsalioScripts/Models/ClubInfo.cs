/*
 * One club entry: a ClubType plus the integers realSel, virtualSel and num, all set together by
 * the constructor.
 */
namespace Velsalio.Models
{
    public class ClubInfo
    {
        public ClubType clubType;
        public int realSel;
        public int virtualSel;
        public int num;

        public ClubInfo(ClubType clubType, int realSel, int virtualSel, int num)
        {
            this.clubType = clubType;
            this.realSel = realSel;
            this.virtualSel = virtualSel;
            this.num = num;
        }
        /// <summary>
        /// Values count from zero in declared order, so iron4 is 0 and aiming__stick is 14.
        /// Reordering changes any stored numbers.
        /// </summary>
        public enum ClubType
        {
            iron4, iron5, iron6, iron7, iron8, iron9, P_Wedge, A_Wedge, S_Wedge, wood3, wood5, wood7, driver, putter, aiming__stick
        }
    }
}
