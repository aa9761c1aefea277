/*
 * Hosts one template in an interactive canvas where the user hovers, selects, moves, resizes and
 * creates layout objects with the mouse. The picture box inside a scrolling panel shows a bitmap
 * rendered by the layout engine. Mouse handlers share a set of fields: press point, current point,
 * selected and hovered object, and the grabbed edge or corner. The paint handler reads those
 * fields to draw a live preview, and mouse-up writes the final geometry into the object in
 * template units by dividing pixel positions by ZoomLevel. The parent editor supplies drawing
 * mode, sample data and the slide list, and is told to refresh its fields or save the template
 * after each edit. Buttons raise events to the parent, while the context menu reorders, copies and
 * deletes entries in Template.Objects, whose order also decides which object a click hits first.
 */
using Mivanix.EslControl;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;


namespace EslServer
{
    /// <summary>
    /// A docked user control that edits a single EslTemplate on behalf of an EslImageEditor, which
    /// creates it and receives its button events.
    /// </summary>
    public class EslImageEditorField : UserControl
    {
        /// <summary>
        /// Parent editor; the constructor dereferences it at once. It supplies DrawMode,
        /// SampleData, SampleID, CurrentTemplates and ActiveEditorField, and receives
        /// UpdateObjectFields and UpdateXmlTemplate calls after edits.
        /// </summary>
        EslImageEditor TemplateEditor = null;
        /// <summary>
        /// The template being edited; painting and hit-testing return early while it is null.
        /// </summary>
        public EslTemplate Template { get; set; } = null;
        //Keep track of mouse related things
        private Point MousePressedPosition;
        /// <summary>
        /// True from MouseDown until MouseUp; MouseMove uses it to choose between drag tracking and
        /// hover detection, and painting hides the hover border while it is set.
        /// </summary>
        private bool MousePressed = false;
        /// <summary>
        /// Set once a pressed pointer has moved at least 3 pixels from the press point, for moves,
        /// resizes and new-object drags alike; mouse-up commits nothing without it and then clears
        /// it.
        /// </summary>
        private bool Resizing = false;
        /// <summary>
        /// Last pointer position in picture-box pixels, which are template units times ZoomLevel;
        /// while pressed it is clamped to the scaled template area.
        /// </summary>
        private Point MouseMovePosition;

        // Contains the handcons for the cursors
        private IntPtr IconPtr;

        /// <summary>
        /// Object under the pointer that gets the hover border; cleared on mouse leave, on deselect
        /// and whenever the drawing mode points at an object it cannot pick.
        /// </summary>
        private EslImgLayout.EslObject hoverObject = null;

        // All selected objects
        private List<EslImgLayout.EslObject> selectedObjects = new List<EslImgLayout.EslObject>();

        /// <summary>
        /// Owns the context menu and tooltip so that Dispose can release them together.
        /// </summary>
        private IContainer components = null;
        /// <summary>
        /// Canvas sized to the template times ZoomLevel; every mouse coordinate in this class is
        /// relative to it.
        /// </summary>
        private PictureBox pictureBoxEditor;
        /// <summary>
        /// Scrolling host that centers the canvas, accepts dropped files and carries the context
        /// menu.
        /// </summary>
        private Panel panelEditor;
        private Panel editorPanel;
        private Button closeButton;
        /// <summary>
        /// Read-only status line showing the pointer in template units and, during a drag, the drag
        /// delta; UpdateSelectedObject also writes its error text here.
        /// </summary>
        private TextBox pictureEditorTextbox;
        private ToolTip EditorToolTip;
        private ContextMenuStrip contextMenuEditor;
        private ToolStripMenuItem toolStripMenuItemSendToBack;
        private ToolStripMenuItem toolStripMenuItemSendBackward;
        private ToolStripMenuItem toolStripMenuItemBringForward;
        private ToolStripMenuItem toolStripMenuItemBringToFront;
        private ToolStripMenuItem toolStripMenuItemCopy;
        private ToolStripMenuItem toolStripMenuItemDelete;
        private Button AddButton;
        private Button CloneButton;
        private Button buttonImport;
        private Label labelDuration;
        /// <summary>
        /// Bound to Template.Duration; its range runs from the default minimum of 0 up to 100000,
        /// matching the label's milliseconds.
        /// </summary>
        private NumericUpDown numericUpDownDuration;
        private Button buttonColor;

        /// <summary>
        /// Single-selection view over selectedObjects: the getter returns the first entry or null,
        /// and the setter clears the list before adding, so within this class the list holds at
        /// most one object.
        /// </summary>
        public EslImgLayout.EslObject SelectedObject
        {
            get
            {
                if (selectedObjects.Count == 0)
                    return null;
                else
                    return selectedObjects[0];
            }
            set
            {
                selectedObjects.Clear();
                if (value != null)
                    selectedObjects.Add(value);
            }
        }


        // Keep trach of which part of an object is being selected
        [Flags]
        enum SelectedParts
        {
            None = 0,
            /// <summary>
            /// Flag values combine for corners, so the top-left grip is Top | Left = 5 and the
            /// bottom-right grip is Bottom | Right = 10; Center = 16 stands for grabbing the body
            /// to move it.
            /// </summary>
            Top = 1,
            Bottom = 2,
            Left = 4,
            Right = 8,
            Center = 16

        }

        /// <summary>
        /// Scale from template units to screen pixels. Below 1 every pen is one pixel wide and
        /// press snapping is skipped; at or above 1 its integer part is the pen width and the snap
        /// step.
        /// </summary>
        public float ZoomLevel { get; set; } = 1.0F;

        /// <summary>
        /// Part of the selected object under the pointer, written by FocusedDrawingObject on each
        /// unpressed move and used only to choose the resize cursor.
        /// </summary>
        SelectedParts hoveredPart = SelectedParts.None;
        /// <summary>
        /// Part grabbed at MouseDown; it drives the live border preview while dragging and the
        /// geometry written on MouseUp.
        /// </summary>
        SelectedParts selectedPart = SelectedParts.None;
        /// <summary>
        /// Custom crosshair cursor currently owned by this control; it is disposed, and its icon
        /// handle destroyed, before a new one replaces it.
        /// </summary>
        Cursor _crossCursor = null;

        /// <summary>
        /// Pointer-inside flags for the panel and the canvas, both starting true; HasFocus needs at
        /// least one of them, so keyboard delete and nudge act only while the pointer is over the
        /// editor.
        /// </summary>
        bool _PanelHasFocus = true;
        bool _PictureBoxHasFocus = true;

        /// <summary>
        /// Raised by the close button with this field as argument so the parent can remove it.
        /// </summary>
        public delegate void RemoveEditorFieldDelegate(EslImageEditorField editorField);
        public event RemoveEditorFieldDelegate RemoveEditorFieldEvent;

        /// <summary>
        /// Raised by the clone button so the parent can duplicate this field's template.
        /// </summary>
        public delegate void CloneTemplateDelegate(EslImageEditorField editorField);
        public event CloneTemplateDelegate CloneTemplateEvent;

        /// <summary>
        /// Raised by the add button so the parent can add a new template next to this one.
        /// </summary>
        public delegate void AddTemplateDelegate(EslImageEditorField editorField);
        public event AddTemplateDelegate AddTemplateEvent;

        /// <summary>
        /// Raised by the import button so the parent can load images into this field.
        /// </summary>
        public delegate void ImportImagesDelegate(EslImageEditorField editorField);
        public event ImportImagesDelegate ImportImagesEvent;

        /// <summary>
        /// Releases the icon handle made by Bitmap.GetHicon; crossCursor calls it when the cursor
        /// built from that handle is replaced.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        extern static bool DestroyIcon(IntPtr handle);

        /// <summary>
        /// InitializeComponent has to run first because UpdateControls touches the buttons.
        /// Subscribing to UpdateSelectedObjectsEvent lets edits made in the parent's fields flow
        /// into the selected object here.
        /// </summary>
        public EslImageEditorField(EslImageEditor parent, EslTemplate template)
        {
            InitializeComponent();
            TemplateEditor = parent;
            TemplateEditor.UpdateSelectedObjectsEvent += UpdateSelectedObject;

            Dock = DockStyle.Fill;
            Template = template;
            UpdateControls(true);
        }

        /// <summary>
        /// True only when the template has a non-empty Variant whose first character maps to a
        /// variant with at least 8 bits per pixel; a variant reporting Bpp 4, for example, gives
        /// false.
        /// </summary>
        public bool SlideShowSupport
        {
            get
            {
                if (Template != null && !string.IsNullOrEmpty(Template.Variant))
                {
                    VariantInfo vinfo = EslVariantInfo.Info(Template.Variant[0]);
                    if (vinfo.Bpp >= 8)
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Layer buttons appear when a template exists and either the database supports layers or
        /// the variant supports slideshows.
        /// </summary>
        public bool LayerSupport
        {
            get
            {
                if (Template != null && (DatabaseHelper.SupportsLayers || SlideShowSupport))
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Shows add, clone and close only with layer support, and the slideshow controls only with
        /// slideshow support; passing false hides them all.
        /// </summary>
        void UpdateControls(bool enabled)
        {
            bool visible = LayerSupport == true && enabled == true;

            closeButton.Visible = visible;
            AddButton.Visible = visible;
            CloneButton.Visible = visible;

            if (SlideShowSupport == true && enabled == true)
            {
                buttonImport.Visible = true;
                labelDuration.Visible = true;
                numericUpDownDuration.Visible = true;
                // Assigning Value raises ValueChanged, which writes the same duration back to the
                // template; Template.Duration must lie between 0 and 100000 or the assignment
                // throws.
                numericUpDownDuration.Value = Template.Duration;
                buttonColor.Visible = true;

                // The uint to int cast keeps the bit pattern, so an opaque value such as
                // 0xFF0000FF becomes a negative int that Color.FromArgb still reads with alpha
                // 255.
                uint bgColor = (uint)EslImgLayout.ParseColor(Template.BackGroundColor, null);

                buttonColor.BackColor = Color.FromArgb((int)bgColor);
            }
            else
            {
                buttonImport.Visible = false;
                numericUpDownDuration.Visible = false;
                labelDuration.Visible = false;
                buttonColor.Visible = false;
            }
        }

        /// <summary>
        /// Exposes the inner scrolling panel to the parent editor.
        /// </summary>
        public Panel panelEditorx
        {
            get { return panelEditor; }
        }

        /// <summary>
        /// Centers the canvas when the panel is larger than the scaled template, otherwise pins it
        /// at 0 so the panel's scroll bars reach all of it. With panel width 426, template width
        /// 200 and zoom 2, x = (426 - 400) / 2 = 13; with width 296 the scaled 592 exceeds 426, so
        /// x = 0. When disabled, only the buttons are hidden and the canvas is left as it was.
        /// </summary>
        public void Update(bool enabled)
        {
            if (enabled && Template != null)
            {
                pictureBoxEditor.Visible = true;
                pictureBoxEditor.Location = new Point(panelEditor.Width < (int)(Template.Width * ZoomLevel) ? 0 : (panelEditor.Width - (int)(Template.Width * ZoomLevel)) / 2,
                                                       panelEditor.Height < (int)(Template.Height * ZoomLevel) ? 0 : (panelEditor.Height - (int)(Template.Height * ZoomLevel)) / 2);
                pictureBoxEditor.Size = new Size((int)(Template.Width * ZoomLevel), (int)(Template.Height * ZoomLevel));
                pictureBoxEditor.SizeMode = PictureBoxSizeMode.Zoom;
                pictureBoxEditor.Refresh();

                UpdateControls(true);
            }
            else
            {
                UpdateControls(false);
            }
        }

        /// <summary>
        /// Stores the position, then either tracks the drag or finds the hovered object (which also
        /// refreshes hoveredPart through the out argument), updates the tooltip and repaints on
        /// every move so hover and drag previews follow the pointer.
        /// </summary>
        private void pictureBoxEditor_MouseMove(object sender, MouseEventArgs e)
        {
            //Keep track of mouse position
            MouseMovePosition = e.Location;

            //If mouse is pressed then resize/move selected object
            if (MousePressed)
                picBoxEditor_MouseMoveWhenPressed();

            //If mouse is not pressed, we focus the object the mouse is over.
            if (!MousePressed)
                picBoxEditor_MouseMoveWhenNotPressed(FocusedDrawingObject(MouseMovePosition, out hoveredPart));

            //Handle the tooltip to see the name of the drag/focus object
            if (hoverObject != null)
            {
                // The tooltip is reset only when its text differs; setting it on every move would
                // keep restarting it.
                string tooltip = hoverObject.ToString();
                if (string.IsNullOrEmpty(tooltip))
                    tooltip = "Select Type";

                if (!EditorToolTip.GetToolTip(pictureBoxEditor).Equals(tooltip))
                    EditorToolTip.SetToolTip(pictureBoxEditor, tooltip);
            }
            else
            {
                //Clear the tooltip since we are not hovering anything
                if (!string.IsNullOrEmpty(EditorToolTip.GetToolTip(pictureBoxEditor)))
                    EditorToolTip.SetToolTip(pictureBoxEditor, "");
            }

            //Get the picture box to refresh since we got a new position of the mouse so we need it to be repainted.
            //Otherwise hovering and stuff probably wont be painted.
            pictureBoxEditor.Refresh();
        }


        // The mouse is not pressed while moving it
        private void picBoxEditor_MouseMoveWhenNotPressed(EslImgLayout.EslObject fObject)
        {
            //If there is a drawing object is focused...
            if (fObject != null)
            {
                //If we are not drawing anything or the hovered object is already the selected object
                if (TemplateEditor.DrawMode == DrawingMode.SELECT || SelectedObject == fObject)
                    picBoxEditor_SetCursorStyleOnSelectedObject(fObject);
                else //We are drawing something, but the mouse points at somewhere/somehting where the cursor cant change, which is illegal when drawing
                {
                    // Crosshair for drawing modes: the bitmap is 10 * zoom pixels square and the
                    // pen width is the integer zoom with a minimum of 1, so zoom 2.5 gives a 25x25
                    // cursor with a 2-pixel pen.
                    Cursor = crossCursor(new Pen(Color.Gray, (ZoomLevel < 1.0F) ? 1 : (int)ZoomLevel),
                                          Brushes.Gray,
                                          "", (int)(10 * ZoomLevel), (int)(10 * ZoomLevel));

                    // In a drawing mode another object under the pointer is not a hover target, so
                    // no hover border is drawn over it.
                    hoverObject = null;
                }
            }
            else //There is no object focued which means we might be drawing something
            {

                //If we dont have anything to draw in drawMode, we want the select cursor
                if (TemplateEditor.DrawMode == DrawingMode.SELECT)
                    Cursor = Cursors.Default;
                else //If we are drawing something
                    Cursor = crossCursor(new Pen(Color.Gray, (int)((ZoomLevel < 1.0F) ? 1 : ZoomLevel)),
                                         Brushes.Gray,
                                         "", (int)(10 * ZoomLevel), (int)(10 * ZoomLevel));

                // Nothing under the pointer, so any previous hover border is dropped.
                hoverObject = null;
            }
        }

        // If an object is selected (focused)
        private void picBoxEditor_SetCursorStyleOnSelectedObject(EslImgLayout.EslObject fObject)
        {
            //If the SelectedObject is NULL (No object is selected) then we need to change the hoverObject so we can draw border around it as well.
            if (SelectedObject == null)
            {
                // The move cursor is set only when hovering starts from nothing; moving between
                // objects keeps the current cursor.
                if (hoverObject == null)
                    Cursor = Cursors.SizeAll;

                hoverObject = fObject;
            }
            else //There is a selected object
            {
                //The focued object is also the selected object, ie which part is hovered (left,right,center etc)
                if (SelectedObject == fObject)
                {
                    // Single edges give the vertical or horizontal resize cursor, the
                    // top-left/bottom-right and top-right/bottom-left corner pairs give the
                    // matching diagonal cursors, and Center gives the move cursor; None leaves the
                    // cursor unchanged.
                    if (hoveredPart == SelectedParts.Top || hoveredPart == SelectedParts.Bottom)
                        Cursor = Cursors.SizeNS;
                    else if (hoveredPart == SelectedParts.Left || hoveredPart == SelectedParts.Right)
                        Cursor = Cursors.SizeWE;
                    else if (hoveredPart == (SelectedParts.Top | SelectedParts.Left) || hoveredPart == (SelectedParts.Bottom | SelectedParts.Right))
                        Cursor = Cursors.SizeNWSE;
                    else if (hoveredPart == (SelectedParts.Top | SelectedParts.Right) || hoveredPart == (SelectedParts.Bottom | SelectedParts.Left))
                        Cursor = Cursors.SizeNESW;
                    else if (hoveredPart == SelectedParts.Center)
                        Cursor = Cursors.SizeAll;
                }
                else
                {
                    // The pointer is over an object other than the selected one, so it becomes the
                    // hover target with a move cursor.
                    Cursor = Cursors.SizeAll;
                    hoverObject = fObject;
                }
            }
        }

        // The mouse is pressed while moving it
        private void picBoxEditor_MouseMoveWhenPressed()
        {
            //When mouse is pressed, but before we move, we allow a small delta which indicates we just wanted to click. Not moving.
            if (!Resizing)
            {
                // A 3-pixel dead zone separates a click from a drag: pressing at (100,50) and
                // moving to (102,52) is still a click, while (103,50) starts a drag. Once set, the
                // flag stays on until mouse up.
                if (MouseMovePosition.X - MousePressedPosition.X >= 3) Resizing = true;
                else if (MousePressedPosition.X - MouseMovePosition.X >= 3) Resizing = true;
                else if (MouseMovePosition.Y - MousePressedPosition.Y >= 3) Resizing = true;
                else if (MousePressedPosition.Y - MouseMovePosition.Y >= 3) Resizing = true;
            }

            // Clamping keeps previews and committed geometry inside the scaled template; with
            // width 200 and zoom 2 an X of 450 becomes 400.
            if (MouseMovePosition.X < 0)
                MouseMovePosition.X = 0;
            else if (MouseMovePosition.X >= Template.Width * ZoomLevel)
                MouseMovePosition.X = (int)(Template.Width * ZoomLevel);

            if (MouseMovePosition.Y < 0)
                MouseMovePosition.Y = 0;
            else if (MouseMovePosition.Y > Template.Height * ZoomLevel)
                MouseMovePosition.Y = (int)(Template.Height * ZoomLevel);

            // Coordinates are shown in template units, so a pointer at (120,60) with zoom 2 reads
            // (60,30).
            pictureEditorTextbox.Text = string.Format("({0},{1})", MouseMovePosition.X / ZoomLevel, MouseMovePosition.Y / ZoomLevel);
            if (Resizing)
            {
                // During a drag the offset from the press point is appended after a tab, also in
                // template units.
                pictureEditorTextbox.Text += string.Format("\t({0},{1})", (MouseMovePosition.X - MousePressedPosition.X) / ZoomLevel,
                                                                          (MouseMovePosition.Y - MousePressedPosition.Y) / ZoomLevel);
            }
        }

        /// <summary>
        /// Paints the template objects, borders etc.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void pictureBoxEditor_Paint(object sender, PaintEventArgs e)
        {
            //Cant paint without template
            if (Template == null)
                return;

            //Draw the template with objects and stuff
            if (Template.Objects != null)
                picBoxEditor_PaintDrawTemplateObjects(e);

            //Draw the border around the focused object
            if (hoverObject != null && !MousePressed)
                picBoxEditor_PaintDrawBorderAroundHoveredObject(e);

            //Draw dotted line when dragging stuff AND there is no drawing TYPE selected
            if (SelectedObject != null)
                picBoxEditor_PaintDrawBorderAroundSelectedObject(e);
            else if (MousePressed && TemplateEditor.DrawMode != DrawingMode.SELECT && SelectedObject == null)
                picBoxEditor_PaintDrawDottedBorderForNewObject(e);
        }

        /// <summary>
        /// Rubber band for a new object: the press and current points are normalized to a top-left
        /// origin and a positive size, so dragging up or left works too. Section mode draws it
        /// purple and across the whole template width, other modes orange.
        /// </summary>
        private void picBoxEditor_PaintDrawDottedBorderForNewObject(PaintEventArgs e)
        {
            Pen p = null;
            // Pen width is the integer zoom with a minimum of 1, as elsewhere in this class.
            if (TemplateEditor.DrawMode != DrawingMode.SECTION || Template == null)
                p = new Pen(Brushes.Orange, (int)((ZoomLevel < 1.0F) ? 1 : ZoomLevel));
            else
                p = new Pen(Brushes.Purple, (int)((ZoomLevel < 1.0F) ? 1 : ZoomLevel));

            // A dotted line marks the band as a proposal; nothing exists in the template until
            // mouse up.
            p.DashStyle = DashStyle.Dot;

            //Calculate the origo of the rectangle
            Point origo = new Point(MouseMovePosition.X > MousePressedPosition.X ? MousePressedPosition.X : MouseMovePosition.X,
                                    MouseMovePosition.Y > MousePressedPosition.Y ? MousePressedPosition.Y : MouseMovePosition.Y);

            //Calculate the length of the rectangle
            Size rect = new Size(MouseMovePosition.X > MousePressedPosition.X ? MouseMovePosition.X - origo.X : MousePressedPosition.X - origo.X,
                                 MouseMovePosition.Y > MousePressedPosition.Y ? MouseMovePosition.Y - origo.Y : MousePressedPosition.Y - origo.Y);

            // DrawRectangle includes the right and bottom edge, so one pixel is taken off each
            // size; pressing at (10,10) and moving to (40,30) gives origin (10,10), size 30x20,
            // drawn as 29x19.
            if (TemplateEditor.DrawMode != DrawingMode.SECTION || Template == null)
                e.Graphics.DrawRectangle(p, origo.X, origo.Y, rect.Width - 1, rect.Height - 1);
            else
                e.Graphics.DrawRectangle(p, 0, origo.Y, (int)((Template.Width - 1) * ZoomLevel), rect.Height - 1);
        }

        /// <summary>
        /// Scales the selected object's border to pixels and, while it is dragged, previews the
        /// result. Grabbed edges follow the pointer but stop one pixel short of the opposite edge,
        /// and a center drag shifts the whole rectangle by the pointer delta.
        /// </summary>
        private void picBoxEditor_PaintDrawBorderAroundSelectedObject(PaintEventArgs e)
        {
            SKRect border = SelectedObject.Border;
            Point origo = new Point((int)(border.Left * ZoomLevel),
                                    (int)(border.Top * ZoomLevel));

            Point endPoint = new Point((int)(border.Right * ZoomLevel),
                                       (int)(border.Bottom * ZoomLevel));

            //If mouse is pressed while dragging, we create a illusion that the border is moving in real time...
            if (MousePressed && selectedPart != SelectedParts.None)
            {
                // With Left 10, Right 50 and zoom 2 the pixel edges are 20 and 100; dragging the
                // left edge to x = 120 clamps it to 99.
                if (selectedPart != SelectedParts.Center)
                {
                    if ((selectedPart & SelectedParts.Left) != 0)
                        origo.X = MouseMovePosition.X < endPoint.X - 1 ? MouseMovePosition.X : endPoint.X - 1;
                    if ((selectedPart & SelectedParts.Right) != 0)
                        endPoint.X = MouseMovePosition.X > origo.X + 1 ? MouseMovePosition.X : origo.X + 1;
                    if ((selectedPart & SelectedParts.Top) != 0)
                        origo.Y = MouseMovePosition.Y < endPoint.Y - 1 ? MouseMovePosition.Y : endPoint.Y - 1;
                    if ((selectedPart & SelectedParts.Bottom) != 0)
                        endPoint.Y = MouseMovePosition.Y > origo.Y + 1 ? MouseMovePosition.Y : origo.Y + 1;
                }
                else
                {
                    // The move preview adds the raw pixel delta; mouse-up later divides the same
                    // delta by ZoomLevel.
                    origo.X += MouseMovePosition.X - MousePressedPosition.X;
                    endPoint.X += MouseMovePosition.X - MousePressedPosition.X;
                    origo.Y += MouseMovePosition.Y - MousePressedPosition.Y;
                    endPoint.Y += MouseMovePosition.Y - MousePressedPosition.Y;
                }
            }

            Size length = new Size(endPoint.X - origo.X, endPoint.Y - origo.Y);
            Pen p = null;

            // Section objects always span the full width from x = 0 and are drawn in purple,
            // whatever their stored X and Width.
            if (SelectedObject.Section != null && Template != null)
            {
                origo.X = 0;
                length.Width = (int)((Template.Width - 1) * ZoomLevel);

                p = new Pen(Brushes.Purple, (int)((ZoomLevel < 1.0F) ? 1 : ZoomLevel));
            }
            else
            {
                p = new Pen(Brushes.Orange, (int)((ZoomLevel < 1.0F) ? 1 : ZoomLevel));
            }

            e.Graphics.DrawRectangle(p, origo.X, origo.Y, length.Width, length.Height);
        }

        /// <summary>
        /// Same scaling as the selected border, but without drag preview; ordinary objects get a
        /// green-yellow frame, sections a purple full-width one.
        /// </summary>
        private void picBoxEditor_PaintDrawBorderAroundHoveredObject(PaintEventArgs e)
        {
            //Draw the border around the drawinObject that is hovered... (the one that the mouse points at, (hover))
            SKRect border = hoverObject.Border;
            Point origo = new Point((int)(border.Left * ZoomLevel),
                                    (int)(border.Top * ZoomLevel));

            Size length = new Size((int)(border.Width * ZoomLevel),
                                   (int)(border.Height * ZoomLevel));

            Pen p;
            if (hoverObject.Section != null && Template != null)
            {
                origo.X = 0;
                length.Width = (int)((Template.Width - 1) * ZoomLevel);

                p = new Pen(Brushes.Purple, (int)((ZoomLevel < 1.0F) ? 1 : ZoomLevel));
            }
            else
            {
                p = new Pen(Brushes.GreenYellow, (int)((ZoomLevel < 1.0F) ? 1 : ZoomLevel));
            }

            e.Graphics.DrawRectangle(p, origo.X, origo.Y, length.Width, length.Height);
        }

        /// <summary>
        /// Draws the template, used to preview
        /// </summary>
        /// <param name="e"></param>
        private void picBoxEditor_PaintDrawTemplateObjects(PaintEventArgs e)
        {
            // Renders into a single SKBitmap passed by reference, so each CreateBitmap call draws
            // over the result of the one before. HideLayerMode renders only this template;
            // otherwise each slide in CurrentTemplates is rendered in list order. Outside preview
            // mode the active field's template gets scale argument 2 when zoomed below 1 and 1
            // otherwise, while every other slide gets 0 and a final false.
            try
            {
                // The link carries the template's variant plus the parent's sample id for the
                // render.
                EslLink link = new EslLink(Template.Variant) { UniqueId = TemplateEditor.SampleID };

                List<EslTemplate> slides = TemplateEditor.CurrentTemplates;

                SKBitmap image = null;
                if (TemplateEditor.HideLayerMode)
                {
                    if (TemplateEditor.PreviewMode)
                        EslImgLayout.CreateBitmap(ref image, Template, TemplateEditor.SampleData, true, 0, link, true);
                    else
                        EslImgLayout.CreateBitmap(ref image, Template, TemplateEditor.SampleData, true, ZoomLevel < 1.0F ? 2 : 1, link, true);
                }
                else
                {
                    if (slides != null)
                    {
                        foreach (EslTemplate template in slides)
                        {
                            if (TemplateEditor.PreviewMode)
                                EslImgLayout.CreateBitmap(ref image, template, TemplateEditor.SampleData, true, 0, link, true);
                            else if (template.Equals(TemplateEditor.ActiveEditorField.Template))
                                EslImgLayout.CreateBitmap(ref image, template, TemplateEditor.SampleData, true, ZoomLevel < 1.0F ? 2 : 1, link, true);
                            else
                                EslImgLayout.CreateBitmap(ref image, template, TemplateEditor.SampleData, true, 0, link, false);
                        }
                    }
                }

                // SkiaSharp output is encoded as PNG and decoded into a GDI+ bitmap so the
                // WinForms Graphics can draw it; both bitmaps are disposed after each paint.
                if (image != null)
                {
                    // Nearest-neighbour sampling keeps template pixels as sharp blocks when the
                    // image is stretched by ZoomLevel.
                    e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
                    using (SKData imgdata = image.Encode(SKEncodedImageFormat.Png, 100))
                    {
                        using (MemoryStream ms = new MemoryStream())
                        {
                            imgdata.SaveTo(ms);
                            ms.Position = 0;
                            System.Drawing.Bitmap img = (System.Drawing.Bitmap)System.Drawing.Bitmap.FromStream(ms);
                            e.Graphics.DrawImage(img, 0, 0, (int)(Template.Width * ZoomLevel), (int)(Template.Height * ZoomLevel));
                            img.Dispose();
                        }
                    }
                    image.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Render errors are logged and painting goes on, so the borders are still drawn
                // over an empty canvas.
                EslController.LogException(ex.Message);
            }
        }

        /// <summary>
        /// After leaving the canvas HasFocus depends only on the panel flag; the hover border and
        /// cursor are reset.
        /// </summary>
        private void pictureBoxEditor_MouseLeave(object sender, EventArgs e)
        {
            _PictureBoxHasFocus = false;

            //Change cursor
            Cursor = Cursors.Default;
            hoverObject = null;

            //Refresh the picturebox
            pictureBoxEditor.Refresh();
        }

        /// <summary>
        /// Entering the canvas restores the crosshair in drawing modes and the arrow in select
        /// mode.
        /// </summary>
        private void pictureBoxEditor_MouseEnter(object sender, EventArgs e)
        {
            _PictureBoxHasFocus = true;

            if (TemplateEditor.DrawMode != DrawingMode.SELECT)
                Cursor = crossCursor(new Pen(Color.Gray, (ZoomLevel < 1.0F) ? 1 : (int)ZoomLevel),
                                     Brushes.Gray,
                                     "", (int)(10 * ZoomLevel), (int)(10 * ZoomLevel));
            else
                Cursor = Cursors.Default;
        }



        /// <summary>
        /// Starts a click or drag: records the snapped press point, finds what was hit and which
        /// part of it, updates the selection and discards an empty object that is being left.
        /// </summary>
        private void pictureBoxEditor_MouseDown(object sender, MouseEventArgs e)
        {
            //Mouse is now pressed...
            MousePressed = true;

            MousePressedPosition = e.Location;
            // Snaps the press point down to the integer zoom step so it falls on a template pixel
            // boundary; at zoom 3 an X of 100 becomes 99, and at zoom 2.5 the step is 2.
            // Hit-testing below uses the unsnapped e.Location.
            MousePressedPosition.X -= (ZoomLevel < 1.0F) ? 0 : MousePressedPosition.X % (int)ZoomLevel;
            MousePressedPosition.Y -= (ZoomLevel < 1.0F) ? 0 : MousePressedPosition.Y % (int)ZoomLevel;

            //We need to check if where clicked on already has a object, and also a part of that object so we know wether to move or resize
            EslImgLayout.EslObject lastSelected = SelectedObject;
            // The out argument sets selectedPart, which drives the rest of the drag.
            EslImgLayout.EslObject fObject = FocusedDrawingObject(e.Location, out selectedPart);
            if (fObject != null)
            {
                // In a drawing mode, a click on an object other than the current selection clears
                // the selection so a new object can be drawn. Otherwise section objects are
                // selectable only in SECTION mode and other objects only outside it, so select
                // mode never picks a section.
                if (TemplateEditor.DrawMode != DrawingMode.SELECT && SelectedObject != fObject)
                    SelectedObject = null;
                else if (TemplateEditor.DrawMode == DrawingMode.SECTION && fObject.Section != null)
                    SelectedObject = fObject;
                else if (TemplateEditor.DrawMode != DrawingMode.SECTION && fObject.Section == null)
                    SelectedObject = fObject;
                else
                    SelectedObject = null;
            }
            else
            {
                SelectedObject = null;
                hoverObject = null;
            }

            //Remove last selected if not empty before unselecting...
            if (lastSelected != null && SelectedObject != lastSelected && ObjectIsEmpty(lastSelected))
            {
                // An object left with no content (see ObjectIsEmpty) is removed from the template
                // as soon as the selection moves away from it.
                Template.Objects.Remove(lastSelected);
            }

            // Lets the parent show the newly selected object's values in its fields.
            if (SelectedObject != null)
                TemplateEditor.UpdateObjectFields();
        }


        /// <summary>
        /// Ends a press: with a selection it commits the move or resize; with no selection after a
        /// real drag in a drawing mode it creates a new object. Resizing is cleared only after both
        /// helpers have read it.
        /// </summary>
        private void pictureBoxEditor_MouseUp(object sender, MouseEventArgs e)
        {
            //Mouse is no longer pressed if its been pressed..
            MousePressed = false;

            //If there is a Template to mess with...
            if (SelectedObject != null)
            {
                picBoxEditor_MouseUpOnSelectedObject();
            }
            else if (SelectedObject == null && Resizing && TemplateEditor.DrawMode != DrawingMode.SELECT)
            {
                picBoxEditor_MouseUpOnResize();
            }

            // Runs after every release so the parent's fields match the result, including a
            // cleared selection.
            TemplateEditor.UpdateObjectFields();

            //Resizing done, - false
            Resizing = false;

            //Force redraw
            pictureBoxEditor.Refresh();
        }

        /// <summary>
        /// Mouse up event when an object is selected (focused)
        /// </summary>
        private void picBoxEditor_MouseUpOnSelectedObject()
        {
            // Writes the dragged geometry into the selected object in template units and saves the
            // template; failures are logged.
            try
            {
                // A click without a drag leaves the object unchanged.
                if (!Resizing) //If we didnt MOVE SelectedObject, we dont process...
                    return;

                // Current bounds in template units, used to keep each moved edge at least one unit
                // away from its opposite edge.
                Point origo = new Point(SelectedObject.X, SelectedObject.Y);
                Point endPoint = new Point(SelectedObject.X + SelectedObject.Width,
                               SelectedObject.Y + SelectedObject.Height);

                if (selectedPart != SelectedParts.Center)
                {
                    Point P = default;
                    // P gets a value only on the grabbed axes; the others stay 0 and are not
                    // applied below.
                    if ((selectedPart & SelectedParts.Top) != 0)
                        P.Y = MouseMovePosition.Y / ZoomLevel < endPoint.Y - 1 ? (int)(MouseMovePosition.Y / ZoomLevel) : endPoint.Y - 1;
                    if ((selectedPart & SelectedParts.Bottom) != 0)
                        P.Y = MouseMovePosition.Y / ZoomLevel > origo.Y + 1 ? (int)(MouseMovePosition.Y / ZoomLevel) : origo.Y + 1;
                    if ((selectedPart & SelectedParts.Left) != 0)
                        P.X = MouseMovePosition.X / ZoomLevel < endPoint.X - 1 ? (int)(MouseMovePosition.X / ZoomLevel) : endPoint.X - 1;
                    if ((selectedPart & SelectedParts.Right) != 0)
                        P.X = MouseMovePosition.X / ZoomLevel > origo.X + 1 ? (int)(MouseMovePosition.X / ZoomLevel) : origo.X + 1;

                    // The new edge is clamped to the template, for example X = -5 becomes 0.
                    if (P.X < 0)
                        P.X = 0;
                    else if (P.X > Template.Width)
                        P.X = Template.Width;

                    if (P.Y < 0)
                        P.Y = 0;
                    else if (P.Y > Template.Height)
                        P.Y = Template.Height;

                    // Ordinary objects take the new horizontal edge; sections are reset to X 0 and
                    // the full template width.
                    if (SelectedObject.Section == null || Template == null)
                    {
                        if ((selectedPart & SelectedParts.Left) != 0)
                        {
                            // Moving the left edge keeps the right edge fixed: X 20, Width 30
                            // dragged to P.X 15 gives Width 35 and X 15, so the right edge stays
                            // at 50.
                            SelectedObject.Width += (short)(SelectedObject.X - P.X);
                            SelectedObject.X = (short)P.X;
                        }
                        else if ((selectedPart & SelectedParts.Right) != 0)
                        {
                            SelectedObject.Width = (short)(P.X - SelectedObject.X);
                        }
                    }
                    else
                    {
                        SelectedObject.X = 0;
                        SelectedObject.Width = (short)Template.Width;
                    }

                    // Vertical edges follow the same rule as horizontal ones: the top edge moves Y
                    // and Height together, the bottom edge changes only Height.
                    if ((selectedPart & SelectedParts.Top) != 0)
                    {
                        SelectedObject.Height += (short)(SelectedObject.Y - P.Y);
                        SelectedObject.Y = (short)P.Y;
                    }
                    else if ((selectedPart & SelectedParts.Bottom) != 0)
                    {
                        SelectedObject.Height = (short)(P.Y - SelectedObject.Y);
                    }
                }
                else
                {
                    // A move shifts by the pixel delta in template units, truncated by the short
                    // cast; a 7-pixel drag at zoom 2 moves 3 units.
                    SelectedObject.X += (short)((MouseMovePosition.X - MousePressedPosition.X) / ZoomLevel);
                    SelectedObject.Y += (short)((MouseMovePosition.Y - MousePressedPosition.Y) / ZoomLevel);
                }

                // Saves the changed geometry to the template's XML.
                TemplateEditor.UpdateXmlTemplate();
            }
            catch (Exception ex)
            {
                EslController.LogException("EslImageEditorField, OnMouseUp when object selected: " + ex.Message);
            }
        }

        /// <summary>
        /// mouse up event when an object is not selected (focused) which means we "RESIZE" AKA "CREATES NEW OBJECT"
        /// </summary>
        private void picBoxEditor_MouseUpOnResize()
        {
            // Turns the rubber band into a new object once it is large enough, then selects it,
            // adds it and, in image mode, asks for a file.
            try
            {
                //Calculate origo
                Point origo = new Point((MouseMovePosition.X > MousePressedPosition.X) ? MousePressedPosition.X : MouseMovePosition.X,
                                        (MouseMovePosition.Y > MousePressedPosition.Y) ? MousePressedPosition.Y : MouseMovePosition.Y);

                //Calculate length by using math ABS (Yeah i know theres a function for it, which i didnt know needless to say...)
                Point length = new Point((MouseMovePosition.X > MousePressedPosition.X) ? MouseMovePosition.X - origo.X : MousePressedPosition.X - origo.X,
                                         (MouseMovePosition.Y > MousePressedPosition.Y) ? MouseMovePosition.Y - origo.Y : MousePressedPosition.Y - origo.Y);

                // A zero extent becomes 1 so the size check and the new object never use a zero
                // length.
                if (length.X == 0)
                    length.X = 1;
                if (length.Y == 0)
                    length.Y = 1;

                // To avoid the creation of too small an object to select
                if ((length.X / ZoomLevel) + (length.Y / ZoomLevel) >= 10)
                {
                    // The parent builds the new object; it is not in Template.Objects until
                    // UpdateSelectedObject adds it.
                    SelectedObject = TemplateEditor.CreateSelectedObject();

                    SelectedObject.Y = (short)(origo.Y / ZoomLevel);
                    SelectedObject.Height = (short)(length.Y / ZoomLevel);
                    if (SelectedObject.Section == null || Template == null)
                    {
                        SelectedObject.X = (short)(origo.X / ZoomLevel);
                        SelectedObject.Width = (short)(length.X / ZoomLevel);
                    }
                    else
                    {
                        SelectedObject.X = 0;
                        SelectedObject.Width = (short)Template.Width;

                        // Sections are numbered by counting the section objects already in the
                        // template plus one; with two present the new one gets "3".
                        int sectionCount = Template.Objects.FindAll(p => p.Section != null).Count + 1;
                        SelectedObject.Section.Content = sectionCount.ToString() ?? "";
                    }

                    // The parent fills its fields first, then UpdateSelectedObject copies them
                    // into the object, adds it to the template and saves.
                    TemplateEditor.UpdateObjectFields();
                    UpdateSelectedObject();
                    if (TemplateEditor.DrawMode == DrawingMode.IMAGE)
                    {
                        TemplateEditor.OpenImageFileBrowser(false);
                    }
                }
            }
            catch (Exception ex)
            {
                EslController.LogException("EslImageEditorField, OnMouseUp when resizing: " + ex.Message);
            }
        }

        /// <summary>
        /// Calculates which drawing object is focused, if any. If no is focused then it returns null
        /// </summary>
        /// <param name="MousePosition"></param>
        /// <returns></returns>
        private EslImgLayout.EslObject FocusedDrawingObject(Point MousePosition, out SelectedParts SelectPart)
        {
            // Grip tolerance in pixels on each side of an edge or corner.
            int dif = 5;
            if (Template == null || Template.Objects == null)
            {
                SelectPart = SelectedParts.None;
                return null;
            }

            // Scans from index Count down to 0. The extra index Count stands for SelectedObject,
            // so its grips are tested before anything else; after that, later list entries, which
            // are in front, win over earlier ones.
            int i = Template.Objects.Count;
            while (i >= 0)
            {
                EslImgLayout.EslObject obj;

                if (i == Template.Objects.Count) //the very last object, which is the one we are "DRAGGING" aka "SELECTED"
                {
                    if (SelectedObject == null)
                    {
                        i--;
                        continue;
                    }

                    obj = SelectedObject;
                }
                else
                {
                    obj = Template.Objects[i];
                }

                SKRect Rect = obj.Border;
                // Scales the border to pixels so it can be compared with the mouse position;
                // values are truncated.
                Rect.Left = (int)(Rect.Left * ZoomLevel);
                Rect.Top = (int)(Rect.Top * ZoomLevel);
                Rect.Right = (int)(Rect.Right * ZoomLevel);
                Rect.Bottom = (int)(Rect.Bottom * ZoomLevel);

                //Not dragging or hovering the BORDER...
                if (SelectedObject != obj) //Find any matching drawing object
                {
                    // Any point inside a non-selected object, edges included, counts as Center,
                    // meaning a move.
                    if (MousePosition.X >= Rect.Left && MousePosition.X <= Rect.Right &&
                        MousePosition.Y >= Rect.Top && MousePosition.Y <= Rect.Bottom)
                    {
                        SelectPart = SelectedParts.Center;
                        return obj;
                    }
                }
                else //Find the part of the object that is beeing dragged/hovered, if any
                {
                    // For the selected object only grips and its inside count; None lets the scan
                    // go on to objects behind it.
                    SelectPart = FocusedDrawingObjectGetSelectedParts(MousePosition, dif, Rect);
                    if (SelectPart != SelectedParts.None)
                        return obj;
                }

                i--;
            }

            SelectPart = SelectedParts.None;
            return null;
        }

        /// <summary>
        /// Tests the left band first, then right, top, bottom and the inside; a point in two bands
        /// returns both flags. With left 20, top 40, width 100, height 60 and dif 5, point (22,98)
        /// gives Bottom | Left, (60,70) gives Center and (22,30) gives None. On rectangles 10
        /// pixels wide or less the left band wins over the right.
        /// </summary>
        private static SelectedParts FocusedDrawingObjectGetSelectedParts(Point MousePosition, int dif, SKRect Rect)
        {
            SelectedParts ret;
            //Find the drawing object that contains the mouse position X,Y

            //Look on the left side of the border...
            if (MousePosition.X >= Rect.Left - dif && MousePosition.X <= Rect.Left + dif)
            {
                if (MousePosition.Y >= Rect.Top - dif && MousePosition.Y <= Rect.Top + dif)
                    ret = SelectedParts.Top | SelectedParts.Left;
                else if (MousePosition.Y >= Rect.Top - dif + Rect.Height && MousePosition.Y <= Rect.Top + dif + Rect.Height)
                    ret = SelectedParts.Bottom | SelectedParts.Left;
                else if (MousePosition.Y >= Rect.Top && MousePosition.Y <= Rect.Top + Rect.Height)
                    ret = SelectedParts.Left;
                else
                    ret = SelectedParts.None;
            }
            //look on the right side of the border
            else if (MousePosition.X >= Rect.Left - dif + Rect.Width && MousePosition.X <= Rect.Left + dif + Rect.Width)
            {
                if (MousePosition.Y >= Rect.Top - dif && MousePosition.Y <= Rect.Top + dif)
                    ret = SelectedParts.Top | SelectedParts.Right;
                else if (MousePosition.Y >= Rect.Top - dif + Rect.Height && MousePosition.Y <= Rect.Top + dif + Rect.Height)
                    ret = SelectedParts.Bottom | SelectedParts.Right;
                else if (MousePosition.Y >= Rect.Top && MousePosition.Y <= Rect.Top + Rect.Height)
                    ret = SelectedParts.Right;
                else
                    ret = SelectedParts.None;
            }
            //Look on the top of the border...
            else if (MousePosition.Y >= Rect.Top - dif && MousePosition.Y <= Rect.Top + dif)
            {
                if (MousePosition.X >= Rect.Left && MousePosition.X <= Rect.Left + Rect.Width)
                    ret = SelectedParts.Top;
                else
                    ret = SelectedParts.None;
            }
            //Look on the btm of the border...
            else if (MousePosition.Y >= Rect.Top - dif + Rect.Height && MousePosition.Y <= Rect.Top + dif + Rect.Height)
            {
                if (MousePosition.X >= Rect.Left && MousePosition.X <= Rect.Left + Rect.Width)
                    ret = SelectedParts.Bottom;
                else
                    ret = SelectedParts.None;
            }
            //Then lets check if its browsing the entire rect which signifies THE MOVE PART....
            else if (MousePosition.X >= Rect.Left && MousePosition.X <= Rect.Right &&
                MousePosition.Y >= Rect.Top && MousePosition.Y <= Rect.Bottom)
            {
                ret = SelectedParts.Center;
            }
            else
            {
                ret = SelectedParts.None;
            }

            return ret;
        }

        /// <summary>
        /// Creates crossCursor
        /// </summary>
        /// <param name="pen"></param>
        /// <param name="brush"></param>
        /// <param name="name"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        private System.Windows.Forms.Cursor crossCursor(Pen pen, Brush brush, string name, int x, int y)
        {
            // Draws a horizontal and a vertical line through the center of an x-by-y bitmap, plus
            // an optional label, and turns the bitmap into a cursor through an icon handle; errors
            // are logged and the arrow is returned.
            Bitmap _crossHairCursorBitmap = null;
            Graphics _crossHairCursorGraphics = null;
            try
            {
                _crossHairCursorBitmap = new Bitmap(x, y);
                _crossHairCursorGraphics = Graphics.FromImage(_crossHairCursorBitmap);

                GraphicsPath p1 = new GraphicsPath();
                GraphicsPath p2 = new GraphicsPath();
                p1.AddLine(0, y / 2, x, y / 2);
                p2.AddLine(x / 2, 0, x / 2, y);
                _crossHairCursorGraphics.DrawPath(pen, p1);
                _crossHairCursorGraphics.DrawPath(pen, p2);
                // The label is placed 5 pixels right of center and 35 above the bottom; callers
                // here pass an empty name.
                _crossHairCursorGraphics.DrawString(name, Font, brush, x / 2 + 5, y - 35);

                // The previous cursor and its icon handle are released first, so the control holds
                // one custom cursor at a time.
                if (_crossCursor != null)
                {
                    _crossCursor.Dispose();
                    _crossCursor = null;
                    DestroyIcon(IconPtr);
                }

                IconPtr = _crossHairCursorBitmap.GetHicon();
                _crossCursor = new Cursor(IconPtr);
            }
            catch (Exception ex)
            {
                EslController.LogException("EslImageEditorField, crossCursor: " + ex.Message);
            }
            finally
            {
                // The cursor is built from IconPtr and keeps using it after the bitmap and
                // graphics are disposed here.
                if (_crossHairCursorBitmap != null)
                    _crossHairCursorBitmap.Dispose();
                if (_crossHairCursorGraphics != null)
                    _crossHairCursorGraphics.Dispose();
            }

            // If building failed after the old cursor was released, the default arrow is returned.
            if (_crossCursor == null)
                return Cursors.Default;

            return _crossCursor;
        }

        /// <summary>
        /// Returns true when any content kind the object has (Text, Barcode, LastUpdate, Image or
        /// Section) has an empty string; a null object or one with none of these kinds gives false.
        /// </summary>
        public bool ObjectIsEmpty(EslImgLayout.EslObject CurrentObject)
        {
            if (CurrentObject == null)
                return false;

            bool empty = false;
            if (CurrentObject.Text != null && string.IsNullOrEmpty(CurrentObject.Text.Content))
                empty = true;
            else if (CurrentObject.Barcode != null && string.IsNullOrEmpty(CurrentObject.Barcode.Content))
                empty = true;
            else if (CurrentObject.LastUpdate != null && string.IsNullOrEmpty(CurrentObject.LastUpdate.Content))
                empty = true;
            else if (CurrentObject.Image != null && string.IsNullOrEmpty(CurrentObject.Image.File))
                empty = true;
            else if (CurrentObject.Section != null && string.IsNullOrEmpty(CurrentObject.Section.Content))
                empty = true;

            return empty;
        }

        /// <summary>
        /// Pulls values from the parent's fields into the selected object, adds it to
        /// Template.Objects if it is not there yet and saves; this is where newly drawn objects
        /// join the template.
        /// </summary>
        private void UpdateSelectedObject()
        {
            if (SelectedObject == null)
                return;

            try
            {
                //Handle changes made to the selected object in textboxes
                EslImgLayout.EslObject ob = SelectedObject;
                // A local copy is passed by ref; a replacement reference returned through it does
                // not change SelectedObject.
                TemplateEditor.UpdateSelectedObject(ref ob, false);

                if (!Template.Objects.Contains(SelectedObject))
                {
                    Template.Objects.Add(SelectedObject);
                    pictureBoxEditor.Refresh();
                }

                // Text objects are saved only once they have content; other kinds are saved every
                // time.
                if (SelectedObject.Text == null || !string.IsNullOrEmpty(SelectedObject.Content))
                    TemplateEditor.UpdateXmlTemplate();

                pictureBoxEditor.Refresh();
            }
            catch
            {
                // Any exception during the update, such as bad numeric input in the parent's
                // fields, is shown in the status line instead of being rethrown.
                pictureEditorTextbox.Text = "Number format error!";
            }
        }

        /// <summary>
        /// Repaints only the canvas, not the whole control.
        /// </summary>
        public void Refresh()
        {
            pictureBoxEditor.Refresh();

        }

        /// <summary>
        /// Clears selection and hover and restores the cursor for the current drawing mode.
        /// </summary>
        public void DeSelectObject()
        {
            SelectedObject = null;
            hoverObject = null;

            //Change cursor
            if (TemplateEditor.DrawMode != DrawingMode.SELECT)
                Cursor = crossCursor(new Pen(Color.Gray, (ZoomLevel < 1.0F) ? 1 : (int)ZoomLevel),
                                                Brushes.Gray,
                                                "", (int)(10 * ZoomLevel), (int)(10 * ZoomLevel));
            else
                Cursor = Cursors.Default;

            pictureBoxEditor.Refresh();
        }

        /// <summary>
        /// Removes the selected object only while the pointer is over the editor; true tells the
        /// caller the action was handled.
        /// </summary>
        public bool DeleteSelectedObject()
        {
            if (SelectedObject != null && HasFocus)
            {
                Template.Objects.Remove(SelectedObject);
                DeSelectObject();
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Each axis moves only if part of the object stays inside the template. With height 100, Y
        /// 95 and diff_y 5, the new top would be 100, which is not below 100, so Y is unchanged
        /// while X can still move. Returns true even when neither axis moved.
        /// </summary>
        public bool MoveSelectedObject(short diff_x, short diff_y)
        {
            if (SelectedObject != null && HasFocus)
            {
                if ((SelectedObject.Y + SelectedObject.Height) + diff_y > 0 &&
                    (SelectedObject.Y + diff_y) < Template.Height)
                {
                    SelectedObject.Y += diff_y;
                }

                if ((SelectedObject.X + SelectedObject.Width) + diff_x > 0 &&
                    (SelectedObject.X + diff_x) < Template.Width)
                {
                    SelectedObject.X += diff_x;
                }

                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Close, clone, add and import only raise their events; the parent carries out the action.
        /// </summary>
        private void closeButton_Click(object sender, EventArgs e)
        {
            RemoveEditorFieldEvent?.Invoke(this);
        }

        private void CloneButton_Click(object sender, EventArgs e)
        {
            CloneTemplateEvent?.Invoke(this);
        }

        private void AddButton_Click(object sender, EventArgs e)
        {
            AddTemplateEvent?.Invoke(this);
        }

        private void buttonImport_Click(object sender, EventArgs e)
        {
            ImportImagesEvent?.Invoke(this);
        }

        /// <summary>
        /// Handles the context menu for the selected object. Reordering swaps neighbours in
        /// Template.Objects, then the common tail saves the template and repaints; an unknown item
        /// returns without saving.
        /// </summary>
        private void contextMenuEditor_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            if (SelectedObject == null)
                return;

            int index;

            if (e.ClickedItem == toolStripMenuItemSendToBack)
            {
                // An index below 1 means the object is already at the back or is not in the list.
                if ((index = Template.Objects.IndexOf(SelectedObject)) < 1)
                    return;

                // Bubbles the object down to index 0 and keeps the order of the others: [A,B,C]
                // with C selected becomes [C,A,B].
                for (int i = index; i >= 1; i--)
                {
                    EslImgLayout.EslObject obj = Template.Objects[i - 1];

                    Template.Objects[i - 1] = Template.Objects[i];
                    Template.Objects[i] = obj;
                }
            }
            else if (e.ClickedItem == toolStripMenuItemSendBackward)
            {
                // Moves one step back by swapping with the previous entry.
                if ((index = Template.Objects.IndexOf(SelectedObject)) < 1)
                    return;

                EslImgLayout.EslObject obj = Template.Objects[index - 1];

                Template.Objects[index - 1] = Template.Objects[index];
                Template.Objects[index] = obj;
            }
            else if (e.ClickedItem == toolStripMenuItemBringForward)
            {
                // Nothing to do when the object is missing or already last, which is the front.
                if ((index = Template.Objects.IndexOf(SelectedObject)) < 0 || index >= Template.Objects.Count - 1)
                    return;

                EslImgLayout.EslObject obj = Template.Objects[index + 1];

                Template.Objects[index + 1] = Template.Objects[index];
                Template.Objects[index] = obj;

            }
            else if (e.ClickedItem == toolStripMenuItemBringToFront)
            {
                if ((index = Template.Objects.IndexOf(SelectedObject)) < 0 || index >= Template.Objects.Count - 1)
                    return;


                // Bubbles the object to the last index, which is the front: [A,B,C] with A
                // selected becomes [B,C,A].
                for (int i = index; i < Template.Objects.Count - 1; i++)
                {
                    EslImgLayout.EslObject obj = Template.Objects[i + 1];

                    Template.Objects[i + 1] = Template.Objects[i];
                    Template.Objects[i] = obj;
                }

            }
            else if (e.ClickedItem == toolStripMenuItemDelete)
            {
                // Deletion drops the selection and clears the parent's fields.
                Template.Objects.Remove(SelectedObject);
                SelectedObject = null;
                TemplateEditor.UpdateObjectFields();

            }
            else if (e.ClickedItem == toolStripMenuItemCopy)
            {
                try
                {
                    // The clone is added at the end, which is the front, and becomes the
                    // selection.
                    EslImgLayout.EslObject n = SelectedObject.Clone();

                    Template.Objects.Add(n);
                    SelectedObject = n;

                    // Offsets the copy by 4 units, or by -4 when +4 would reach the template edge;
                    // with width 200 and X 198 the copy lands at X 194.
                    SelectedObject.X += (short)(((SelectedObject.X + 4) < Template.Width) ? 4 : -4);
                    SelectedObject.Y += (short)(((SelectedObject.Y + 4) < Template.Height) ? 4 : -4);

                    TemplateEditor.UpdateObjectFields();
                }
                catch (Exception ex)
                {
                    EslController.LogException("EslImageEditorField, MenuItemCopy: " + ex.Message);
                }
            }
            else
            {
                return;
            }

            // Common tail for every handled item: save, then repaint the canvas.
            TemplateEditor.UpdateXmlTemplate();
            Refresh();
        }


        /// <summary>
        /// True only with a selection and the pointer inside the panel or the canvas.
        /// </summary>
        bool HasFocus
        {
            get
            {
                if (SelectedObject == null || (!_PanelHasFocus && !_PictureBoxHasFocus))
                    return false;

                return true;
            }
        }

        private void panelEditor_MouseEnter(object sender, EventArgs e)
        {
            _PanelHasFocus = true;
        }

        private void panelEditor_MouseLeave(object sender, EventArgs e)
        {
            _PanelHasFocus = false;
        }

        /// <summary>
        /// Writes the spinner value straight into the template; the spinner's range keeps it
        /// between 0 and 100000.
        /// </summary>
        private void numericUpDownDuration_ValueChanged(object sender, EventArgs e)
        {
            Template.Duration = (int)numericUpDownDuration.Value;
        }

        /// <summary>
        /// Only file drops get the Copy effect; other data keeps the None effect, so no drop
        /// follows.
        /// </summary>
        private void panelEditor_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effect = DragDropEffects.Copy;
        }

        /// <summary>
        /// Dropped file paths are handed to the parent, which imports them into this field.
        /// </summary>
        private void panelEditor_DragDrop(object sender, DragEventArgs e)
        {
            string[] fileList = (string[])e.Data.GetData(DataFormats.FileDrop);

            TemplateEditor.ImportImages(fileList, this);
        }

        /// <summary>
        /// Seeds the color dialog from Template.Background and stores the chosen ARGB value back as
        /// an SKColor; both use 0xAARRGGBB packing, so the uint cast keeps the channels. The
        /// buttons and canvas are then refreshed.
        /// </summary>
        private void buttonColor_Click(object sender, EventArgs e)
        {
            if (Template == null)
                return;

            TemplateEditor.colorDlg.Color = Color.FromArgb((int)(uint)Template.Background);
            if (TemplateEditor.colorDlg.ShowDialog() == DialogResult.OK)
            {
                Template.Background = (SKColor)(uint)TemplateEditor.colorDlg.Color.ToArgb();
                UpdateControls(true);
                Update(true);
            }
        }

        /// <summary>
        /// Disposes the container that owns the context menu and tooltip, then the base control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the child controls, their layout and event wiring; the canvas stays hidden until
        /// Update(true) sizes and shows it.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(EslImageEditorField));
            pictureBoxEditor = new PictureBox();
            panelEditor = new Panel();
            contextMenuEditor = new ContextMenuStrip(components);
            toolStripMenuItemSendToBack = new ToolStripMenuItem();
            toolStripMenuItemSendBackward = new ToolStripMenuItem();
            toolStripMenuItemBringForward = new ToolStripMenuItem();
            toolStripMenuItemBringToFront = new ToolStripMenuItem();
            toolStripMenuItemCopy = new ToolStripMenuItem();
            toolStripMenuItemDelete = new ToolStripMenuItem();
            pictureEditorTextbox = new TextBox();
            editorPanel = new Panel();
            buttonColor = new Button();
            labelDuration = new Label();
            numericUpDownDuration = new NumericUpDown();
            buttonImport = new Button();
            CloneButton = new Button();
            AddButton = new Button();
            closeButton = new Button();
            EditorToolTip = new ToolTip(components);
            ((ISupportInitialize)pictureBoxEditor).BeginInit();
            panelEditor.SuspendLayout();
            contextMenuEditor.SuspendLayout();
            editorPanel.SuspendLayout();
            ((ISupportInitialize)numericUpDownDuration).BeginInit();
            SuspendLayout();
            //
            // pictureBoxEditor
            //
            pictureBoxEditor.Location = new Point(130, 63);
            pictureBoxEditor.Name = "pictureBoxEditor";
            pictureBoxEditor.Size = new Size(163, 82);
            pictureBoxEditor.TabIndex = 0;
            pictureBoxEditor.TabStop = false;
            pictureBoxEditor.Visible = false;
            pictureBoxEditor.Paint += pictureBoxEditor_Paint;
            pictureBoxEditor.MouseDown += pictureBoxEditor_MouseDown;
            pictureBoxEditor.MouseEnter += pictureBoxEditor_MouseEnter;
            pictureBoxEditor.MouseLeave += pictureBoxEditor_MouseLeave;
            pictureBoxEditor.MouseMove += pictureBoxEditor_MouseMove;
            pictureBoxEditor.MouseUp += pictureBoxEditor_MouseUp;
            //
            // panelEditor
            //
            panelEditor.AllowDrop = true;
            panelEditor.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            panelEditor.AutoScroll = true;
            panelEditor.AutoScrollMargin = new Size(10, 10);
            panelEditor.BackColor = Color.Gainsboro;
            panelEditor.ContextMenuStrip = contextMenuEditor;
            panelEditor.Controls.Add(pictureBoxEditor);
            panelEditor.ForeColor = SystemColors.ControlLight;
            panelEditor.Location = new Point(3, 23);
            panelEditor.Name = "panelEditor";
            panelEditor.Size = new Size(426, 208);
            panelEditor.TabIndex = 77;
            panelEditor.DragDrop += panelEditor_DragDrop;
            panelEditor.DragEnter += panelEditor_DragEnter;
            panelEditor.MouseEnter += panelEditor_MouseEnter;
            panelEditor.MouseLeave += panelEditor_MouseLeave;
            //
            // contextMenuEditor
            //
            contextMenuEditor.Items.AddRange(new ToolStripItem[] {
                toolStripMenuItemSendToBack,
                toolStripMenuItemSendBackward,
                toolStripMenuItemBringForward,
                toolStripMenuItemBringToFront,
                toolStripMenuItemCopy,
                toolStripMenuItemDelete});
            contextMenuEditor.Name = "contextMenuEditor";
            contextMenuEditor.Size = new Size(155, 136);
            contextMenuEditor.ItemClicked += contextMenuEditor_ItemClicked;
            //
            // toolStripMenuItemSendToBack
            //
            toolStripMenuItemSendToBack.Name = "toolStripMenuItemSendToBack";
            toolStripMenuItemSendToBack.Size = new Size(154, 22);
            toolStripMenuItemSendToBack.Text = "Send to Back";
            //
            // toolStripMenuItemSendBackward
            //
            toolStripMenuItemSendBackward.Name = "toolStripMenuItemSendBackward";
            toolStripMenuItemSendBackward.Size = new Size(154, 22);
            toolStripMenuItemSendBackward.Text = "Send Backward";
            //
            // toolStripMenuItemBringForward
            //
            toolStripMenuItemBringForward.Name = "toolStripMenuItemBringForward";
            toolStripMenuItemBringForward.Size = new Size(154, 22);
            toolStripMenuItemBringForward.Text = "Bring Forward";
            //
            // toolStripMenuItemBringToFront
            //
            toolStripMenuItemBringToFront.Name = "toolStripMenuItemBringToFront";
            toolStripMenuItemBringToFront.Size = new Size(154, 22);
            toolStripMenuItemBringToFront.Text = "Bring to Front";
            //
            // toolStripMenuItemCopy
            //
            toolStripMenuItemCopy.Name = "toolStripMenuItemCopy";
            toolStripMenuItemCopy.Size = new Size(154, 22);
            toolStripMenuItemCopy.Text = "Copy";
            //
            // toolStripMenuItemDelete
            //
            toolStripMenuItemDelete.Name = "toolStripMenuItemDelete";
            toolStripMenuItemDelete.Size = new Size(154, 22);
            toolStripMenuItemDelete.Text = "Delete";
            //
            // pictureEditorTextbox
            //
            pictureEditorTextbox.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            pictureEditorTextbox.BackColor = Color.White;
            pictureEditorTextbox.Location = new Point(3, 237);
            pictureEditorTextbox.Name = "pictureEditorTextbox";
            pictureEditorTextbox.ReadOnly = true;
            pictureEditorTextbox.Size = new Size(426, 20);
            pictureEditorTextbox.TabIndex = 76;
            pictureEditorTextbox.TabStop = false;
            //
            // editorPanel
            //
            editorPanel.Controls.Add(buttonColor);
            editorPanel.Controls.Add(labelDuration);
            editorPanel.Controls.Add(numericUpDownDuration);
            editorPanel.Controls.Add(buttonImport);
            editorPanel.Controls.Add(CloneButton);
            editorPanel.Controls.Add(AddButton);
            editorPanel.Controls.Add(closeButton);
            editorPanel.Controls.Add(pictureEditorTextbox);
            editorPanel.Controls.Add(panelEditor);
            editorPanel.Dock = DockStyle.Fill;
            editorPanel.Location = new Point(0, 0);
            editorPanel.Name = "editorPanel";
            editorPanel.Size = new Size(432, 260);
            editorPanel.TabIndex = 2;
            //
            // buttonColor
            //
            buttonColor.BackColor = Color.Red;
            buttonColor.FlatAppearance.BorderColor = SystemColors.ActiveBorder;
            buttonColor.FlatAppearance.BorderSize = 0;
            buttonColor.FlatStyle = FlatStyle.Flat;
            buttonColor.Location = new Point(5, 4);
            buttonColor.Name = "buttonColor";
            buttonColor.Size = new Size(16, 16);
            buttonColor.TabIndex = 74;
            EditorToolTip.SetToolTip(buttonColor, "Background color");
            buttonColor.UseVisualStyleBackColor = false;
            buttonColor.Click += buttonColor_Click;
            //
            // labelDuration
            //
            labelDuration.AutoSize = true;
            labelDuration.Location = new Point(35, 5);
            labelDuration.Name = "labelDuration";
            labelDuration.Size = new Size(72, 13);
            labelDuration.TabIndex = 84;
            labelDuration.Text = "Duration (ms):";
            //
            // numericUpDownDuration
            //
            numericUpDownDuration.Location = new Point(107, 2);
            numericUpDownDuration.Maximum = new decimal(new int[] { 100000, 0, 0, 0 });
            numericUpDownDuration.Name = "numericUpDownDuration";
            numericUpDownDuration.Size = new Size(66, 20);
            numericUpDownDuration.TabIndex = 83;
            numericUpDownDuration.TextAlign = HorizontalAlignment.Right;
            numericUpDownDuration.Value = new decimal(new int[] { 100000, 0, 0, 0 });
            numericUpDownDuration.ValueChanged += numericUpDownDuration_ValueChanged;
            //
            // buttonImport
            //
            buttonImport.Cursor = Cursors.Arrow;
            buttonImport.FlatStyle = FlatStyle.Flat;
            buttonImport.ForeColor = SystemColors.Control;
            buttonImport.Image = (Image)resources.GetObject("buttonImport.Image");
            buttonImport.Location = new Point(182, 2);
            buttonImport.Name = "buttonImport";
            buttonImport.Size = new Size(20, 20);
            buttonImport.TabIndex = 82;
            buttonImport.TabStop = false;
            buttonImport.TextImageRelation = TextImageRelation.TextBeforeImage;
            EditorToolTip.SetToolTip(buttonImport, "Import images");
            buttonImport.UseVisualStyleBackColor = true;
            buttonImport.Click += buttonImport_Click;
            //
            // CloneButton
            //
            CloneButton.Cursor = Cursors.Arrow;
            CloneButton.FlatStyle = FlatStyle.Flat;
            CloneButton.ForeColor = SystemColors.Control;
            CloneButton.Image = (Image)resources.GetObject("CloneButton.Image");
            CloneButton.Location = new Point(233, 1);
            CloneButton.Name = "CloneButton";
            CloneButton.Size = new Size(20, 20);
            CloneButton.TabIndex = 81;
            CloneButton.TabStop = false;
            CloneButton.TextImageRelation = TextImageRelation.TextBeforeImage;
            EditorToolTip.SetToolTip(CloneButton, "Clone image");
            CloneButton.UseVisualStyleBackColor = true;
            CloneButton.Click += CloneButton_Click;
            //
            // AddButton
            //
            AddButton.Cursor = Cursors.Arrow;
            AddButton.FlatStyle = FlatStyle.Flat;
            AddButton.ForeColor = SystemColors.Control;
            AddButton.Image = (Image)resources.GetObject("AddButton.Image");
            AddButton.Location = new Point(206, 1);
            AddButton.Name = "AddButton";
            AddButton.Size = new Size(20, 20);
            AddButton.TabIndex = 80;
            AddButton.TabStop = false;
            AddButton.TextImageRelation = TextImageRelation.TextBeforeImage;
            EditorToolTip.SetToolTip(AddButton, "Add image");
            AddButton.UseVisualStyleBackColor = true;
            AddButton.Click += AddButton_Click;
            //
            // closeButton
            //
            closeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            closeButton.Cursor = Cursors.Arrow;
            closeButton.FlatStyle = FlatStyle.Flat;
            closeButton.ForeColor = SystemColors.Control;
            closeButton.Image = (Image)resources.GetObject("closeButton.Image");
            closeButton.Location = new Point(409, 1);
            closeButton.Name = "closeButton";
            closeButton.Size = new Size(20, 20);
            closeButton.TabIndex = 1;
            closeButton.TabStop = false;
            closeButton.TextImageRelation = TextImageRelation.TextBeforeImage;
            closeButton.UseVisualStyleBackColor = true;
            closeButton.Click += closeButton_Click;
            //
            // EslImageEditorField
            //
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BackColor = Color.White;
            Controls.Add(editorPanel);
            Name = "EslImageEditorField";
            Size = new Size(432, 260);
            ((ISupportInitialize)pictureBoxEditor).EndInit();
            panelEditor.ResumeLayout(false);
            contextMenuEditor.ResumeLayout(false);
            editorPanel.ResumeLayout(false);
            editorPanel.PerformLayout();
            ((ISupportInitialize)numericUpDownDuration).EndInit();
            ResumeLayout(false);
        }
    }
}
