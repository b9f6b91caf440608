/*
 * Common base for the DRANOFEN messages; each derived constructor fills Command.
 */
namespace Velsalio
{
    public class DRANOFENMessage
    {
        public string Command { get; set; }
    }
}
