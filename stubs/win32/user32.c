/*
 * STAND-IN: the window calls of user32.dll that SimPanel makes (API.Windows, HMI.WinCCFlexible),
 * done on X11 with Xlib. A window handle is an X window id; the top-level windows are the
 * children of the root window.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>

typedef int32_t BOOL;
typedef BOOL (*EnumWindowsProc)(int32_t hWnd, int32_t lParam);
typedef struct { int32_t left, top, right, bottom; } RECT;

static Display *display;

static Display *get_display(void)
{
	if (!display)
		display = XOpenDisplay(NULL);
	return display;
}

/* A window may go away while it is looked at; that error is not fatal here. */
static int ignore_error(Display *d, XErrorEvent *e)
{
	return 0;
}

#define BEGIN(d) XErrorHandler old_handler; XSync(d, False); old_handler = XSetErrorHandler(ignore_error)
#define END(d) XSync(d, False); XSetErrorHandler(old_handler)

static int copy_text(const char *text, char *buffer, int size)
{
	int length = (int)strlen(text);
	if (size <= 0)
		return 0;
	if (length >= size)
		length = size - 1;
	memcpy(buffer, text, length);
	buffer[length] = 0;
	return length;
}

BOOL EnumWindows(EnumWindowsProc proc, int32_t lParam)
{
	Display *d = get_display();
	Window root, parent, *children = NULL;
	unsigned int count = 0, i;
	Status status;
	if (!d)
		return 0;
	{
		BEGIN(d);
		status = XQueryTree(d, DefaultRootWindow(d), &root, &parent, &children, &count);
		END(d);
	}
	if (!status)
		return 0;
	/* Top of the stacking order first, as Windows does. */
	for (i = count; i-- > 0;)
		if (!proc((int32_t)children[i], lParam))
			break;
	if (children)
		XFree(children);
	return 1;
}

int GetWindowText(int32_t hWnd, char *title, int size)
{
	Display *d = get_display();
	char *name = NULL;
	int length = 0;
	if (!d)
		return 0;
	{
		BEGIN(d);
		if (XFetchName(d, (Window)hWnd, &name) && name)
		{
			length = copy_text(name, title, size);
			XFree(name);
		}
		else if (size > 0)
			title[0] = 0;
		END(d);
	}
	return length;
}

BOOL IsWindowVisible(int32_t hWnd)
{
	Display *d = get_display();
	XWindowAttributes attributes;
	Status status;
	if (!d)
		return 0;
	{
		BEGIN(d);
		status = XGetWindowAttributes(d, (Window)hWnd, &attributes);
		END(d);
	}
	return status && attributes.map_state == IsViewable;
}

/* The program file of the process that owns the window (_NET_WM_PID). */
int GetWindowModuleFileName(int32_t hWnd, char *file, int size)
{
	Display *d = get_display();
	Atom type;
	int format, length = 0;
	unsigned long items, after;
	unsigned char *data = NULL;
	if (size > 0)
		file[0] = 0;
	if (!d)
		return 0;
	{
		BEGIN(d);
		if (XGetWindowProperty(d, (Window)hWnd, XInternAtom(d, "_NET_WM_PID", False), 0, 1, False, XA_CARDINAL,
				&type, &format, &items, &after, &data) == Success && data && items == 1)
		{
			char link[64], path[4096];
			ssize_t n;
			snprintf(link, sizeof(link), "/proc/%lu/exe", *(unsigned long *)data);
			n = readlink(link, path, sizeof(path) - 1);
			if (n > 0)
			{
				path[n] = 0;
				length = copy_text(path, file, size);
			}
		}
		if (data)
			XFree(data);
		END(d);
	}
	return length;
}

intptr_t SetParent(intptr_t hWndChild, intptr_t hWndNewParent)
{
	Display *d = get_display();
	Window root, parent = 0, *children = NULL;
	unsigned int count;
	if (!d)
		return 0;
	{
		BEGIN(d);
		if (XQueryTree(d, (Window)hWndChild, &root, &parent, &children, &count) && children)
			XFree(children);
		XReparentWindow(d, (Window)hWndChild, hWndNewParent ? (Window)hWndNewParent : DefaultRootWindow(d), 0, 0);
		END(d);
	}
	return (intptr_t)parent;
}

BOOL MoveWindow(intptr_t hWnd, int32_t x, int32_t y, int32_t width, int32_t height, BOOL repaint)
{
	Display *d = get_display();
	if (!d || width <= 0 || height <= 0)
		return 0;
	{
		BEGIN(d);
		XMoveResizeWindow(d, (Window)hWnd, x, y, (unsigned)width, (unsigned)height);
		END(d);
	}
	return 1;
}

BOOL GetWindowRect(intptr_t hWnd, RECT *rect)
{
	Display *d = get_display();
	XWindowAttributes attributes;
	Window child;
	int x = 0, y = 0;
	Status status;
	if (!d)
		return 0;
	{
		BEGIN(d);
		status = XGetWindowAttributes(d, (Window)hWnd, &attributes)
			&& XTranslateCoordinates(d, (Window)hWnd, DefaultRootWindow(d), 0, 0, &x, &y, &child);
		END(d);
	}
	if (!status)
		return 0;
	rect->left = x;
	rect->top = y;
	rect->right = x + attributes.width;
	rect->bottom = y + attributes.height;
	return 1;
}
