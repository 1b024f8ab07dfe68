/*
 * Explorer helpers for the keyboard hook path. IsExplorerList decides whether a Space press in the
 * foreground window should be taken. Selected then asks the Shell.Application COM object which
 * item is selected in that window, matching shell windows by handle and by the folder name that
 * FolderTitle extracts from the window title.
 */
using System;
using System.Runtime.InteropServices;

namespace ZenreRel
{
    static class Peek
    {
        // 対象フォルダで選択中の [絶対パス]。Shellウィンドウをハンドルで引く。
        public static string Selected(IntPtr fg)
        {
            var t = Type.GetTypeFromProgID("Shell.Application");
            dynamic app = Activator.CreateInstance(t);
            var want = Logic.FolderTitle(Native.Title(fg));
            string first = null; // タイトルが一致しないとき用
            try {
                foreach (dynamic w in app.Windows()) {
                    try {
                        // Only shell windows whose HWND equals the foreground handle are
                        // considered. A window that throws while being read is skipped.
                        if ((long)w.HWND != fg.ToInt64()) continue;
                        dynamic sel = w.Document.SelectedItems();
                        if (sel.Count == 0) continue;
                        string p = sel.Item(0).Path;
                        // A window whose location name equals the trimmed title wins at once.
                        // Otherwise the first matching window with a selection is kept, and null
                        // comes back when nothing is selected.
                        if ((string)w.LocationName == want) return p;
                        if (first == null) first = p;
                    } catch (Exception) { }
                }
            } finally {
                Marshal.ReleaseComObject(app); // ShellWindows を抱え込まない
            }
            return first;
        }

        // エクスプローラーの「一覧」にフォーカスがあるか。検索ボックス・サイドバー・
        // アドレスバーのとき Space を横取りすると打てなくなるので見る。
        public static bool IsExplorerList(IntPtr fg)
        {
            if (Native.Cls(fg) != "CabinetWClass") return false;
            // The focused control belongs to the Explorer window's GUI thread, so focus is read
            // through GetGUIThreadInfo, which needs cbSize set first.
            uint pid; uint th = Native.GetWindowThreadProcessId(fg, out pid);
            var info = new Native.GUITHREADINFO();
            info.cbSize = Marshal.SizeOf(typeof(Native.GUITHREADINFO));
            if (!Native.GetGUIThreadInfo(th, ref info)) return false;
            var cls = Native.Cls(info.hwndFocus);
            return cls == "DirectUIHWND" || cls == "SysListView32";
        }
    }
}
