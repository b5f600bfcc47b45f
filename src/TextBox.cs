/*
 * A dark, clickable button that accepts typed text, with a TypeIn of 96 unless one is given; the
 * typed text reaches Event through the control's settings under the key text.
 */
using LfsInSimLib.IS_Enums;

namespace ISRM
{
    public class TextBox : SimpleControl
    {
        public TextBox(string str)
            : this(str, 96)
        {
        }
        public TextBox(string str, ControlDelegate e)
            : this(str, 96)
        {
            Event = e;
        }
        public TextBox(string str, byte typein)
            : base(str)
        {
            TypeIn = typein;
            Style = ButtonStyleFlagsEnum.ISB_DARK | ButtonStyleFlagsEnum.ISB_CLICK;
        }
        public TextBox(string str, byte typein, ControlDelegate e)
            : this(str, typein)
        {
            Event = e;
        }
    }
}
