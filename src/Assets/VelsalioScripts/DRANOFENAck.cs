/*
 * Acknowledgement message. Its constructor fixes Command to "Ack" and stores the received and
 * status strings unchanged.
 */
namespace Velsalio
{
    //Ack message
    public class DRANOFENAck: DRANOFENMessage
    {
        public DRANOFENAck(string received, string status)
        {
            Command = "Ack";
            Received = received;
            Status = status;
        }
        public string Received { get; set; }
        public string Status { get; set; }
    }
}
