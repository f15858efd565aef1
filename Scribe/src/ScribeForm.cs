/*
 * Base form for the application's windows, built the same way as ScribeControl. It sets a common
 * look, holds a Mediator reference to the main form, and turns the static
 * PeerNearMe.PeerNearMeChanged event into a call to the virtual PeerNearMeChanged on the form's
 * own thread. It subscribes in the constructor and unsubscribes in Dispose(true). It also reads
 * string values from the application's appSettings configuration through one reader shared by all
 * forms.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Windows.Forms;
using System.Configuration;
using System.Net.PeerToPeer.Collaboration;

/**
 * This class is the base form for all of the forms in this application.  It contains 
 * things that all forms need.
 */
namespace Scribe
{
      public class ScribeForm : Form, IAssociateObject
      {

            //=======================================================
            //===Attributes==========================================
            //=======================================================
            #region Attributes

            //Globals
            private System.ComponentModel.IContainer components;
            /// <summary>
            /// Static, so one reader serves every form instance.
            /// </summary>
            private static AppSettingsReader _AppSettings = new AppSettingsReader();
            /// <summary>
            /// Private, unlike the field in ScribeControl, so an override of Mediator must store
            /// the value through base.Mediator.
            /// </summary>
            private MainForm _Mediator;

            #endregion
            //===End Attributes======================================

            /**Use this dispose method for the forms*/
            protected override void Dispose(bool disposing)
            {
                  if (disposing)
                  {
                        // If the handler were not removed, the static event would keep the
                        // disposed form reachable and keep calling into it.
                        PeerNearMe.PeerNearMeChanged -= new EventHandler<PeerNearMeChangedEventArgs>(PeerNearMe_PeerNearMeChanged);
                  }
                  if (disposing && (components != null))
                  {
                        components.Dispose();
                  }
                  base.Dispose(disposing);
            }

            /**Sets up the schematics of the form*/
            private void InitializeComponent()
            {
                  System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ScribeForm));
                  this.SuspendLayout();
                  //
                  // ScribeForm
                  //
                  this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 18F);
                  this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
                  this.BackColor = System.Drawing.SystemColors.GradientActiveCaption;
                  this.ClientSize = new System.Drawing.Size(331, 366);
                  this.DoubleBuffered = true;
                  this.Font = new System.Drawing.Font("Trebuchet MS", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
                  this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
                  this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
                  this.Name = "ScribeForm";
                  this.Text = "ScribeForm";
                  this.ResumeLayout(false);

            }

            /**Initialize the form*/
            public ScribeForm()
            {
                  // The Text assignment inside InitializeComponent dispatches to any Text override
                  // in a derived form, and it does so before that form's own constructor has run.
                  InitializeComponent();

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



            //////////////////////
            //Implemented Methods

            /**Gets the app setting value for the key provided*/
            public string GetAppSetting(string key)
            {
                  // GetValue throws InvalidOperationException when the key is absent from
                  // appSettings, so callers must pass a key that exists.
                  return (string)_AppSettings.GetValue(key, typeof(string));
            }


            //===End Implemented Methods=============================


            //////////////
            //Event Stubs

            #region Event Stubs

            /**Calls Base class's method*/
            private delegate void PeerNearMeChangedCallback(object sender, PeerNearMeChangedEventArgs e);
            private void PeerNearMe_PeerNearMeChanged(object sender, PeerNearMeChangedEventArgs e)
            {
                  PeerNearMeChangedCallback d = new PeerNearMeChangedCallback(PeerNearMeChanged);

                  // The delegate wraps the virtual hook so that InvokeOrCall can run it on the
                  // thread that owns the form.
                  InvokeOrCall(d, sender, e);
            }

            /**Calls the virtual method*/
            protected virtual void PeerNearMeChanged(object sender, PeerNearMeChangedEventArgs e) { }

            /**Invokes or call the delegate with the arguments*/
            private object InvokeOrCall(Delegate toCall, params object[] arguments)
            {
                  if (InvokeRequired)
                  {
                        // Blocks the raising thread until the form's thread has run the hook.
                        return Invoke(toCall, arguments);
                  }
                  else
                  {
                        // Already on the form's thread, so the hook runs directly.
                        return toCall.DynamicInvoke(arguments);
                  }
            }

            #endregion
            //===End Event Stubs=====================================

      } //end class
} //end namespace
