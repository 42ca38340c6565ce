// Stand-in for the Windows window API (user32.dll): there is one window, kept as plain state.
// Built with: cc -shared -fPIC -o user32.dll user32.c
#include <stdint.h>
#include <stdio.h>

#define WINDOW_HANDLE ((intptr_t)0x10001)

static int style;
static int x, y, width, height;
static int visible = 1;

intptr_t GetActiveWindow(void)
{
    return WINDOW_HANDLE;
}

// Keeps the style; returns the previous one
intptr_t SetWindowLong(intptr_t hwnd, int nIndex, int dwNewLong)
{
    int previous = style;
    style = dwNewLong;
    printf("user32: window style 0x%x\n", (unsigned int)style);
    fflush(stdout);
    return previous;
}

// Keeps the rectangle
int SetWindowPos(intptr_t hWnd, int hWndInsertAfter, int X, int Y, int cx, int cy, unsigned int uFlags)
{
    x = X;
    y = Y;
    width = cx;
    height = cy;
    printf("user32: window at %d,%d size %dx%d\n", x, y, width, height);
    fflush(stdout);
    return 1;
}

// Keeps the show state; returns whether the window was visible before
int ShowWindow(intptr_t hwnd, int nCmdShow)
{
    int wasVisible = visible;
    switch (nCmdShow)
    {
        case 0:
            visible = 0;
            printf("user32: window hidden\n");
            break;
        case 2:
            visible = 1;
            printf("user32: window minimized\n");
            break;
        case 1:
        case 5:
        case 9:
            visible = 1;
            printf("user32: window shown\n");
            break;
        default:
            visible = 1;
            printf("user32: window show state %d\n", nCmdShow);
            break;
    }
    fflush(stdout);
    return wasVisible;
}
