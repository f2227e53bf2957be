/*
 * Public static integer values, one per named frame part; they are not constants, so they are
 * shared and can be reassigned at run time.
 */
namespace Belrotor.PcPos.Core
{
    internal class FramePduLen
    {
        public FramePduLen()
        {
        }

        public static int Footer = 1;
        public static int Header = 1;
        public static int Length = 3;
        public static int Version = 3;
        public static int Sync = 1;
        public static int Lrc = 1;
        public static int PacketType = 1;
    }
}
