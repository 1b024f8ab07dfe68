/*
 * Drives a real PeekForm through Show on files and folders written to a temporary folder. Each
 * test reads back the private title label and the single control in the private body panel by
 * reflection. Every fact gets its own folder and form, and Dispose removes both afterwards. Test
 * collections run one after another for the whole assembly. The facts cover pictures, text,
 * folders, other files, unreadable files and the Escape key.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenreRel.Tests
{
    public class PreviewTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID in the folder name keeps each fact's files apart, because xUnit builds a
        /// new instance for every fact.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zenrerel-" + Guid.NewGuid())).FullName;
        readonly PeekForm form = new PeekForm();

        /// <summary>
        /// The recursive delete also removes the "sub" folder that the folder fact creates.
        /// </summary>
        public void Dispose() { form.Dispose(); Directory.Delete(dir, true); }

        /// <summary>
        /// Fully qualified as System.IO.File because this method's own name hides the type.
        /// </summary>
        string File(string name, byte[] bytes) { var p = Path.Combine(dir, name); System.IO.File.WriteAllBytes(p, bytes); return p; }

        // Shows the preview as Program does and returns its heading and the control in its body.
        (string title, Control body) Show(string path)
        {
            form.Show(path, Rectangle.Empty);
            // Single throws if the body holds no control or more than one, so each preview must
            // replace the previous control rather than add to it.
            T Field<T>(string name) => (T)typeof(PeekForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            return (Field<Label>("title").Text, Field<Panel>("body").Controls.Cast<Control>().Single());
        }

        [Fact]
        public void Picture_is_shown_with_its_size_and_padded_window()
        {
            var ms = new MemoryStream();
            using (var bmp = new Bitmap(100, 50)) bmp.Save(ms, ImageFormat.Png);
            var (title, body) = Show(File("pic.png", ms.ToArray()));
            Assert.IsType<PictureBox>(body);
            Assert.Contains("100 × 50", title);
            Assert.Equal(new Size(320, 200 + 36), form.ClientSize);
            // The next preview frees the picture it replaces.
            var shown = ((PictureBox)body).Image;
            Show(File("pic2.png", ms.ToArray()));
            // Reading Width of a disposed GDI+ image throws ArgumentException, which is how the
            // test sees that the old picture was freed.
            Assert.Throws<ArgumentException>(() => shown.Width);
        }

        [Fact]
        public void Text_is_shown_with_its_line_count()
        {
            var (title, body) = Show(File("note.txt", Encoding.UTF8.GetBytes("ねこ\nいぬ\n")));
            // The LF endings come back as CRLF in the TextBox, and a final newline does not add a
            // third line.
            Assert.Equal("ねこ\r\nいぬ\r\n", Assert.IsType<TextBox>(body).Text);
            Assert.Contains("2行", title);
            Assert.DoesNotContain("先頭の512KBだけ", title);
        }

        [Fact]
        public void Text_over_512KB_shows_only_its_head()
        {
            // That is 600 × 16 = 9600 lines of 64 bytes, 614400 bytes in all; 512 KB is 524288
            // bytes, which is exactly 8192 lines.
            var (title, body) = Show(File("big.log", Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat(new string('a', 63) + "\n", 600 * 16)))));
            // 64-byte lines: 512 KB holds 8192 of the 9600.
            Assert.IsType<TextBox>(body);
            Assert.Contains("8192行（先頭の512KBだけ）", title);
        }

        [Fact]
        public void Folder_lists_subfolders_and_files_with_counts_and_total()
        {
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File("a.txt", new byte[10]); File("b.txt", new byte[20]);
            var (title, body) = Show(dir);
            // Three items are the sub folder plus the two files, and the total counts only the
            // files: 10 + 20 = 30 B.
            Assert.Equal(3, Assert.IsType<ListBox>(body).Items.Count);
            Assert.Contains("フォルダ 1　ファイル 2（30 B）", title);
        }

        [Fact]
        public void Other_file_shows_its_name_and_size()
        {
            var (title, body) = Show(File("data.bin", new byte[] { 0, 1, 2, 3 }));
            var label = Assert.IsType<Label>(body);
            Assert.Contains("data.bin", label.Text);
            Assert.Contains("4 B", label.Text);
        }

        [Fact]
        public void Unreadable_file_says_it_could_not_be_opened()
        {
            // The .png extension sends the file down the picture path, and loading then fails on
            // the text content.
            var (title, body) = Show(File("fake.png", Encoding.ASCII.GetBytes("not a picture")));
            Assert.Contains("開けませんでした", title);
            Assert.Contains("開けませんでした", Assert.IsType<Label>(body).Text);
        }

        [Fact]
        public void Escape_hides_the_preview()
        {
            Show(File("note.txt", Encoding.ASCII.GetBytes("x")));
            Assert.True(form.Visible);
            // OnKeyDown is protected, so reflection calls it directly instead of sending a real
            // key press.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { new KeyEventArgs(Keys.Escape) });
            Assert.False(form.Visible);
        }
    }
}
