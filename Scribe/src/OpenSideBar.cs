/*
 * Builds the expanded side bar. Setup creates a PeopleNearMeControl, a ContactsControl and a
 * GroupControl, docks each into ControlPanel and stores it in the ButtonCtrlTable pair for its
 * button. Only the PeopleNearMeControl starts visible. Clicking a side bar button runs the base
 * action and then calls Select with the button's name, while CollapseBtn raises Collapse. Setting
 * Mediator passes the value on to each contained ScribeControl.
 */
using System;

using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using Microsoft.Ink;

namespace Scribe
{
    public class OpenSideBar : AbstractSideBar
    {
        /// <summary>
        /// Raised by CollapseBtn_Click with the button as sender, and skipped when no handler is
        /// attached.
        /// </summary>
        public event CollapseEvent Collapse;
        public delegate void CollapseEvent(object sender, EventArgs e);

        /// <summary>
        /// Main Constructor - Calls the InitializeComponent method created by the forms designer,
        /// and also adds the needed event handlers.
        /// </summary>
        public OpenSideBar()
        {
            InitializeComponent();
            Setup();
        }
        /// <summary>
        /// Disposes each paired control of the three known types, which for GroupControl removes
        /// its network subscriptions, before calling the base Dispose.
        /// </summary>
        public void Dispose()
        {            
            //Take care of disposing things within the Open Sidebar:
            Control controltemp;
            foreach (ButtonCtrlPair ctrlPair in ButtonCtrlTable.Values)
            {
                controltemp = ctrlPair.Control;

                if (controltemp is PeopleNearMeControl)
                {
                    ((PeopleNearMeControl)controltemp).Dispose();
                }
                else if (controltemp is ContactsControl)
                {
                    ((ContactsControl)controltemp).Dispose();
                }
                else if (controltemp is GroupControl)
                {
                    ((GroupControl)controltemp).Dispose();
                }                
            }
            
            base.Dispose();

        }
        /// <summary>
        /// The setter stores the value in the base first, then copies it to each ScribeControl
        /// panel; GroupControl uses it to create member nodes and private chats.
        /// </summary>
        public override MainForm Mediator
        {
            get
            {
                return base.Mediator;
            }
            set
            {
                base.Mediator = value;
                Control control;
                //Take care of setting the mediators of the contained controls:
                                
                foreach (ButtonCtrlPair ctrlPair in ButtonCtrlTable.Values)
                {
                    control = ctrlPair.Control;

                    if (control is ScribeControl)
                    {
                        ((ScribeControl)control).Mediator = value;
                    }
                }
            }
        }
        #region Private helper functions 
        /// <summary>
        /// Fills the three ButtonCtrlTable entries keyed by the designer button names, adding each
        /// control to ControlPanel and each button to Panel2.
        /// </summary>
        private void Setup()
        {
            ButtonCtrlPair ctrlPair = null;
            
            //PNM Control:
            ctrlPair = (ButtonCtrlPair)(ButtonCtrlTable["PnmBtn"]);            
            PeopleNearMeControl pnmControl = null;
            pnmControl = new PeopleNearMeControl();            
            
            ctrlPair.Control = pnmControl;            
            ctrlPair.Control.Visible = true;

            ctrlPair.Control.Dock = DockStyle.Fill;
            ControlPanel.Controls.Add(ctrlPair.Control);
            ButtonSplit.Panel2.Controls.Add(ctrlPair.Button);

            //Contacts Control:
            ctrlPair = (ButtonCtrlPair)(ButtonCtrlTable["MyContactBtn"]);            
            ContactsControl myCtrl = new ContactsControl();                        

            ctrlPair.Control = myCtrl;
            ctrlPair.Control.Text = "Contacts";            
            ctrlPair.Control.Visible = false;

            ctrlPair.Control.Dock = DockStyle.Fill;
            ControlPanel.Controls.Add(ctrlPair.Control);
            ButtonSplit.Panel2.Controls.Add(ctrlPair.Button);

            //Group Control
            ctrlPair = (ButtonCtrlPair)(ButtonCtrlTable["MyGroupBtn"]);
            // Constructing the GroupControl subscribes it to group network events immediately,
            // before the Mediator setter has run.
            ctrlPair.Control = new GroupControl();
            
            ctrlPair.Control.Visible = false;
            
            ctrlPair.Control.Dock = DockStyle.Fill;
            // Adding it to ControlPanel sets its Parent, which fires GroupControl's ParentChanged
            // hook.
            ControlPanel.Controls.Add(ctrlPair.Control);
            ButtonSplit.Panel2.Controls.Add(ctrlPair.Button);
        }
        
        #endregion

        #region Event Handlers
        private void CollapseBtn_Click(object sender, EventArgs e)
        {
            if(Collapse != null)
				Collapse(sender,e);
        }

        /// <summary>
        /// The base action runs first, then Select receives the clicked button's Name; sender must
        /// be a GradButton or the cast throws.
        /// </summary>
        protected override void BaseButtonClickAction(object sender, EventArgs e)
        {
            base.BaseButtonClickAction(sender, e);
            //then do additional processing:
            Select(((GradButton)sender).Name);            
        }
        #endregion

        #region Variables
        
        /// <summary>
        /// Returns the panel only when its runtime type is exactly GroupControl; an instance of a
        /// subclass gives null.
        /// </summary>
        public GroupControl GroupControl
        {
            get
            {
                ButtonCtrlPair ctrlPair = (ButtonCtrlPair)(ButtonCtrlTable["MyGroupBtn"]);

                if (ctrlPair.Control.GetType() == typeof(GroupControl))
                {
                    return (GroupControl)ctrlPair.Control;
                }
                else
                {
                    return null;
                }               
            }
        }        
        #endregion

        #region Component Designer generated code

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.SplitContainer ButtonSplit;
        private GradButton CollapseBtn;
        private System.Windows.Forms.Panel ControlPanel;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Each SetChildIndex call moves a control to index 0, so after the four calls the order is
        /// PnmBtn, MyContactBtn, MyGroupBtn, then ButtonSplit.
        /// </summary>
        private void InitializeComponent()
        {
            this.ButtonSplit = new System.Windows.Forms.SplitContainer();
            this.ControlPanel = new System.Windows.Forms.Panel();
            this.CollapseBtn = new GradButton();
            this.ButtonSplit.Panel1.SuspendLayout();
            this.ButtonSplit.SuspendLayout();
            this.SuspendLayout();
            // 
            // PnmBtn
            // 
            this.PnmBtn.Font = new System.Drawing.Font("Trebuchet MS", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            // 
            // MyContactBtn
            // 
            this.MyContactBtn.Font = new System.Drawing.Font("Trebuchet MS", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            // 
            // MyGroupBtn
            // 
            this.MyGroupBtn.Font = new System.Drawing.Font("Trebuchet MS", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            // 
            // ButtonSplit
            // 
            this.ButtonSplit.BackColor = System.Drawing.SystemColors.GradientActiveCaption;
            this.ButtonSplit.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.ButtonSplit.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ButtonSplit.FixedPanel = System.Windows.Forms.FixedPanel.Panel2;
            this.ButtonSplit.Font = new System.Drawing.Font("Trebuchet MS", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ButtonSplit.IsSplitterFixed = true;
            this.ButtonSplit.Location = new System.Drawing.Point(0, 0);
            this.ButtonSplit.Name = "ButtonSplit";
            this.ButtonSplit.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // ButtonSplit.Panel1
            // 
            this.ButtonSplit.Panel1.BackColor = System.Drawing.Color.White;
            this.ButtonSplit.Panel1.Controls.Add(this.ControlPanel);
            this.ButtonSplit.Panel1.Controls.Add(this.CollapseBtn);
            this.ButtonSplit.Size = new System.Drawing.Size(175, 527);
            this.ButtonSplit.SplitterDistance = 404;
            this.ButtonSplit.TabIndex = 1;
            this.ButtonSplit.TabStop = false;
            // 
            // ControlPanel
            // 
            this.ControlPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ControlPanel.Location = new System.Drawing.Point(0, 31);
            this.ControlPanel.Name = "ControlPanel";
            this.ControlPanel.Size = new System.Drawing.Size(173, 371);
            this.ControlPanel.TabIndex = 1;
            // 
            // CollapseBtn
            // 
            this.CollapseBtn.BeginColor = System.Drawing.SystemColors.GradientActiveCaption;
            this.CollapseBtn.BeginHighlightColor = System.Drawing.Color.Orange;
            this.CollapseBtn.Dock = System.Windows.Forms.DockStyle.Top;
            this.CollapseBtn.EndColor = System.Drawing.SystemColors.ControlLightLight;
            this.CollapseBtn.EndHighlightColor = System.Drawing.SystemColors.ControlLightLight;
            this.CollapseBtn.IsHighlighted = false;
            this.CollapseBtn.IsSelected = false;
            this.CollapseBtn.IsVertical = false;
            this.CollapseBtn.Location = new System.Drawing.Point(0, 0);
            this.CollapseBtn.Name = "CollapseBtn";
            this.CollapseBtn.SaveIsSelected = false;
            this.CollapseBtn.Size = new System.Drawing.Size(173, 31);
            this.CollapseBtn.TabIndex = 0;
            this.CollapseBtn.Text = "  Sidebar                      <<";
            this.CollapseBtn.UseVisualStyleBackColor = true;
            this.CollapseBtn.Click += new System.EventHandler(this.CollapseBtn_Click);
            // 
            // OpenSideBar
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 18F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.ButtonSplit);
            this.Name = "OpenSideBar";
            this.Size = new System.Drawing.Size(175, 527);
            this.Controls.SetChildIndex(this.ButtonSplit, 0);
            this.Controls.SetChildIndex(this.MyGroupBtn, 0);
            this.Controls.SetChildIndex(this.MyContactBtn, 0);
            this.Controls.SetChildIndex(this.PnmBtn, 0);
            this.ButtonSplit.Panel1.ResumeLayout(false);
            this.ButtonSplit.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
