/* hook.dll: the global keyboard hook of TM5CalibrationWindow.
   SetAllKeyHook installs a low-level keyboard hook from the calling (UI) thread; on each key-down the
   hook calls the window's callback with the virtual-key code and swallows the key when it returns nonzero. */
#include <windows.h>

typedef int (__stdcall *KeyHookCallback)(int vk);

static HINSTANCE s_instance = NULL;
static HHOOK s_hook = NULL;
static KeyHookCallback s_callback = NULL;

static LRESULT CALLBACK LowLevelKeyboardProc(int code, WPARAM wParam, LPARAM lParam)
{
    if (code == HC_ACTION && (wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN) && s_callback != NULL) {
        const KBDLLHOOKSTRUCT *key = (const KBDLLHOOKSTRUCT *)lParam;
        if (s_callback((int)key->vkCode) != 0) {
            return 1;
        }
    }
    return CallNextHookEx(s_hook, code, wParam, lParam);
}

__declspec(dllexport) BOOL __stdcall SetAllKeyHook(KeyHookCallback callback)
{
    s_callback = callback;
    s_hook = SetWindowsHookExW(WH_KEYBOARD_LL, LowLevelKeyboardProc, s_instance, 0);
    return s_hook != NULL;
}

__declspec(dllexport) BOOL __stdcall ReleaseAllKeyHook(void)
{
    BOOL released = s_hook != NULL && UnhookWindowsHookEx(s_hook);
    s_hook = NULL;
    s_callback = NULL;
    return released;
}

BOOL WINAPI DllMain(HINSTANCE instance, DWORD reason, LPVOID reserved)
{
    if (reason == DLL_PROCESS_ATTACH) {
        s_instance = instance;
    }
    return TRUE;
}
