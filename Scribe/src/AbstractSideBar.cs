/*
 * Builds a side bar of three docked GradButtons and tracks them in a table keyed by name, so the
 * buttons can be shown as selected one at a time. The constructor must run InitializeComponent
 * before Setup, because Setup fills the table from the Controls collection that the designer code
 * has just populated. A click first clears the selection and highlight of every other button
 * through DeactivateButtons, then calls a per-button virtual hook that derived side bars override.
 * Select and SelectedButton let outside code move the selection by name or read it back.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Scribe
{
      public class AbstractSideBar : ScribeControl
      {
            //=======================================================
            //===Attributes==========================================
            //=======================================================
            #region Attributes

            private System.ComponentModel.IContainer components;
            protected GradButton PnmBtn;
            protected GradButton MyContactBtn;
            protected GradButton MyGroupBtn;
            /// <summary>
            /// Maps each button's Name to a ButtonCtrlPair holding that button and the control it
            /// shows. Setup stores null as the control, so Select only toggles visibility for pairs
            /// whose control is non-null.
            /// </summary>
            protected Hashtable ButtonCtrlTable = new Hashtable();

            #endregion
            //===End Attributes======================================


            /**Sets up the abstract component.
             * 
             * @see Setup()*/
            public AbstractSideBar()
            {
                  // Creates the three buttons and adds them to Controls. PnmBtn starts out
                  // selected and highlighted.
                  InitializeComponent();

                  Setup();
            }

            /**Sets up the buttons on the abstract sidebar.*/
            private void Setup()
            {
                  // The foreach casts every child to GradButton, so adding any other kind of
                  // control in InitializeComponent would make construction throw
                  // InvalidCastException.
                  foreach (GradButton btn in this.Controls)
                  {
                        // Hashtable.Add throws on a duplicate key, so every button needs a
                        // distinct Name.
                        ButtonCtrlTable.Add(btn.Name, new ButtonCtrlPair(btn, null));
                  }
            }

            /**Deselects every button except the clicked on button**/
            protected virtual void BaseButtonClickAction(object sender, EventArgs e)
            {
                  // Only the other buttons are cleared here. The clicked button's own selected and
                  // highlighted state is left as it is.
                  DeactivateButtons(((GradButton)sender).Name);
            }

            /**Passes the event through to the classes children interested
             * @see MyGroupBtnClick()*/
            private void MyGroupBtn_Click(object sender, EventArgs e)
            {
                  BaseButtonClickAction(sender, e);

                  // Runs after the base action, so an override already sees the other buttons
                  // deselected.
                  MyGroupBtnClick(sender, e);
            }

            /**stub for derived class*/
            protected virtual void MyGroupBtnClick(object sender, EventArgs e) { }

            /**Passes the event through to the classes children interested
             * @see MyContactBtnClick()*/
            private void MyContactBtn_Click(object sender, EventArgs e)
            {
                  BaseButtonClickAction(sender, e);

                  MyContactBtnClick(sender, e);
            }

            /**stub for derived class*/
            protected virtual void MyContactBtnClick(object sender, EventArgs e) { }

            /**Passes the event through to the classes children interested
             * @see PnmBtnClick()*/
            private void PnmBtn_Click(object sender, EventArgs e)
            {
                  BaseButtonClickAction(sender, e);

                  PnmBtnClick(sender, e);
            }

            /**stub for derived class*/
            protected virtual void PnmBtnClick(object sender, EventArgs e) { }

            /**deactivates all the buttons except for the button with buttonName*/
            public void DeactivateButtons(String buttonName)
            {
                  IDictionaryEnumerator it = ButtonCtrlTable.GetEnumerator();
                  while (it.MoveNext())
                  {
                        GradButton btn = ((ButtonCtrlPair)it.Value).Button;

                        // A name that matches no button clears every button. Invalidate then
                        // repaints each cleared button with its new look.
                        if (btn.Name != buttonName)
                        {
                              btn.IsSelected = false;
                              btn.IsHighlighted = false;
                              btn.Invalidate();
                        }
                  }
            }

            /**Selects the button and the control that goes with it given by buttonName*/
            public void Select(String buttonName)
            {
                  // An unknown name leaves every button and control unchanged, unlike
                  // DeactivateButtons, which would clear them all.
                  if (!ButtonCtrlTable.ContainsKey(buttonName))
                  {
                        return;
                  }//end if buttonName doesn't exist

                  IDictionaryEnumerator it = ButtonCtrlTable.GetEnumerator();
                  while (it.MoveNext())
                  {
                        ButtonCtrlPair value = (ButtonCtrlPair)it.Value;
                        GradButton btn = value.Button;

                        // For a known name, exactly one button ends up selected and highlighted.
                        // For example, Select("MyContactBtn") turns on MyContactBtn and turns off
                        // PnmBtn, which starts out selected, and MyGroupBtn.
                        btn.IsSelected = (btn.Name == buttonName);
                        btn.IsHighlighted = (btn.Name == buttonName);

                        if (value.Control != null)
                        {
                              // Shows only the control paired with the chosen button and hides the
                              // rest.
                              value.Control.Visible = (btn.Name == buttonName);
                        }
                  }//end while key enumeration
            }//end Select

            /**Returns the button that is selected under the abtract sidebar
             * 
             * @return GradButton returns the selected button, else returns null if nothing is selected*/
            public GradButton SelectedButton
            {
                  get
                  {
                        // Hashtable order is not insertion order, so if more than one button is
                        // selected, which one is returned is not fixed. Null means no button is
                        // selected.
                        IDictionaryEnumerator it = ButtonCtrlTable.GetEnumerator();
                        while (it.MoveNext())
                        {
                              GradButton btn = ((ButtonCtrlPair)it.Value).Button;
                              if (btn.IsSelected)
                              {
                                    return btn;
                              }//end if button is checked
                        }//end while enumerator
                        return null;
                  }//end get
            }//end SelectedButton

            /**Use this dispose method for the parent*/
            protected override void Dispose(bool disposing)
            {
                  if (disposing && (components != null))
                  {
                        components.Dispose();
                  }
                  base.Dispose(disposing);
            }

            /**Sets up the controls for the abstract sidebar*/
            private void InitializeComponent()
            {
                  this.PnmBtn = new GradButton();
                  this.MyContactBtn = new GradButton();
                  this.MyGroupBtn = new GradButton();
                  this.SuspendLayout();
                  // 
                  // PnmBtn
                  // 
                  this.PnmBtn.BeginColor = System.Drawing.SystemColors.ControlLightLight;
                  this.PnmBtn.BeginHighlightColor = System.Drawing.SystemColors.ControlLightLight;
                  this.PnmBtn.Dock = System.Windows.Forms.DockStyle.Top;
                  this.PnmBtn.EndColor = System.Drawing.SystemColors.GradientActiveCaption;
                  this.PnmBtn.EndHighlightColor = System.Drawing.Color.Orange;
                  this.PnmBtn.IsHighlighted = true;
                  this.PnmBtn.IsSelected = true;
                  this.PnmBtn.IsVertical = false;
                  this.PnmBtn.Location = new System.Drawing.Point(0, 40);
                  this.PnmBtn.Name = "PnmBtn";
                  this.PnmBtn.SaveIsSelected = true;
                  this.PnmBtn.Size = new System.Drawing.Size(175, 40);
                  this.PnmBtn.TabIndex = 5;
                  this.PnmBtn.Text = "  Peers";
                  this.PnmBtn.UseVisualStyleBackColor = true;
                  this.PnmBtn.Click += new System.EventHandler(this.PnmBtn_Click);
                  // 
                  // MyContactBtn
                  // 
                  this.MyContactBtn.BeginColor = System.Drawing.SystemColors.ControlLightLight;
                  this.MyContactBtn.BeginHighlightColor = System.Drawing.SystemColors.ControlLightLight;
                  this.MyContactBtn.Dock = System.Windows.Forms.DockStyle.Top;
                  this.MyContactBtn.EndColor = System.Drawing.SystemColors.GradientActiveCaption;
                  this.MyContactBtn.EndHighlightColor = System.Drawing.Color.Orange;
                  this.MyContactBtn.IsHighlighted = false;
                  this.MyContactBtn.IsSelected = false;
                  this.MyContactBtn.IsVertical = false;
                  this.MyContactBtn.Location = new System.Drawing.Point(0, 80);
                  this.MyContactBtn.Name = "MyContactBtn";
                  this.MyContactBtn.SaveIsSelected = true;
                  this.MyContactBtn.Size = new System.Drawing.Size(175, 40);
                  this.MyContactBtn.TabIndex = 4;
                  this.MyContactBtn.Text = "  Contacts";
                  this.MyContactBtn.UseVisualStyleBackColor = true;
                  this.MyContactBtn.Click += new System.EventHandler(this.MyContactBtn_Click);
                  // 
                  // MyGroupBtn
                  // 
                  this.MyGroupBtn.BeginColor = System.Drawing.SystemColors.ControlLightLight;
                  this.MyGroupBtn.BeginHighlightColor = System.Drawing.SystemColors.ControlLightLight;
                  this.MyGroupBtn.Dock = System.Windows.Forms.DockStyle.Top;
                  this.MyGroupBtn.EndColor = System.Drawing.SystemColors.GradientActiveCaption;
                  this.MyGroupBtn.EndHighlightColor = System.Drawing.Color.Orange;
                  this.MyGroupBtn.IsHighlighted = false;
                  this.MyGroupBtn.IsSelected = false;
                  this.MyGroupBtn.IsVertical = false;
                  this.MyGroupBtn.Location = new System.Drawing.Point(0, 0);
                  this.MyGroupBtn.Name = "MyGroupBtn";
                  this.MyGroupBtn.SaveIsSelected = true;
                  this.MyGroupBtn.Size = new System.Drawing.Size(175, 40);
                  this.MyGroupBtn.TabIndex = 3;
                  this.MyGroupBtn.Text = "  Group";
                  this.MyGroupBtn.UseVisualStyleBackColor = true;
                  this.MyGroupBtn.Click += new System.EventHandler(this.MyGroupBtn_Click);
                  // 
                  // AbstractSideBar
                  // 
                  this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 18F);
                  this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
                  this.Controls.Add(this.MyContactBtn);
                  this.Controls.Add(this.PnmBtn);
                  this.Controls.Add(this.MyGroupBtn);
                  this.Name = "AbstractSideBar";
                  this.ResumeLayout(false);

            }

      }//end class
} //end namespace
