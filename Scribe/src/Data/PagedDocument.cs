/*
 * Holds a document of pages, each with layers of ink strokes and text blocks, serialized in binary
 * form with the ink data loaded separately. An InkOverlay attached to a surface collects strokes,
 * which are wrapped onto the selected page's local layer and, when the document is shared in a
 * network group, sent as single-stroke ink. Ink from peers comes back in through AddInkToPage. The
 * selected page index is shared by rendering, stroke capture and page navigation, and -1 means no
 * page is selected. After a load, OnDeserialization rebuilds the mutex, pen and page parents, and
 * SerializedConstructor is then called to restore the overlay and strokes.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Runtime.Serialization;
using System.Threading;

using Microsoft.Ink;
using System.Windows.Forms;

namespace Scribe.Data
{
[Serializable]
 public class PagedDocument : IDeserializationCallback
 {
  #region Fields
  private bool _Shared;
  private string _Name = "";
  private ArrayList _Pages = new ArrayList();
  /// <summary>
  /// Non-serialized fields are rebuilt after a load: the pen and mutex in OnDeserialization, the
  /// overlay in SerializedConstructor. The rest return to their defaults.
  /// </summary>
  [NonSerialized]
  private DrawingProperties _Pen;
  [NonSerialized]
  private InkOverlay _InkOverlay;
  [NonSerialized]
  private ScribeFile _Sfile;
  /// <summary>
  /// AddPage sets this to 0 when the first page is added; AddPages leaves it unchanged.
  /// </summary>
  private int _SelectedPageIndex = -1;
  private DocumentMode _Mode = DocumentMode.Pen;
  [NonSerialized]
  private bool _RenderAllLayers;
  [NonSerialized]
  private bool _HasChanged;
  [NonSerialized]
  private Mutex _Lock = new Mutex();
  /// <summary>
  /// Sent with each shared stroke; because it is serialized, a reloaded document keeps the same
  /// value.
  /// </summary>
  private Guid _Guid = Guid.NewGuid();
  #endregion //Fields

  #region Constructors

  public PagedDocument()
  {
   Setup("", null);
  }

  public PagedDocument(System.Windows.Forms.Control inkSurface)
  {
   Setup("", inkSurface);
  }

  public PagedDocument(string name)
  {
   Setup(name, null);
  }

  public PagedDocument(string name, System.Windows.Forms.Control inkSurface)
  {
   Setup(name, inkSurface);
  }
  #endregion //Constructors
     
  /// <summary>
  /// Runs after binary deserialization: attaches ink collection to the surface, then hands the
  /// saved strokes to their pages, then binds text blocks that have no parent control yet, margin
  /// notes to the margin surface.
  /// </summary>
  public void SerializedConstructor(System.Windows.Forms.Control inkSurface, byte[] inkData, System.Windows.Forms.Control marginSurface)
  {
   EnableInk(inkSurface);
   // EnableInk turns the overlay on; the saved mode decides whether it collects ink.
   Mode = _Mode;
   // LoadInk needs the overlay created by EnableInk, so with a null surface no strokes are loaded.
   LoadInk(inkData);
   foreach (Page p in _Pages)
   {
    foreach (Layer l in p.Layers)
    {
     foreach (TextBlock tb in l.TextBlocks)
     {
      // Only text blocks without a parent control are bound, so blocks that are already bound are
      // left alone.
      if (tb.ParentCtrl == null)
      {
       tb.ParentCtrl = tb.IsMargin ? marginSurface : inkSurface;
       tb.SerializedConstructor();
      }
     }
    }
   }
  }

  private void Setup(string name, System.Windows.Forms.Control inkSurface)
  {
   _Name = name;
   InitializePen();
   EnableInk(inkSurface);
  }
  

  /// <summary>
  /// This also runs after deserialization because the pen is not serialized, so saved pen settings
  /// are replaced by these defaults.
  /// </summary>
  void InitializePen()
  {
   _Pen = new DrawingProperties();
   _Pen.Color = Color.Black;
   _Pen.Width = 50f;
   _Pen.Font = new Font(FontFamily.GenericSansSerif, 12);
   _Pen.CustomColor = false;
  }
  #region InkOverlay Support

  private void EnableInk(System.Windows.Forms.Control inkSurface)
  {
   if (inkSurface != null)
   {
    // With no surface the overlay stays null, and no ink is collected.
    _InkOverlay = new InkOverlay(inkSurface);
    _InkOverlay.Enabled = true;
    // The overlay does not repaint ink itself; strokes are drawn by Render through the overlay's
    // Renderer.
    _InkOverlay.AutoRedraw = false;
    _InkOverlay.Stroke += new InkCollectorStrokeEventHandler(_InkOverlay_Stroke);
   }
  }

  #endregion //InkOverlay Support

  #region Properties
  public string Name
  {
   get { return _Name; }
   set { _Name = value; }
  }

  public DocumentMode Mode
  {
   get { return _Mode; }
   set 
   {
    // Only Pen mode collects ink; every other mode turns the overlay off so strokes are not
    // captured. A document without an ink surface has no overlay and only keeps the mode.
    if (_InkOverlay != null && value == DocumentMode.Pen)
    {
     _InkOverlay.Enabled = true;
    }
    else if (_InkOverlay != null)
    {
     _InkOverlay.Enabled = false;
    }
    _Mode = value;
   }
  }

  public bool Shared
  {
   get { return _Shared; }
   set { _Shared = value; }
  }

  public DrawingProperties DocPen
  {
   get { return _Pen; }
   set { _Pen = value; }
  }

  public InkOverlay InkOverlay
  {
   get { return _InkOverlay; }
   set { _InkOverlay = value; }
  }

  public ArrayList Pages
  {
   get { return _Pages; }
   set { _Pages = value; }
  }
  
  public Page SelectedPage
  {
   get 
   { 
    // Gives null when there are no pages or nothing is selected.
    if (_Pages.Count > 0 && _SelectedPageIndex >= 0)
    {
     Page p = (Page)_Pages[_SelectedPageIndex];
     if (p != null)
      return p;
    }
     return null;
   }
   set 
   {
    // A page not in the list is ignored; otherwise editing is turned off on the old page before
    // the index moves.
    int val = _Pages.IndexOf(value);
    if (val != -1)
    {
     DisableEditting(_SelectedPageIndex);
     _SelectedPageIndex = val;
    }
   }
  }

  public int SelectedPageIndex
  {
   get { return _SelectedPageIndex; }
   set 
   {
    if (_Pages.Count > 0)
    {
     Page p = (Page)_Pages[value];
     if (p != null)
     {
      DisableEditting(_SelectedPageIndex);
      _SelectedPageIndex = value;
     }
    }
   }
  }
  public Guid Guid
  {
   get { return _Guid; }
  }

  #region non serialized fields

  public bool RenderAllLayers
  {
   get { return _RenderAllLayers; }
   set { _RenderAllLayers = value; }
  }

  public bool HasChanged
  {
   get { return _HasChanged; }
   set { _HasChanged = value; }
  }
  #endregion //non serialized fields
  #endregion //Properties

  #region Public Methods

  /// <summary>
  /// Out-of-range indexes, including -1, are ignored.
  /// </summary>
  public void DisableEditting(int pageNumb)
  {
   if (pageNumb >= 0 && pageNumb < _Pages.Count)
   {
    Page p = (Page)_Pages[pageNumb];
    p.DisableEditting();
   }
  }
  

  /// <summary>
  /// Appends one page per image; unlike AddPage it neither selects a page nor sets HasChanged.
  /// </summary>
  public void AddPages(ArrayList imageList)
  {
   foreach (System.Drawing.Image img in imageList)
   {
    _Pages.Add(new Page(this, img));
   }
  }

  public void AddPage(Page p)
  {
   _Pages.Add(p);
   if (_SelectedPageIndex == -1)
   {
    _SelectedPageIndex = 0;
   }
   HasChanged = true;
  }

  /// <summary>
  /// Removes the selected page's strokes from the overlay's Ink before removing the page itself.
  /// The index then points at the page that moved into its place, or steps back when the last page
  /// was removed. For example, with 3 pages, deleting index 2 leaves index 1; deleting the only
  /// page leaves -1.
  /// </summary>
  public void DeletePage()
  {
   ArrayList strokes = SelectedPage.AllStrokes;
   foreach (StrokeWrapper sw in strokes)
   {
    _InkOverlay.Ink.DeleteStroke(sw.Stroke);
   }
   _Pages.RemoveAt(_SelectedPageIndex);
   // The later pages move up one, so their strokes are tagged with their new page index.
   for (int i = _SelectedPageIndex; i < _Pages.Count; i++)
    foreach (Layer l in ((Page)_Pages[i]).Layers)
     foreach (StrokeWrapper sw in l.Strokes)
      new StrokeWrapper(sw.Stroke, i, l.Guid);
   if (_SelectedPageIndex >= _Pages.Count)
   {
    _SelectedPageIndex--;
   }
   HasChanged = true;
  }

  /// <summary>
  /// Returns the new index, -1 when there are no pages, or -2 when already on the last page. From
  /// -1 it selects page 0. With 3 pages at index 2 it returns -2 and stays, though editing on that
  /// page has already been turned off.
  /// </summary>
  public int SelectNextPage()
  {
   if (_Pages.Count > 0)
   {
    DisableEditting(_SelectedPageIndex);
    if (_SelectedPageIndex == -1)
     _SelectedPageIndex = 0;
    else if (_SelectedPageIndex >= 0)
    {
     if (_SelectedPageIndex + 1 <= _Pages.Count - 1)
      _SelectedPageIndex++;
     else
      return -2;
    }
    return _SelectedPageIndex;
   }
   return -1;
  }

  /// <summary>
  /// Returns the new index, or -1 when there are no pages or the index is already 0 or -1; in the
  /// latter case editing on the current page is still turned off.
  /// </summary>
  public int SelectPrevPage()
  {
   if (_Pages.Count > 0)
   {
    DisableEditting(_SelectedPageIndex);
    if (_SelectedPageIndex > 0)
    {
     _SelectedPageIndex--;
     return _SelectedPageIndex;
    }
   }
   return -1;
  }

 public void Render(Graphics g, ArrayList guids, bool IsRenderingMargin)
  {
   // The mutex keeps renders on different threads from overlapping and is held for the whole draw.
   _Lock.WaitOne();
   if (SelectedPage != null)
   {
    if (_InkOverlay != null)
    {
     // The overlay's defaults follow the document pen, so strokes collected after this render use
     // the current pen color and width.
     _InkOverlay.DefaultDrawingAttributes.Color = _Pen.Color;
     _InkOverlay.DefaultDrawingAttributes.Width = _Pen.Width;
    }
    DocumentRenderArgs drArgs = null;
    if (_InkOverlay != null)
     drArgs = new DocumentRenderArgs(g, _InkOverlay.Renderer, IsRenderingMargin);
    else
     drArgs = new DocumentRenderArgs(g, IsRenderingMargin);
    // Without RenderAllLayers only the layers named in guids are drawn.
    if (!_RenderAllLayers)
    {
     SelectedPage.Render(drArgs, guids);
    }
    else
    {
     SelectedPage.Render(drArgs);
    }
   }
   _Lock.ReleaseMutex();
  }
  #endregion //Public Methods

  #region Private Worker Methods

  /// <summary>
  /// A stroke drawn while the local layer is disabled is cancelled. With no selected page or no
  /// local layer, the stroke stays in the overlay but is added to no page.
  /// </summary>
  private void _InkOverlay_Stroke(object sender, InkCollectorStrokeEventArgs e)
  {
   if (SelectedPage != null && SelectedPage.LocalLayer != null)
   {
    if (SelectedPage.LocalLayer.Enabled)
    {
     SelectedPage.LocalLayer.Strokes.Add(new StrokeWrapper(e.Stroke, _SelectedPageIndex, SelectedPage.LocalLayer.Guid));
     HasChanged = true;
     // The stroke is sent only when the document is shared and a group exists; it carries the
     // document Guid, page index and layer Guid so peers can place it.
     if (ScribeNetwork.Group != null && Shared)
     {
      INetworkObjProperties nProperties = new INetworkObjProperties(_Guid, _SelectedPageIndex, SelectedPage.LocalLayer.Guid);
      ScribeNetwork.Group.sendInk(SaveSingleStroke(e.Stroke),nProperties);
     }
    }
    else
     e.Cancel = true;
   }
  }

  #region Shared Inking

  /// <summary>
  /// Copies one stroke into a fresh Ink at its own bounding box and saves that Ink, so the bytes
  /// hold only this stroke.
  /// </summary>
  private byte[] SaveSingleStroke(Stroke strokeToSave)
  {
   Microsoft.Ink.Ink i = new Microsoft.Ink.Ink();
   Microsoft.Ink.Strokes s = strokeToSave.Ink.CreateStrokes();
   s.Add(strokeToSave);
   i.AddStrokesAtRectangle(s, s.GetBoundingBox());
   return i.Save();   
  }

  /// <summary>
  /// Data holding anything but exactly one stroke gives null, which AddInkToPage treats as nothing
  /// to add.
  /// </summary>
  private Stroke AddSingleStroke(byte[] strokeData)
  {
   Microsoft.Ink.Ink i = new Microsoft.Ink.Ink();
   i.Load(strokeData);
   if (i.Strokes.Count == 1)
   {
    InkOverlay.Ink.AddStrokesAtRectangle(i.Strokes, i.Strokes.GetBoundingBox());
    // The copy in the overlay's Ink is the page's stroke; the one in the temporary Ink is dropped.
    return InkOverlay.Ink.Strokes[InkOverlay.Ink.Strokes.Count - 1];
   }
   return null;
  }

  #endregion

/// <summary>
/// Loads all saved strokes into the overlay's Ink and attaches each one to the layer its extended
/// properties name. A stroke that lacks either property, or names a page out of range or an unknown
/// layer, stays in the Ink but on no page.
/// </summary>
private void LoadInk(byte[] inkBytes)
  {
   if (_InkOverlay != null)
   {
    _InkOverlay.Ink.Load(inkBytes);
    foreach (Stroke s in _InkOverlay.Ink.Strokes)
    {
     #region Correlate Strokes to Pages
     //Correlating Strokes to Pages
     ExtendedProperty ep;
     if (s.ExtendedProperties.DoesPropertyExist(Info.GlobalInfo.StrokeLayerLookup) && s.ExtendedProperties.DoesPropertyExist(Info.GlobalInfo.StrokePageLookup))
     {
      ep = s.ExtendedProperties[Info.GlobalInfo.StrokePageLookup];
      int pageLookup = (int)ep.Data;
      ExtendedProperty layerLookup = s.ExtendedProperties[Info.GlobalInfo.StrokeLayerLookup];
      string layerGuid = (string)layerLookup.Data;
      Page p = null;
      if (pageLookup >= 0 && pageLookup < _Pages.Count)
      {
       p = (Page)_Pages[pageLookup];
       if (p != null)
       {
        Layer l = p.FindLayer(layerGuid);
        if (l != null)
        {
         l.Strokes.Add(new StrokeWrapper(s));
        }
       }
      }
     }
     #endregion
    }
   }
  }

  #endregion //Private Worker Methods

  #region IDeserializationCallback Members

  /// <summary>
  /// Runs during deserialization, before SerializedConstructor: it rebuilds the mutex, resets the
  /// pen to its defaults and points each page back at this document.
  /// </summary>
  void IDeserializationCallback.OnDeserialization(object sender)
  {
   _Lock = new Mutex();
   InitializePen();
   foreach(Page p in _Pages)
   {
    p.Parent = this;
   }
  }

  #endregion

  #region Sharing/Networking Methods
  /// <summary>
  /// Marks the document shared and sends it to the group on a separate thread, so the caller does
  /// not wait for the send.
  /// </summary>
  public void Share()
  {
   _Shared = true;
   _Sfile = new ScribeFile(this);
   Thread t = new Thread(new ThreadStart(ShareThreadStart));
   t.Start();
  }

  private void ShareThreadStart()
  {
   if (_Sfile != null)
    ScribeNetwork.Group.sendDocument(_Sfile);
  }
  
  /// <summary>
  /// Network ink for an out-of-range page is dropped, as is all ink when the document has no
  /// overlay.
  /// </summary>
  public void AddInkToPage(string layerGuid, int pgNumb, byte[] inkData)
  {
   if (pgNumb < 0 || pgNumb >= Pages.Count)
    return;
   Page p = (Page)Pages[pgNumb];
   if (InkOverlay != null)
   {
    Microsoft.Ink.Stroke stroke = AddSingleStroke(inkData);
    if (stroke != null)
     p.AddNetworkObject(layerGuid, new StrokeWrapper(stroke, pgNumb, layerGuid));
   }
  }
  #endregion
 }
}
