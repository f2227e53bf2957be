/*
 * Attribute that holds a text string given to its constructor.
 */
namespace Belrotor.PcPos.Core.Common {
    public class EnumDescription : System.Attribute {
        public string Text;
        public EnumDescription(string text) {
            Text = text;
        }
    }
}
