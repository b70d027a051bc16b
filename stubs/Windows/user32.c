/* Stand-in for Windows' user32.dll: a table of windows with their procedures, the keyboard and CBT hooks
   and a message queue; CreateWindow, DestroyWindow, PressKey, SetFocus and DispatchMessages do for the Visual Studio
   stand-in what Windows and the user would. */
#include <stdint.h>
#include <string.h>

#define WH_KEYBOARD 2
#define WH_CBT 5
#define HCBT_SETFOCUS 9
#define WM_DESTROY 0x0002
#define WM_KEYDOWN 0x0100
#define WM_CHAR 0x0102

typedef int (*WindowProc)(intptr_t hwnd, int msg, intptr_t wParam, intptr_t lParam);
typedef int (*KeyboardProc)(int nCode, int wParam, int lParam);
typedef intptr_t (*CbtProc)(int nCode, intptr_t wParam, intptr_t lParam);

static struct { intptr_t parent; char className[64]; char title[256]; intptr_t proc; } windows[4096];
static int windowCount;
static struct { int type; void *proc; } hooks[256];
static int hookCount;
static struct { intptr_t hwnd; int msg; intptr_t wParam, lParam; } queue[4096];
static int queued;
static intptr_t focus;

intptr_t CreateWindow(intptr_t parent, const char *className, const char *title, intptr_t proc)
{
	windows[windowCount].parent = parent;
	strncpy(windows[windowCount].className, className, 63);
	strncpy(windows[windowCount].title, title, 255);
	windows[windowCount].proc = proc;
	return ++windowCount;
}

intptr_t FindWindowEx(intptr_t parent, intptr_t after, const char *className, const char *title)
{
	for(intptr_t i = after; i < windowCount; i++)
	{
		if(windows[i].parent == parent && strcmp(windows[i].className, className) == 0 && strcmp(windows[i].title, title) == 0)
		{
			return i + 1;
		}
	}
	return 0;
}

intptr_t SetWindowLong(intptr_t hwnd, int index, intptr_t proc)
{
	intptr_t previous = windows[hwnd - 1].proc;
	windows[hwnd - 1].proc = proc;
	return previous;
}

int CallWindowProc(intptr_t proc, intptr_t hwnd, int msg, intptr_t wParam, intptr_t lParam)
{
	return ((WindowProc) proc)(hwnd, msg, wParam, lParam);
}

void DestroyWindow(intptr_t hwnd)
{
	CallWindowProc(windows[hwnd - 1].proc, hwnd, WM_DESTROY, 0, 0);
	windows[hwnd - 1].parent = -1;
}

intptr_t SetWindowsHookEx(int type, void *proc, intptr_t module, intptr_t threadId)
{
	hooks[hookCount].type = type;
	hooks[hookCount].proc = proc;
	return ++hookCount;
}

int UnhookWindowsHookEx(intptr_t hook)
{
	hooks[hook - 1].proc = 0;
	return 1;
}

/* Windows calls the newest hook of a type alone; each hands on to the next older one through CallNextHookEx. */
static intptr_t CallHook(int type, int below, int nCode, intptr_t wParam, intptr_t lParam)
{
	for(int i = below - 1; i >= 0; i--)
	{
		if(hooks[i].proc && hooks[i].type == type)
		{
			return type == WH_KEYBOARD ? ((KeyboardProc) hooks[i].proc)(nCode, wParam, lParam) : ((CbtProc) hooks[i].proc)(nCode, wParam, lParam);
		}
	}
	return 0;
}

intptr_t CallNextHookEx(intptr_t hook, int nCode, intptr_t wParam, intptr_t lParam)
{
	return CallHook(hooks[hook - 1].type, hook - 1, nCode, wParam, lParam);
}

int PostMessage(intptr_t hwnd, int msg, intptr_t wParam, intptr_t lParam)
{
	queue[queued].hwnd = hwnd;
	queue[queued].msg = msg;
	queue[queued].wParam = wParam;
	queue[queued++].lParam = lParam;
	return 1;
}

/* The key goes to the focused window; the keyboard hooks see it first, as the host's message loop peeks it, and a
   non-zero answer swallows it. */
void PressKey(int virtualKey, int character)
{
	if(!CallHook(WH_KEYBOARD, hookCount, 3, virtualKey, 1))
	{
		PostMessage(focus, character ? WM_CHAR : WM_KEYDOWN, character ? character : virtualKey, 0);
	}
}

/* A CBT hook that answers non-zero keeps the focus where it is. */
void SetFocus(intptr_t hwnd)
{
	if(!CallHook(WH_CBT, hookCount, HCBT_SETFOCUS, hwnd, focus))
	{
		focus = hwnd;
	}
}

void DispatchMessages(void)
{
	for(int i = 0; i < queued; i++)
	{
		CallWindowProc(windows[queue[i].hwnd - 1].proc, queue[i].hwnd, queue[i].msg, queue[i].wParam, queue[i].lParam);
	}
	queued = 0;
}
