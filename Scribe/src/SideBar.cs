using System;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Windows.Forms;

using System.Resources;

/**
 * This class uses SessionSideBar and GroupSideBar to manage between them and expand/collapse SideBar.
 */
namespace Scribe
{
      /// <summary>
      /// Switches between a full OpenSideBar and a narrow CollapsedSideBar. Only one is visible at
      /// a time, and this control is resized to match.
      /// </summary>
      public class SideBar : ScribeControl
      {
            //=======================================================
            //===Attributes==========================================
            //=======================================================
            #region Attributes

            private System.ComponentModel.IContainer components;
            private OpenSideBar OpenSideBar;
            private CollapsedSideBar CollapsedSideBar;

            /// <summary>
            /// Designer sizes captured in Setup: 175x594 open and 42x463 collapsed. Expand and
            /// Collapse restore these.
            /// </summary>
            Size _DefaultOpenSz;
            Size _DefaultCollapsedSz;

            #endregion
            //===End Attributes======================================




            /**Cleanup and close resources*/
            protected override void Dispose(bool disposing)
            {
                  if (disposing && (components != null))
                  {
                        components.Dispose();
                  }
                  base.Dispose(disposing);
            }

            /**Initializes the schematics of the form*/
            private void InitializeComponent()
            {
                  this.OpenSideBar = new Scribe.OpenSideBar();
                  this.CollapsedSideBar = new CollapsedSideBar();
                  this.SuspendLayout();
                  //
                  // OpenSideBar
                  //
                  this.OpenSideBar.BackColor = System.Drawing.SystemColors.GradientActiveCaption;
                  this.OpenSideBar.Dock = System.Windows.Forms.DockStyle.Fill;
                  this.OpenSideBar.Font = new System.Drawing.Font("Trebuchet MS", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
                  this.OpenSideBar.Location = new System.Drawing.Point(0, 0);
                  this.OpenSideBar.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
                  this.OpenSideBar.Mediator = null;
                  this.OpenSideBar.Name = "OpenSideBar";
                  this.OpenSideBar.Size = new System.Drawing.Size(175, 594);
                  this.OpenSideBar.TabIndex = 0;
                  this.OpenSideBar.Collapse += new Scribe.OpenSideBar.CollapseEvent(this.OpenSideBar_Collapse);
                  //
                  // CollapsedSideBar
                  //
                  this.CollapsedSideBar.BackColor = System.Drawing.SystemColors.GradientActiveCaption;
                  this.CollapsedSideBar.Font = new System.Drawing.Font("Trebuchet MS", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
                  this.CollapsedSideBar.Location = new System.Drawing.Point(0, 0);
                  this.CollapsedSideBar.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
                  this.CollapsedSideBar.MaximumSize = new System.Drawing.Size(42, 463);
                  this.CollapsedSideBar.Mediator = null;
                  this.CollapsedSideBar.MinimumSize = new System.Drawing.Size(42, 463);
                  this.CollapsedSideBar.Name = "CollapsedSideBar";
                  this.CollapsedSideBar.Size = new System.Drawing.Size(42, 463);
                  this.CollapsedSideBar.TabIndex = 1;
                  this.CollapsedSideBar.Expand += new CollapsedSideBar.ExpandEvent(this.CollapsedSideBar_Expand);
                  //
                  // SideBar
                  //
                  this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 18F);
                  this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
                  this.Controls.Add(this.CollapsedSideBar);
                  this.Controls.Add(this.OpenSideBar);
                  this.Margin = new System.Windows.Forms.Padding(3, 6, 3, 6);
                  this.Name = "SideBar";
                  this.Size = new System.Drawing.Size(175, 594);
                  this.ResumeLayout(false);

            }

            /**Sets up the controls*/
            public SideBar()
            {
                  InitializeComponent();

                  // Must run after InitializeComponent so the captured sizes are the designer
                  // values.
                  Setup();
            }




            /**Removes event listeners*/
            public void Dispose()
            {
                  // Both bars are disposed, including whichever one is hidden, before the base
                  // call.
                  OpenSideBar.Dispose();
                  CollapsedSideBar.Dispose();

                  base.Dispose();
            }

            /**Sets the visibility and the sizes of the two controls in the gui*/
            private void Setup()
            {
                  // Starts in the open state.
                  CollapsedSideBar.Visible = false;
                  _DefaultOpenSz = OpenSideBar.Size;
                  _DefaultCollapsedSz = CollapsedSideBar.Size;
            }





            //=======================================================
            //===Properties==========================================
            //=======================================================
            #region Properties



            /**Returns the mediator for this control and the two children it uses to calculate size*/
            public override MainForm Mediator
            {
                  get { return _Mediator; }
                  set
                  {
                        _Mediator = value;
                        // Both children get the mediator so either one can use it when shown.
                        CollapsedSideBar.Mediator = value;
                        OpenSideBar.Mediator = value;
                  }//end set
            }//end property Mediator


            /**Gets the GroupControl*/
            public GroupControl GroupControl
            {
                  // Comes from the open bar, so it is available even while collapsed.
                  get { return OpenSideBar.GroupControl; }
            }//end property GroupControl

            #endregion
            //===End Properties======================================




            //////////////
            //Event Stubs

            #region Event Stubs

            /**Calls the Collapse method
             * @see Collapse()*/
            private void OpenSideBar_Collapse(object sender, EventArgs e)
            {
                  // Collapse and Expand suspend the Mediator's layout around the resize and
                  // visibility swap. Mediator must be set before either runs.
                  Collapse(sender, e);
            }

            /**Calls the Expand method
             * @see Expand()*/
            private void CollapsedSideBar_Expand(object sender, EventArgs e)
            {
                  // Expand casts sender to GradButton and selects the OpenSideBar button with the
                  // same Name, so the selection carries over only when the names match.
                  Expand(sender, e);
            }

            /**Expands the SideBar out to its original size*/
            public void Expand(object sender, EventArgs e)
            {
                  //turns off the layout while resizing
                  Mediator.SuspendLayout();

                  //resize
                  this.Size = _DefaultOpenSz;
                  //make open bar visible
                  OpenSideBar.Visible = true;
                  //close collapsed bar
                  CollapsedSideBar.Visible = false;

                  //set the open to the collapsed button
                  OpenSideBar.Select(((GradButton)sender).Name);

                  //resume layout
                  Mediator.ResumeLayout();
            }//end Expand

            /**Collapses the SideBar and only displays the arrow*/
            public void Collapse(object sender, EventArgs e)
            {
                  //turn off layout prior to resizing
                  Mediator.SuspendLayout();

                  //resise
                  this.Size = _DefaultCollapsedSz;
                  //make collapsed bar visible
                  CollapsedSideBar.Visible = true;
                  //close open bar
                  OpenSideBar.Visible = false;

                  //Highlight the collapsed Button
                  if (OpenSideBar.SelectedButton != null)
                  {
                        // SelectedButton is null when nothing is selected, and then the collapsed
                        // strip keeps its own selection.
                        CollapsedSideBar.Select(OpenSideBar.SelectedButton.Name);
                  }

                  //resume layout
                  Mediator.ResumeLayout();
            }//end collapse

            #endregion
            //===End Event Stubs=====================================
      } //end Class
} //end namespace
