/*
 * Drives the template canvas editor on a file holding one empty 200 by 100 template and checks
 * what it saves. The tests cover drawing, moving and resizing sections, the drawing rules, the
 * context menu, and cloning and removing templates, plus a save after a failed parse and redo in
 * an UndoBuffer. xUnit builds a fresh instance per test, so each gets a new file and editor with
 * Layering on, and Dispose closes the editor and restores the setting. Input reaches the canvas
 * through reflection: Drag invokes the protected mouse handlers, and Menu the strip's item-click
 * handler. Saved parses the file back and lists each object's bounds.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using EslServer;
using Mivanix.EslControl.Properties;
using Xunit;

namespace Mivanix.EslControl.Tests
{
    /// <summary>The template canvas editor writes what is done on the canvas to the template file.</summary>
    public class TemplateEditorTests : IDisposable
    {
        readonly string file = Path.Combine(DataFolder.Root, "editor-test.xml");
        /// <summary>
        /// The Layering value before the test, put back in Dispose.
        /// </summary>
        readonly bool layering;
        readonly EslImageEditor editor;

        public TemplateEditorTests()
        {
            DataFolder.Use();
            // One template with no objects, so Saved starts empty.
            File.WriteAllText(file, "<EslLayoutInfo><EslTemplate><Variant>B</Variant><Name>background</Name><Width>200</Width><Height>100</Height></EslTemplate></EslLayoutInfo>");
            // with layers the canvas offers add, clone and remove template
            layering = Settings.Default.Layering;
            Settings.Default.Layering = true;
            // SECTION mode makes a drag draw a section; Show creates the controls the tests reach
            // into.
            editor = new EslImageEditor(file) { DrawMode = DrawingMode.SECTION };
            editor.Show();
        }

        public void Dispose()
        {
            editor.Close();
            editor.Dispose();
            Settings.Default.Layering = layering;
        }

        /// <summary>
        /// The canvas is the first control inside the editor panel.
        /// </summary>
        Control Canvas => editor.ActiveEditorField.panelEditorx.Controls[0];

        // mouse input as the canvas gets it from the user
        void Drag(int x1, int y1, int x2, int y2)
        {
            // Press, one move and release at the second point, the order a real drag delivers.
            Mouse("OnMouseDown", x1, y1);
            Mouse("OnMouseMove", x2, y2);
            Mouse("OnMouseUp", x2, y2);
        }

        void Mouse(string on, int x, int y)
        {
            // The OnMouse handlers are protected, so they are invoked by reflection with the left
            // button, one click and no wheel delta.
            typeof(Control).GetMethod(on, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Canvas, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
        }

        // a menu click as the menu reports it (Mono's PerformClick does not report it)
        void Menu(string item)
        {
            ContextMenuStrip menu = editor.ActiveEditorField.panelEditorx.ContextMenuStrip;
            // OnItemClicked is protected on ToolStrip; the item is looked up by its name in the
            // menu.
            typeof(ToolStrip).GetMethod("OnItemClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(menu, new object[] { new ToolStripItemClickedEventArgs(menu.Items[item]) });
        }

        string Saved(int template = 0)
        {
            // Each object becomes "X,Y,Width,Height", joined by ";"; a template with no Objects
            // gives an empty string.
            return string.Join(";", EslImgLayout.ParseTemplateFile(file)[template].Objects?.Select(o => $"{o.X},{o.Y},{o.Width},{o.Height}") ?? new string[0]);
        }

        [Fact]
        public void A_section_drawn_moved_and_edited_on_the_canvas_is_saved_to_the_template_file()
        {
            // A drag from (10,20) to (60,50) saves a section spanning the full width of 200,
            // starting at y 20 and 30 high (50 − 20); the drag's x values do not count.
            Drag(10, 20, 60, 50);
            Assert.Equal("0,20,200,30", Saved());
            // A drag from inside the section at y 30 to y 40 moves it down 10, to y 30.
            Drag(30, 30, 30, 40);
            Assert.Equal("0,30,200,30", Saved());
            // the object fields below the canvas: X, Y, Width, Height
            editor.Controls.OfType<FlowLayoutPanel>().SelectMany(p => p.Controls.OfType<NumericUpDown>()).ElementAt(1).Value = 60;
            // Setting the Y field saves the change straight away.
            Assert.Equal("0,60,200,30", Saved());
        }

        [Fact]
        public void The_canvas_keeps_its_drawing_rules()
        {
            Drag(10, 20, 60, 50);
            // a drag too small to select later draws nothing
            Drag(10, 70, 14, 74);
            // Only the first section is saved.
            Assert.Equal("0,20,200,30", Saved());
            // the selection mode does not pick sections
            editor.DrawMode = DrawingMode.SELECT;
            Drag(30, 30, 30, 40);
            // The drag in SELECT mode left the section where it was.
            Assert.Equal("0,20,200,30", Saved());
        }

        [Fact]
        public void The_context_menu_copies_and_deletes_the_selected_object()
        {
            Drag(10, 20, 60, 50);
            Menu("toolStripMenuItemCopy");
            // The copy is offset by 4 in x and y (0 to 4, 20 to 24).
            Assert.Equal("0,20,200,30;4,24,200,30", Saved());
            Menu("toolStripMenuItemDelete");
            // The copy is the selected object after copying, so delete removes it and keeps the
            // original.
            Assert.Equal("0,20,200,30", Saved());
        }

        [Fact]
        public void A_template_saved_after_a_failed_parse_reads_back_as_saved()
        {
            string bad = Path.Combine(DataFolder.Root, "editor-bad.xml");
            File.WriteAllText(bad, "<EslLayoutInfo><EslTemplate><Unknown/></EslTemplate></EslLayoutInfo>");
            var templates = EslImgLayout.ParseTemplateFile(file);
            // a button whose timeout does nothing (0), which is not the default (9, disabled)
            templates[0].Objects = new List<EslImgLayout.EslObject> { new EslImgLayout.EslObject { Button = new EslImgLayout.EslButton { TimeoutEvent = 0 } } };

            // The failed parse comes between reading the good file and saving it, and the save and
            // the read-back are checked after it.
            Assert.Throws<ArgumentException>(() => EslImgLayout.ParseTemplateFile(bad));
            EslImgLayout.SaveTemplates(file, templates);
            Assert.Throws<ArgumentException>(() => EslImgLayout.ParseTemplateFile(bad));
            // The timeout of 0 reads back as saved instead of turning into the default.
            Assert.Equal(0, EslImgLayout.ParseTemplateFile(file)[0].Objects[0].Button.TimeoutEvent);
        }

        [Fact]
        public void A_redo_after_undoing_every_edit_counts_as_a_change()
        {
            var buffer = new UndoBuffer { Text = "edited" };
            var message = new Message();
            // Ctrl+Z is handled and undoes the only edit, which leaves the buffer unmodified.
            Assert.True(buffer.ProcessKeyEvent(ref message, Keys.Control | Keys.Z));
            Assert.False(buffer.Modified);
            Assert.True(buffer.ProcessKeyEvent(ref message, Keys.Control | Keys.Y));
            // Ctrl+Y brings back the text and marks the buffer modified again.
            Assert.Equal(("edited", true), (buffer.Text, buffer.Modified));
        }

        [Fact]
        public void Templates_are_cloned_and_removed_but_one_is_kept()
        {
            Drag(10, 20, 60, 50);
            ((Button)editor.ActiveEditorField.Controls.Find("CloneButton", true)[0]).PerformClick();
            // The clone takes the name with "-2" added and the same section.
            Assert.Equal(new[] { "background", "background-2" }, EslImgLayout.ParseTemplateFile(file).Select(t => t.Name));
            Assert.Equal("0,20,200,30", Saved(1));
            for (int i = 0; i < 2; i++)
                ((Button)editor.ActiveEditorField.Controls.Find("closeButton", true)[0]).PerformClick();
            Assert.Single(EslImgLayout.ParseTemplateFile(file));
        }
    }
}
