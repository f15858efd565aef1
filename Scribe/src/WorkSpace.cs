/*
 * Borderless form that shows one PagedDocument in two views side by side: a DocumentEditView in
 * the left panel of a split container and a MarginView in the right one. Every constructor funnels
 * into Setup. Setup gives both views the same document, either the one passed in or a new one
 * built on the edit view, and hands the main form to the form and both views. Once a document
 * exists, the form's Text reads and writes the document's Name. A resize handler keeps the margin
 * panel at a fixed width.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Scribe.Data;

/**This is a higher level container that holds all the components of documentEditView 
 */
namespace Scribe
{
      public class WorkSpace : ScribeForm
      {

            /// <summary>
            /// Width in pixels kept for the margin panel. WorkSpace_Resize subtracts it from the
            /// form width to place the splitter.
            /// </summary>
            private const int _MarginWidth = 175;

            //=======================================================
            //===Attributes==========================================
            //=======================================================
            #region Attributes

            private System.ComponentModel.IContainer components;
            private System.Windows.Forms.SplitContainer SplitPanel;
            /// <summary>
            /// Attached to the document panel (Panel1). Only its Share Document item has a click
            /// handler.
            /// </summary>
            private System.Windows.Forms.ContextMenuStrip EditContext;
            private System.Windows.Forms.ContextMenuStrip MarginContext;
            private System.Windows.Forms.ToolStripMenuItem EditMenuInsertTextItem;
            private System.Windows.Forms.ToolStripSeparator EditMenuTextSep;
            private System.Windows.Forms.ToolStripMenuItem EditMenuEnableInkItem;
            private System.Windows.Forms.ToolStripMenuItem MarginInsertTextItem;
            private DocumentEditView DocumentView;
            private System.Windows.Forms.ToolStripMenuItem shareDocumentToolStripMenuItem;
            private MarginView MarginView;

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

            /**Sets up the schematics of the form*/
            private void InitializeComponent()
            {
                  this.components = new System.ComponentModel.Container();
                  System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WorkSpace));
                  this.SplitPanel = new System.Windows.Forms.SplitContainer();
                  this.EditContext = new System.Windows.Forms.ContextMenuStrip(this.components);
                  this.shareDocumentToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
                  this.EditMenuInsertTextItem = new System.Windows.Forms.ToolStripMenuItem();
                  this.EditMenuTextSep = new System.Windows.Forms.ToolStripSeparator();
                  this.EditMenuEnableInkItem = new System.Windows.Forms.ToolStripMenuItem();
                  this.DocumentView = new DocumentEditView();
                  this.MarginView = new MarginView();
                  this.MarginContext = new System.Windows.Forms.ContextMenuStrip(this.components);
                  this.MarginInsertTextItem = new System.Windows.Forms.ToolStripMenuItem();
                  this.SplitPanel.Panel1.SuspendLayout();
                  this.SplitPanel.Panel2.SuspendLayout();
                  this.SplitPanel.SuspendLayout();
                  this.EditContext.SuspendLayout();
                  this.MarginContext.SuspendLayout();
                  this.SuspendLayout();
                  //
                  // SplitPanel
                  //
                  this.SplitPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
                  this.SplitPanel.Dock = System.Windows.Forms.DockStyle.Fill;
                  this.SplitPanel.IsSplitterFixed = true;
                  this.SplitPanel.Location = new System.Drawing.Point(0, 0);
                  this.SplitPanel.Margin = new System.Windows.Forms.Padding(0);
                  this.SplitPanel.Name = "SplitPanel";
                  //
                  // SplitPanel.Panel1
                  //
                  this.SplitPanel.Panel1.BackColor = System.Drawing.SystemColors.GradientActiveCaption;
                  this.SplitPanel.Panel1.ContextMenuStrip = this.EditContext;
                  this.SplitPanel.Panel1.Controls.Add(this.DocumentView);
                  //
                  // SplitPanel.Panel2
                  //
                  this.SplitPanel.Panel2.BackColor = System.Drawing.SystemColors.Window;
                  this.SplitPanel.Panel2.Controls.Add(this.MarginView);
                  this.SplitPanel.Size = new System.Drawing.Size(765, 455);
                  this.SplitPanel.SplitterDistance = 591;
                  this.SplitPanel.SplitterWidth = 1;
                  this.SplitPanel.TabIndex = 0;
                  //
                  // EditContext
                  //
                  this.EditContext.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
                        this.shareDocumentToolStripMenuItem,
                        this.EditMenuInsertTextItem,
                        this.EditMenuTextSep,
                        this.EditMenuEnableInkItem});
                  this.EditContext.Name = "EditContext";
                  this.EditContext.Size = new System.Drawing.Size(163, 76);
                  //
                  // shareDocumentToolStripMenuItem
                  //
                  this.shareDocumentToolStripMenuItem.Name = "shareDocumentToolStripMenuItem";
                  this.shareDocumentToolStripMenuItem.Size = new System.Drawing.Size(162, 22);
                  this.shareDocumentToolStripMenuItem.Text = "Share Document";
                  this.shareDocumentToolStripMenuItem.Click += new System.EventHandler(this.shareDocumentToolStripMenuItem_Click);
                  //
                  // EditMenuInsertTextItem
                  //
                  this.EditMenuInsertTextItem.Enabled = false;
                  this.EditMenuInsertTextItem.Name = "EditMenuInsertTextItem";
                  this.EditMenuInsertTextItem.Size = new System.Drawing.Size(162, 22);
                  this.EditMenuInsertTextItem.Text = "Insert Text";
                  //
                  // EditMenuTextSep
                  //
                  this.EditMenuTextSep.Name = "EditMenuTextSep";
                  this.EditMenuTextSep.Size = new System.Drawing.Size(159, 6);
                  //
                  // EditMenuEnableInkItem
                  //
                  this.EditMenuEnableInkItem.CheckOnClick = true;
                  this.EditMenuEnableInkItem.Enabled = false;
                  this.EditMenuEnableInkItem.Name = "EditMenuEnableInkItem";
                  this.EditMenuEnableInkItem.Size = new System.Drawing.Size(162, 22);
                  this.EditMenuEnableInkItem.Text = "Enable Inking";
                  //
                  // DocumentView
                  //
                  this.DocumentView.BackColor = System.Drawing.SystemColors.Window;
                  this.DocumentView.Dock = System.Windows.Forms.DockStyle.Fill;
                  this.DocumentView.Document = null;
                  this.DocumentView.Font = new System.Drawing.Font("Trebuchet MS", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
                  this.DocumentView.Location = new System.Drawing.Point(0, 0);
                  this.DocumentView.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
                  this.DocumentView.Mediator = null;
                  this.DocumentView.Name = "DocumentView";
                  this.DocumentView.Size = new System.Drawing.Size(589, 453);
                  this.DocumentView.TabIndex = 0;
                  //
                  // MarginView
                  //
                  this.MarginView.BackColor = System.Drawing.SystemColors.GradientActiveCaption;
                  this.MarginView.Dock = System.Windows.Forms.DockStyle.Fill;
                  this.MarginView.Document = null;
                  this.MarginView.Font = new System.Drawing.Font("Trebuchet MS", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
                  this.MarginView.Location = new System.Drawing.Point(0, 0);
                  this.MarginView.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
                  this.MarginView.Mediator = null;
                  this.MarginView.Name = "MarginView";
                  this.MarginView.Size = new System.Drawing.Size(171, 453);
                  this.MarginView.TabIndex = 0;
                  //
                  // MarginContext
                  //
                  this.MarginContext.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
                        this.MarginInsertTextItem});
                  this.MarginContext.Name = "MarginContext";
                  this.MarginContext.Size = new System.Drawing.Size(129, 26);
                  //
                  // MarginInsertTextItem
                  //
                  this.MarginInsertTextItem.Name = "MarginInsertTextItem";
                  this.MarginInsertTextItem.Size = new System.Drawing.Size(128, 22);
                  this.MarginInsertTextItem.Text = "Insert Text";
                  //
                  // WorkSpace
                  //
                  this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 18F);
                  this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
                  this.BackColor = System.Drawing.SystemColors.GradientActiveCaption;
                  this.ClientSize = new System.Drawing.Size(765, 455);
                  this.Controls.Add(this.SplitPanel);
                  this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
                  this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
                  this.Name = "WorkSpace";
                  this.Text = "WorkSpace";
                  this.Resize += new System.EventHandler(this.WorkSpace_Resize);
                  this.SplitPanel.Panel1.ResumeLayout(false);
                  this.SplitPanel.Panel2.ResumeLayout(false);
                  this.SplitPanel.ResumeLayout(false);
                  this.EditContext.ResumeLayout(false);
                  this.MarginContext.ResumeLayout(false);
                  this.ResumeLayout(false);

            }

            /**Constructor sets up a workspace for a new document*/
            public WorkSpace(MainForm mediator)
            {
                  InitializeComponent();
                  // With a null docName and a null doc, Setup builds a new document without a
                  // name.
                  Setup(mediator, null, null);
            }

            /**Constructor sets up a workspace with the document provided*/
            public WorkSpace(string documentName, MainForm mediator)
            {
                  InitializeComponent();
                  Setup(mediator, documentName, null);
            }

            /**Constructor sets up a workspace for a new document*/
            public WorkSpace(MainForm mediator, PagedDocument doc)
            {
                  InitializeComponent();
                  Setup(mediator, null, doc);
            }

            /**Constructor sets up a workspace with the document provided*/
            public WorkSpace(string documentName, MainForm mediator, PagedDocument doc)
            {
                  InitializeComponent();
                  Setup(mediator, documentName, doc);
            }

            /**Sets up the DocumentView with the provided values*/
            private void Setup(MainForm mediator, string docName, PagedDocument doc)
            {
                  //if we don't have a doc, create one
                  if (doc == null)
                  {
                        // A supplied doc takes priority, so docName only names a newly created
                        // document at this point.
                        if (!string.IsNullOrEmpty(docName))
                        {

                              PagedDocument newDocument = new PagedDocument(docName, DocumentView);
                              // One PagedDocument instance is given to both views, so they work on
                              // the same document object.
                              DocumentView.Document = MarginView.Document = newDocument;
                        }
                        else
                        {
                              // An empty docName is treated like null here. But because it is not
                              // null, the Text assignment below still runs and sets the new
                              // document's Name to the empty string.
                              PagedDocument newDocument = new PagedDocument(DocumentView);
                              DocumentView.Document = MarginView.Document = newDocument;
                        }
                  }
                  else
                  {
                        DocumentView.Document = doc;
                        MarginView.Document = doc;
                  }

                  Mediator = mediator;
                  // A document is always assigned above, so this goes through the Text override
                  // into Document.Name. If both a doc and a docName are supplied, the doc is
                  // renamed to docName.
                  if (docName != null)
                  {
                        Text = docName;
                  }
                  DocumentView.Mediator = mediator;
                  MarginView.Mediator = mediator;
            }


            //=======================================================
            //===Properties==========================================
            //=======================================================
            #region Properties

            /**Gets/Sets the pages name, perfered using Document.Name*/
            public override string Text
            {
                  get
                  {
                        // The DocumentView check is needed because the base ScribeForm constructor
                        // sets Text. That call dispatches to this override before WorkSpace's
                        // InitializeComponent has created DocumentView.
                        if (DocumentView != null && DocumentView.Document != null)
                        {
                              return DocumentView.Document.Name;
                        }
                        return base.Text;
                  }
                  set
                  {
                        if (DocumentView != null && DocumentView.Document != null)
                        {
                              DocumentView.Document.Name = value;
                        }
                        else
                        {
                              // Without a document, the name is kept on the form itself, as
                              // happens during InitializeComponent.
                              base.Text = value;
                        }
                  }
            }

            /**Gets the document that is this page*/
            public PagedDocument Document
            {
                  // Read through the edit view, which holds the same object as MarginView.
                  get { return DocumentView.Document; }
            }

            #endregion
            //===End Properties======================================





            /**Keeps the splitter in place as the Workspace resizes*/
            private void WorkSpace_Resize(object sender, EventArgs e)
            {
                  // With no border, Width equals the client width, so Panel1 gets everything
                  // except the 175-pixel margin. For example, a 765-pixel form puts the splitter
                  // at 765 - 175 = 590.
                  int tmp = Width - _MarginWidth;
                  // A form narrower than the margin would give a negative distance. That case is
                  // skipped, so the splitter stays where it was.
                  if (tmp >= 0)
                  {
                        SplitPanel.SplitterDistance = tmp;
                  }
            }

            /**Refreshes the document views*/
            public void InvalidateDocument()
            {
                  // Both views draw the same document, so both are repainted.
                  DocumentView.Invalidate();
                  MarginView.Invalidate();
            }

            /**Shares the current document.*/
            private void shareDocumentToolStripMenuItem_Click(object sender, EventArgs e)
            {

                //no need to attempt to share a null document, check first
                if (Document != null)
                {

                    // Sharing is one-way, so an already shared document only gets a notice.
                    if (Document.Shared)
                    {
                        MessageBox.Show("Document is already shared!");
                    }
                    else
                    {
                        // The document is shared only on an explicit Yes. UpdateToolBar then runs
                        // on the main form, which Setup stored in Mediator.
                        if (MessageBox.Show("Are you sure you would like to Share this document with your group?\nNote: Once a document is shared it CANNOT be unshared.", "Document Sharing", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        {
                            //make the doc share
                            Document.Share();

                            //update the toolbar buttons
                            Mediator.UpdateToolBar();

                        }
                    }
                }
            }

            /**Sets up the doc after deserialization*/
            public void AfterDeSerialization(byte[] inkData)
            {
                  // Requires a document already assigned to the edit view. The document's
                  // SerializedConstructor receives the ink bytes along with both views to finish
                  // its setup.
                  DocumentView.Document.SerializedConstructor(DocumentView, inkData, MarginView);
            }
      }//end class
}//end namespace
