/*
 * Holds a web reply: an Account array that starts empty, placeholder text fields, and ErrorCode -1
 * until set.
 */
namespace Belrotor.PcPos.Core
{
    public class BelrotorWebResponse
    {
        public virtual Account[] Output { get; set; } = new Account[0];
        public virtual string Result { get; set; } = "Not initialized.";
        public virtual string Description { get; set; } = "Not initialized.";
        public virtual int ErrorCode { get; set; } = -1;
    }
}
