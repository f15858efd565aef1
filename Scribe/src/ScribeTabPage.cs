/*
 * Tab page that holds a type string fixed at construction and a settable Guid, and appends the
 * type in brackets to every caption assigned.
 */
using System;
using System.Windows.Forms;

namespace Scribe {
    class ScribeTabPage : TabPage {
        private Guid _Guid;
        private String _Type;

        public ScribeTabPage(String t) {
            _Type = t;
        }

        public override string Text {
            get { return base.Text; }
            // Type "Log" with "Main" stores "Main [Log]", and the getter returns that, so
            // assigning Text back adds a second suffix.
            set { base.Text = value + " [" + _Type + "]"; }
        }

        public String Type {
            get { return _Type; }
        }

        public Guid Guid {
            get { return _Guid; }
            set { _Guid = value; }
        }
    }
}
