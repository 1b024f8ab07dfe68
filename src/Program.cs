/*
 * Runs as a single tray-resident instance that installs a low-level keyboard hook and opens the
 * preview form when Space is pressed in an Explorer file list. The hook callback only filters the
 * key and posts the COM lookup and form work to the UI SynchronizationContext captured in Main. It
 * swallows the key, and when nothing turns out to be selected it re-injects a marked Space that
 * the hook lets through. The tray menu toggles a per-user Run entry or exits the message loop, and
 * hiding the form trims memory.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZenreRel
{
    static class Program
    {
        const string RUN = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Compared with dwExtraInfo of each hooked key event. Resend tags its synthetic keys with
        /// the same value, so the hook does not swallow them again.
        /// </summary>
        static readonly IntPtr MINE = new IntPtr(1313164111);
        /// <summary>
        /// Kept in a static field so the delegate passed to SetWindowsHookEx is not
        /// garbage-collected while native code still calls it.
        /// </summary>
        static Native.HookProc proc;
        static IntPtr hook;
        static PeekForm form;
        static SynchronizationContext ui;

        // 使いかけのメモリを捨てて、ヒープを OS に返す
        public static void Trim()
        {
            try {
                GC.Collect();
                // Passing -1 for both sizes asks Windows to trim the process working set. Any
                // failure is ignored.
                Native.SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle,
                    new IntPtr(-1), new IntPtr(-1));
            } catch (Exception) { }
        }

        [STAThread]
        static void Main(string[] args)
        {
            // 二重起動を止める。2 つあると Space が 2 回とも開く。
            bool created;
            // The named mutex stays owned for the whole run, because Application.Run sits inside
            // this using block.
            using (var m = new Mutex(true, "ZenreRel.SingleInstance", out created)) {
                if (!created) {
                    MessageBox.Show("ネコのぞきは、もう動いています（右下のトレイにネコがいます）", "ネコのぞき");
                    return;
                }

                try { Native.SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch (Exception) { }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                form = new PeekForm();
                // ウインドウの HWND をここで作っておく。
                _ = form.Handle;
                // Creating the handle first makes WinForms install its synchronization context on
                // this thread. The fallback covers the case where Current is still null.
                ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
                // 隠れたらメモリを OS に返す。
                form.VisibleChanged += (_, e) => {
                    if (!form.Visible) {
                        Trim();
                    }
                };

                var tray = new NotifyIcon { Text = "ネコのぞき（エクスプローラーで Space）", Visible = true };
                try { tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
                catch (Exception) { tray.Icon = SystemIcons.Application; }

                var menu = new ContextMenuStrip();
                var startup = new ToolStripMenuItem("Windowsの起動時に開く") { Checked = IsStartup() };
                // The checkmark is re-read from the registry after writing, so it shows the stored
                // state rather than the assumed one.
                startup.Click += (_, e) => { SetStartup(!startup.Checked); startup.Checked = IsStartup(); };
                menu.Items.Add(startup);
                menu.Items.Add("♥ ネコツールズを応援する", null,
                    (_, e) => { try { System.Diagnostics.Process.Start("https://solsavik-tool.example/tools/space-preview/#support"); } catch (Exception) { } });
                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add("終わる", null, (_, e) => { tray.Visible = false; Application.Exit(); });
                tray.ContextMenuStrip = menu;

                // 自動起動（--tray）のときは案内を出さない
                if (!args.Contains("--tray"))
                    tray.ShowBalloonTip(4000, "ネコのぞき",
                        "エクスプローラーでファイルを選んで Space を押すと、中身を見られます",
                        ToolTipIcon.Info);
                // The hook is installed on this thread, so its callbacks are delivered through the
                // message loop that Application.Run starts.
                proc = Hook;
                hook = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, proc,
                    Native.GetModuleHandle(null), 0);
                // Posted before Application.Run, so the first trim runs once the loop starts.
                ui.Post(_ => Trim(), null);
                Application.Run();
                // Removes the tray icon after Exit ends the loop.
                tray.Dispose();
            }
        }

        // フックは OS 側の時間制限付き。重い処理は UI スレッドへ回す
        static IntPtr Hook(int code, IntPtr w, IntPtr l)
        {
            // Reads vkCode at offset 0 and dwExtraInfo at offset 16 of the KBDLLHOOKSTRUCT. Only a
            // key-down Space that carries no marker and has no modifier held goes further.
            if (code >= 0 && w == (IntPtr)Native.WM_KEYDOWN
                && Marshal.ReadInt32(l) == Native.VK_SPACE
                && Marshal.ReadIntPtr(l, 16) != MINE
                && !Mod()) {
                var fg = Native.GetForegroundWindow();
                // Space は出すのもしまうのも同じ
                if (form.Visible && fg == form.Handle) {
                    ui.Post(_ => form.Hide(), null);
                    return (IntPtr)1; // Space を飲む
                }
                // Returns 1 before the selection is known, because the COM lookup runs later on
                // the UI thread. That posted work then either shows the form or resends Space.
                if (Peek.IsExplorerList(fg)) {
                    ui.Post(_ => {
                        string path = null;
                        try { path = Peek.Selected(fg); } catch (Exception) { }
                        // ファイルを選んでいないときは、Space をそのまま通す。
                        if (path == null) { Resend(); return; }
                        var scr = Rectangle.Empty;
                        // If the monitor can't be found, an empty rectangle is passed to
                        // form.Show.
                        try { scr = Screen.FromHandle(fg).Bounds; } catch (Exception) { }
                        form.Show(path, scr);
                    }, null);
                    return (IntPtr)1;
                }
            }
            // Anything not handled here goes on to other hooks and to the target window.
            return Native.CallNextHookEx(hook, code, w, l);
        }

        static void Resend()
        {
            // 合成キーも WH_KEYBOARD_LL に入るので、印を付けて自分のフックでは飲まない
            Native.keybd_event(Native.VK_SPACE, 0, 0, new UIntPtr(1313164111u));
            // Both the key-down and the key-up carry the marker so the hook lets them pass.
            Native.keybd_event(Native.VK_SPACE, 0, Native.KEYEVENTF_KEYUP, new UIntPtr(1313164111u));
        }

        // 修飾キーが押されているか（Ctrl＋Space などは横取りしない）
        static bool Mod()
        {
            // The high bit of GetAsyncKeyState means the key is down right now. Shift and the four
            // listed codes are checked, and any one held lets Space pass untouched.
            foreach (int vk in new[]{Native.VK_SHIFT,0x11,0x12,0x5B,0x5C})
                if ((Native.GetAsyncKeyState(vk) & 0x8000) != 0) return true;
            return false;
        }

        static bool IsStartup()
        {
            using (var k = Registry.CurrentUser.OpenSubKey(RUN))
                return k != null && k.GetValue("ZenreRel") != null;
        }
        static void SetStartup(bool on)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(RUN)) {
                // The path is quoted so spaces survive, and --tray suppresses the welcome balloon
                // on autostart. DeleteValue with false does not throw when the value is absent.
                if (on) k.SetValue("ZenreRel", "\"" + Application.ExecutablePath + "\" --tray");
                else k.DeleteValue("ZenreRel", false);
            }
        }
    }
}
