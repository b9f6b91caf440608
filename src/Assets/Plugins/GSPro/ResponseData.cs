using System;

namespace GSPro
{
    /// <summary>
    /// Player stays null unless assigned; check it before reading its fields.
    /// </summary>
    public class ResponseData
    {
        public int Code;
        public String Message;
        public Player Player;
    }

    //class for Response Data Player which is under Response Data
    public class Player
    {
        public String Club;
        public float DistanceToTarget;
        public String Handed;
        public String Surface;
    }
}
