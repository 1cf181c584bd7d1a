/*
 * Reports a play position of 0 on every call and leaves message unchanged.
 */
namespace BGMHelper
{
    public class KugouMusic
    {
        public static double GetPosition(int process_id, ref string message)
        {
            return 0;
        }
    }
}
