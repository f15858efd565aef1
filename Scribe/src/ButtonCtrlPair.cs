/*
 * Pairs a GradButton with a Control in two public fields that the constructor fills.
 */
using System.Windows.Forms;

namespace Scribe {
    class ButtonCtrlPair {

        public GradButton Button;
        public Control Control;

        public ButtonCtrlPair(GradButton button, Control ctrl) {
            this.Button = button;
            this.Control = ctrl;
        }

    }
}
