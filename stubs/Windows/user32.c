/* Stand-in for Windows' user32.dll: a table of windows with their procedures, the keyboard and CBT hooks
   and a message queue; CreateWindow, PressKey, SetFocus and DispatchMessages do for the Visual Studio
   stand-in what Windows and the user would. */
#include <stdint.h>
#include <string.h>

#define WH_KEYBOARD 2
#define WH_CBT 5
#define HCBT_SETFOCUS 9
#define WM_KEYDOWN 0x0100
#define WM_CHAR 0x0102

typedef int (*WindowProc)(intptr_t hwnd, int msg, intptr_t wParam, intptr_t lParam);
typedef int (*KeyboardProc)(int nCode, int wParam, int lParam);
typedef void (*CbtProc)(int nCode, intptr_t wParam, intptr_t lParam);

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

intptr_t CallNextHookEx(intptr_t hook, int nCode, intptr_t wParam, intptr_t lParam)
{
	return 0;
}

int PostMessage(intptr_t hwnd, int msg, intptr_t wParam, intptr_t lParam)
{
	queue[queued].hwnd = hwnd;
	queue[queued].msg = msg;
	queue[queued].wParam = wParam;
	queue[queued++].lParam = lParam;
	return 1;
}

/* The keyboard hooks see the key first, as the host's message loop peeks it; a non-zero answer swallows it. */
void PressKey(intptr_t hwnd, int virtualKey, int character)
{
	for(int i = hookCount - 1; i >= 0; i--)
	{
		if(hooks[i].proc && hooks[i].type == WH_KEYBOARD && ((KeyboardProc) hooks[i].proc)(3, virtualKey, 1))
		{
			return;
		}
	}
	PostMessage(hwnd, character ? WM_CHAR : WM_KEYDOWN, character ? character : virtualKey, 0);
}

void SetFocus(intptr_t hwnd)
{
	for(int i = hookCount - 1; i >= 0; i--)
	{
		if(hooks[i].proc && hooks[i].type == WH_CBT)
		{
			((CbtProc) hooks[i].proc)(HCBT_SETFOCUS, hwnd, focus);
		}
	}
	focus = hwnd;
}

void DispatchMessages(void)
{
	for(int i = 0; i < queued; i++)
	{
		CallWindowProc(windows[queue[i].hwnd - 1].proc, queue[i].hwnd, queue[i].msg, queue[i].wParam, queue[i].lParam);
	}
	queued = 0;
}
