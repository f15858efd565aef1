/*
 * Base user control that gives derived controls a shared font and colours, a Mediator reference to
 * the main form, and a hook for changes in nearby peers that runs on the control's thread. The
 * constructor subscribes to the static PeerNearMe.PeerNearMeChanged event, and Dispose(true)
 * unsubscribes. Each raised event is wrapped in a delegate to the virtual PeerNearMeChanged and
 * run through InvokeOrCall, which moves the call onto the control's thread when needed.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Net.PeerToPeer.Collaboration;

/**
 * This is the base User Control for all the other controls.  It contains common methods and attributes the derived controls need.
 */
namespace Scribe
{
      public class ScribeControl : UserControl, IAssociateObject
      {
            //=======================================================
            //===Attributes==========================================
            //=======================================================
            #region Attributes

            //Globals
            private System.ComponentModel.IContainer components;
            /// <summary>
            /// Protected so that overrides of Mediator, such as one that also passes the value to
            /// child controls, can store it directly.
            /// </summary>
            protected MainForm _Mediator;

            #endregion
            //===End Attributes======================================




            /**Dispose the form*/
            protected override void Dispose(bool disposing)
            {
                  if (disposing)
                  {
                        // The static event keeps a reference to this control until the handler is
                        // removed. A new delegate over the same method and instance compares
                        // equal, so this removal matches the one added in the constructor.
                        PeerNearMe.PeerNearMeChanged -= new EventHandler<PeerNearMeChangedEventArgs>(PeerNearMe_PeerNearMeChanged);
                  }
                  if (disposing && (components != null))
                  {
                        components.Dispose();
                  }
                  base.Dispose(disposing);
            }

            /**Sets the schematics of the form*/
            private void InitializeComponent()
            {
                  this.SuspendLayout();
                  this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 18F);
                  this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
                  this.BackColor = System.Drawing.SystemColors.GradientActiveCaption;
                  this.DoubleBuffered = true;
                  this.Font = new System.Drawing.Font("Trebuchet MS", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
                  this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
                  this.Name = "ScribeControl";
                  this.Size = new System.Drawing.Size(175, 208);
                  this.ResumeLayout(false);

            }

            /**Initialize the control*/
            public ScribeControl()
            {
                  InitializeComponent();

                  // Every instance subscribes to the static event, so each constructed control
                  // must be disposed to drop its handler.
                  PeerNearMe.PeerNearMeChanged += new EventHandler<PeerNearMeChangedEventArgs>(PeerNearMe_PeerNearMeChanged);
            }




            //=======================================================
            //===Properties==========================================
            //=======================================================
            #region Properties

            /**Returns the mediator*/
            virtual public MainForm Mediator
            {
                  get { return _Mediator; }
                  set { _Mediator = value; }
            }

            #endregion
            //===End Properties======================================




            //////////////
            //Event Stubs

            #region Event Stubs

            /**Calls Base class's method*/
            private delegate void PeerNearMeChangedCallback(object sender, PeerNearMeChangedEventArgs e);
            /// <summary>
            /// May be raised on a thread other than the one that created the control, which is why
            /// the hook is not called directly.
            /// </summary>
            private void PeerNearMe_PeerNearMeChanged(object sender, PeerNearMeChangedEventArgs e)
            {
                  PeerNearMeChangedCallback d = new PeerNearMeChangedCallback(PeerNearMeChanged);

                  InvokeOrCall(d, sender, e);
            }

            /**Calls the virtual method*/
            protected virtual void PeerNearMeChanged(object sender, PeerNearMeChangedEventArgs e) { }

            /**Invokes or call the delegate with the arguments*/
            private object InvokeOrCall(Delegate toCall, params object[] arguments)
            {
                  if (InvokeRequired)
                  {
                        // Invoke blocks the calling thread until the control's thread has run the
                        // delegate, then returns its result.
                        return Invoke(toCall, arguments);
                  }
                  else
                  {
                        // On the control's own thread the delegate runs directly. DynamicInvoke
                        // wraps any exception thrown by PeerNearMeChanged in a
                        // TargetInvocationException.
                        return toCall.DynamicInvoke(arguments);
                  }
            }

            #endregion
            //===End Event Stubs=====================================
      } //end class
} //end namespace
