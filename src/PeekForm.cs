/*
 * A reusable top-most tool window that previews a file or folder path. Show frees the previous
 * preview controls and asks Logic.KindOf what the path is. It then builds one view: an image
 * decoded by GDI+ or by Wic, decoded text from at most 512 KB, a capped folder listing, or an icon
 * with size and date. After that it sizes the window within the screen's working area, centres it
 * and activates it. The header shows the name and a metadata line. Enter or the open button
 * launches the path through the shell, while Escape, Space or ✕ only hide the window.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ZenreRel {
  /// <summary>プレビュー窓。</summary>
  internal class PeekForm : Form {
    static readonly Color Amber = Color.FromArgb(0xF5, 0x9E, 0x0B);
    static readonly Color Paper = Color.FromArgb(0xFF, 0xFB, 0xF0);
    static readonly Color Ink = Color.FromArgb(0x12, 0x12, 0x12);

    readonly Label title;
    readonly Panel body;
    /// <summary>
    /// Set by Show and read by OpenFile; the form is reused, so it always holds the last previewed
    /// path.
    /// </summary>
    string path;

    public PeekForm() {
      Text = "ネコのぞき";
      StartPosition = FormStartPosition.Manual;
      // KeyPreview lets the form's KeyDown handler see Escape, Space and Enter before the focused
      // TextBox or ListBox does.
      ShowInTaskbar = false; TopMost = true; KeyPreview = true;
      BackColor = Paper; Font = new Font("Yu Gothic UI", 9.5f);
      FormBorderStyle = FormBorderStyle.SizableToolWindow;
      AutoScaleMode = AutoScaleMode.Dpi;

      // 太い色帯の見出し
      var top = new Panel { Dock = DockStyle.Top, Height = 36, BackColor = Amber };
      title = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0),
                          Font = new Font("Yu Gothic UI", 10f, FontStyle.Bold), AutoEllipsis = true };
      body = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
      var open = new Button { Text = "開く（Enter）", Dock = DockStyle.Right, Width = 110,
                              FlatStyle = FlatStyle.Flat, BackColor = Color.White };
      var close = new Button { Text = "✕", Dock = DockStyle.Right, Width = 40, FlatStyle = FlatStyle.Flat };
      open.Click += (s, e) => OpenFile();
      close.Click += (s, e) => Hide();
      top.Controls.Add(title); top.Controls.Add(open); top.Controls.Add(close);
      open.BringToFront(); close.BringToFront();
      Controls.Add(body); Controls.Add(top);

      KeyDown += (s, e) => {
        // SuppressKeyPress keeps the key from also reaching the focused child control after the
        // window acts on it.
        if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Space) { e.SuppressKeyPress = true; Hide(); }
        else if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; OpenFile(); }
      };
      Deactivate += (s, e) => { };
    }

    /// <summary>
    /// Shell execution opens the path with its associated application, or with the shell for a
    /// folder; any launch failure is swallowed and the window hides either way.
    /// </summary>
    void OpenFile() { try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch { } Hide(); }

    public void Show(string p, Rectangle near) {
      path = p;
      // Disposing here frees the previous controls and TextBox contents, which Clear alone would
      // leave alive; a PictureBox or Label does not dispose its Image, so that is freed after it.
      foreach (Control c in body.Controls) { var img = (c as PictureBox)?.Image ?? (c as Label)?.Image; c.Dispose(); img?.Dispose(); }
      body.Controls.Clear();

      var isDir = Directory.Exists(p);
      // Working area of the screen holding the given rectangle, excluding the taskbar; all size
      // caps and centring use it.
      var work = Screen.FromRectangle(near).WorkingArea;
      // Caps are 70% of the working area, e.g. a 1920×1040 area allows at most 1344×728.
      var maxW = work.Width * 7 / 10;
      var maxH = work.Height * 7 / 10;
      var size = new Size(640, 420);
      string meta;

      // The header read is a callback, so the file is opened only if Logic.KindOf invokes it, and
      // it holds only the bytes actually read (up to 4096).
      var kind = Logic.KindOf(p, isDir, () => {
        var head = new byte[4096];
        using (var s = File.OpenRead(p)) { var n = s.Read(head, 0, head.Length); Array.Resize(ref head, n); }
        return head;
      });

      try {
        if (kind == Kind.Image || kind == Kind.Wic) {
          var bytes = File.ReadAllBytes(p);
          // The MemoryStream is not closed here because GDI+ needs the stream alive for as long as
          // the Image is used.
          var img = kind == Kind.Image ? Image.FromStream(new MemoryStream(bytes)) : Wic.Load(bytes);
          meta = img.Width + " × " + img.Height + "　" + Logic.Size(bytes.Length);
          size = Logic.Fit(img.Width, img.Height, maxW, maxH);
          // Small images are padded up to at least 320×200 so the window keeps a usable size.
          if (size.Width < 320) size.Width = 320; if (size.Height < 200) size.Height = 200;
          body.Controls.Add(new PictureBox { Dock = DockStyle.Fill, Image = img, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(40, 40, 40) });
        } else if (kind == Kind.Text) {
          var fi = new FileInfo(p);
          // At most 524288 bytes are read; a 2 MB file fills the buffer, and because fi.Length
          // exceeds raw.Length the meta line gets the first-512KB suffix.
          byte[] raw; using (var s = File.OpenRead(p)) { raw = new byte[Math.Min(fi.Length, 512 * 1024)]; s.Read(raw, 0, raw.Length); }
          var txt = Logic.Decode(raw);
          // Counts '\n' characters, so three lines with no trailing newline report 2.
          meta = Logic.Size(fi.Length) + "　" + txt.Count(c => c == '\n') + "行" + (fi.Length > raw.Length ? "（先頭の512KBだけ）" : "");
          body.Controls.Add(new TextBox {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
            Font = new Font("Consolas", 10f), Text = txt.Replace("\r\n", "\n").Replace("\n", "\r\n"),
            BackColor = Color.White, BorderStyle = BorderStyle.None });
          size = new Size(Math.Min(maxW, 820), Math.Min(maxH, 560));
        } else if (kind == Kind.Folder) {
          var lb = new ListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, IntegralHeight = false, Font = new Font("Yu Gothic UI", 10f) };
          var di = new DirectoryInfo(p);
          int dirs = 0, files = 0; long bytes = 0;
          // Only the first 500 folders and 1000 files are listed, and the counts and byte total
          // cover only those listed entries.
          foreach (var d in di.EnumerateDirectories().Take(500)) { lb.Items.Add("📁 " + d.Name); dirs++; }
          foreach (var f in di.EnumerateFiles().Take(1000)) { lb.Items.Add("📄 " + f.Name + "　" + Logic.Size(f.Length)); files++; bytes += f.Length; }
          meta = "フォルダ " + dirs + "　ファイル " + files + "（" + Logic.Size(bytes) + "）";
          body.Controls.Add(lb); size = new Size(520, Math.Min(maxH, 480));
        } else {
          var fi = new FileInfo(p);
          meta = Logic.Size(fi.Length) + "　更新 " + fi.LastWriteTime.ToString("yyyy/MM/dd HH:mm");
          // ToBitmap makes a separate bitmap, so the icon is disposed right away; the bitmap is
          // freed on the next Show by the disposal loop.
          var icon = Icon.ExtractAssociatedIcon(p);
          body.Controls.Add(new Label {
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Yu Gothic UI", 11f),
            Text = fi.Name + "\n\n" + meta + "\n\nEnter でいつものアプリで開きます",
            Image = icon?.ToBitmap(), ImageAlign = ContentAlignment.TopCenter, Padding = new Padding(0, 40, 0, 0) });
          icon?.Dispose();
          size = new Size(420, 300);
        }
      } catch (Exception e) {
        meta = "開けませんでした（" + e.Message + "）";
        body.Controls.Add(new Label { Dock = DockStyle.Fill, Text = meta, TextAlign = ContentAlignment.MiddleCenter });
      }

      // Trailing backslashes are trimmed so a folder path such as C:\Data\ shows "Data" instead of
      // an empty name.
      title.Text = Path.GetFileName(p.TrimEnd('\\')) + "　　" + meta;
      // The extra 36 pixels make room for the amber header panel above the body.
      ClientSize = new Size(size.Width, size.Height + 36);
      // Width and Height are outer sizes, so e.g. a 680-wide window in a 1920-wide area starting
      // at 0 gets Left = 620.
      Location = new Point(work.Left + (work.Width - Width) / 2, work.Top + (work.Height - Height) / 2);
      Show(); Activate();

      // Clears the selection that focusing the TextBox on show would leave and puts the caret at
      // the first character.
      foreach (var tb in body.Controls.OfType<TextBox>()) { tb.SelectionStart = 0; tb.SelectionLength = 0; }
    }
  }
}
