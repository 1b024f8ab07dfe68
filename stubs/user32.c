/* Stand-in for the Windows library user32.dll, built as libuser32.so so that ZenreRel runs under
 * Mono on Linux, which has no Windows API. Only the call made on the start path is here.
 * Nothing on this machine produces Windows keyboard input, so the hook procedure is kept but never
 * called. */

typedef void *(*HookProc)(int code, void *w, void *l);

static HookProc hook_proc;

void *SetWindowsHookEx(int id, HookProc proc, void *module, unsigned int thread)
{
    (void)id; (void)module; (void)thread;
    hook_proc = proc;
    /* The slot that keeps the procedure serves as the non-null handle. */
    return &hook_proc;
}
