/* Stand-in for the Windows desktop: the user32.dll and gdi32.dll calls that the mod makes, for
 * Linux, where neither exists. The build compiles this file into user32.dll and links gdi32.dll
 * to it, so that both names reach this one state. It holds the windows the game side opens, with a
 * 32-bit BGRA picture each, and does the real work: enumeration, client sizes, DIB sections,
 * PrintWindow and a nearest-pixel StretchBlt. The keys posted or typed to a window are recorded
 * for the game side to read. The Desktop* functions at the end are the game side's. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define MAX_OBJECTS 256
#define MAX_KEYS 64
#define WM_KEYDOWN 0x0100
#define KEYEVENTF_KEYUP 0x0002
#define SRCCOPY 0x00CC0020u

enum kind { FREE, WINDOW, DC, BITMAP };

struct object {
    enum kind kind;
    /* A window. */
    uint32_t process_id;
    int visible;
    char title[256];
    char class_name[256];
    intptr_t parent;
    int width, height;
    uint32_t *pixels;
    uint8_t keys[MAX_KEYS];
    int key_count;
    /* A device context, and the bitmap selected into it. */
    intptr_t selected;
    /* A bitmap: bottom_up for a positive height in its header, as in GDI. */
    int bottom_up;
    uint32_t *bits;
};

struct rect { int32_t left, top, right, bottom; };

struct bitmap_info_header {
    uint32_t size;
    int32_t width, height;
    uint16_t planes, bit_count;
    uint32_t compression, size_image;
    int32_t x_pels_per_meter, y_pels_per_meter;
    uint32_t colours_used, colours_important;
};

typedef int (*enum_proc)(intptr_t window, intptr_t parameter);

/* Handle n is objects[n]; 0 is never handed out, as no Win32 handle is 0. */
static struct object objects[MAX_OBJECTS];
static intptr_t foreground;

static struct object *get(intptr_t handle, enum kind kind)
{
    return handle > 0 && handle < MAX_OBJECTS && objects[handle].kind == kind ? &objects[handle] : NULL;
}

static intptr_t create(enum kind kind)
{
    for (intptr_t handle = 1; handle < MAX_OBJECTS; handle++) {
        if (objects[handle].kind == FREE) {
            memset(&objects[handle], 0, sizeof objects[handle]);
            objects[handle].kind = kind;
            return handle;
        }
    }
    return 0;
}

static void destroy(intptr_t handle)
{
    free(objects[handle].pixels);
    free(objects[handle].bits);
    memset(&objects[handle], 0, sizeof objects[handle]);
}

static int copy_text(const char *text, char *buffer, int size)
{
    if (size <= 0)
        return 0;
    strncpy(buffer, text, size - 1);
    buffer[size - 1] = 0;
    return (int)strlen(buffer);
}

static void record_key(struct object *window, uint8_t key)
{
    if (window && window->key_count < MAX_KEYS)
        window->keys[window->key_count++] = key;
}

/* The pixel row y of a bitmap, counted from the top whichever way it is stored. */
static uint32_t *row(struct object *bitmap, int y)
{
    return bitmap->bits + (size_t)(bitmap->bottom_up ? bitmap->height - 1 - y : y) * bitmap->width;
}

/* user32.dll */

int EnumWindows(enum_proc callback, intptr_t parameter)
{
    for (intptr_t handle = 1; handle < MAX_OBJECTS; handle++)
        if (get(handle, WINDOW) && !objects[handle].parent && !callback(handle, parameter))
            break;
    return 1;
}

/* Every descendant, not only the direct children, as in Windows. */
int EnumChildWindows(intptr_t parent, enum_proc callback, intptr_t parameter)
{
    for (intptr_t handle = 1; handle < MAX_OBJECTS; handle++) {
        if (!get(handle, WINDOW))
            continue;
        intptr_t ancestor = objects[handle].parent;
        while (ancestor && ancestor != parent)
            ancestor = objects[ancestor].parent;
        if (ancestor && !callback(handle, parameter))
            break;
    }
    return 1;
}

int IsWindowVisible(intptr_t window)
{
    return get(window, WINDOW) && objects[window].visible;
}

uint32_t GetWindowThreadProcessId(intptr_t window, uint32_t *process_id)
{
    struct object *found = get(window, WINDOW);
    if (process_id)
        *process_id = found ? found->process_id : 0;
    /* Each window is given a thread of its own, numbered as the window. */
    return found ? (uint32_t)window : 0;
}

int GetWindowText(intptr_t window, char *text, int size)
{
    struct object *found = get(window, WINDOW);
    return found ? copy_text(found->title, text, size) : 0;
}

int GetClassName(intptr_t window, char *text, int size)
{
    struct object *found = get(window, WINDOW);
    return found ? copy_text(found->class_name, text, size) : 0;
}

int GetClientRect(intptr_t window, struct rect *rect)
{
    struct object *found = get(window, WINDOW);
    if (!found)
        return 0;
    rect->left = rect->top = 0;
    rect->right = found->width;
    rect->bottom = found->height;
    return 1;
}

/* Copies the window's picture to the top left of the bitmap selected into the DC, clipped. */
int PrintWindow(intptr_t window, intptr_t dc, uint32_t flags)
{
    struct object *source = get(window, WINDOW), *target = get(dc, DC);
    struct object *bitmap = target ? get(target->selected, BITMAP) : NULL;
    if (!source || !bitmap)
        return 0;
    int width = source->width < bitmap->width ? source->width : bitmap->width;
    int height = source->height < bitmap->height ? source->height : bitmap->height;
    for (int y = 0; y < height; y++)
        memcpy(row(bitmap, y), source->pixels + (size_t)y * source->width, (size_t)width * 4);
    return 1;
}

int PostMessage(intptr_t window, uint32_t message, intptr_t w_param, intptr_t l_param)
{
    struct object *found = get(window, WINDOW);
    if (found && message == WM_KEYDOWN)
        record_key(found, (uint8_t)w_param);
    return found != NULL;
}

intptr_t GetForegroundWindow(void)
{
    return foreground;
}

int SetForegroundWindow(intptr_t window)
{
    if (!get(window, WINDOW))
        return 0;
    foreground = window;
    return 1;
}

void keybd_event(uint8_t key, uint8_t scan_code, uint32_t flags, uintptr_t extra_info)
{
    if (!(flags & KEYEVENTF_KEYUP))
        record_key(get(foreground, WINDOW), key);
}

/* Only the screen's DC is asked for; it is a DC like any other until released. */
intptr_t GetDC(intptr_t window)
{
    return create(DC);
}

int ReleaseDC(intptr_t window, intptr_t dc)
{
    if (!get(dc, DC))
        return 0;
    destroy(dc);
    return 1;
}

/* gdi32.dll */

intptr_t CreateCompatibleDC(intptr_t dc)
{
    return create(DC);
}

int DeleteDC(intptr_t dc)
{
    return ReleaseDC(0, dc);
}

intptr_t CreateDIBSection(intptr_t dc, const struct bitmap_info_header *header, uint32_t usage,
    void **bits, intptr_t section, uint32_t offset)
{
    int height = header->height < 0 ? -header->height : header->height;
    if (header->bit_count != 32 || header->width <= 0 || height == 0)
        return 0;
    intptr_t handle = create(BITMAP);
    if (!handle)
        return 0;
    struct object *bitmap = &objects[handle];
    bitmap->width = header->width;
    bitmap->height = height;
    bitmap->bottom_up = header->height > 0;
    bitmap->bits = calloc((size_t)bitmap->width * height, 4);
    *bits = bitmap->bits;
    return handle;
}

/* Selects a bitmap into a DC and gives back the one it held; 0 leaves the DC without one. */
intptr_t SelectObject(intptr_t dc, intptr_t object)
{
    struct object *target = get(dc, DC);
    if (!target || (object && !get(object, BITMAP)))
        return 0;
    intptr_t previous = target->selected;
    target->selected = object;
    return previous;
}

int DeleteObject(intptr_t object)
{
    if (!get(object, BITMAP))
        return 0;
    destroy(object);
    return 1;
}

int StretchBlt(intptr_t target_dc, int x, int y, int width, int height, intptr_t source_dc,
    int source_x, int source_y, int source_width, int source_height, uint32_t operation)
{
    struct object *target_context = get(target_dc, DC), *source_context = get(source_dc, DC);
    struct object *target = target_context ? get(target_context->selected, BITMAP) : NULL;
    struct object *source = source_context ? get(source_context->selected, BITMAP) : NULL;
    if (!target || !source || operation != SRCCOPY || width <= 0 || height <= 0)
        return 0;
    for (int row_index = 0; row_index < height; row_index++) {
        int from_y = source_y + row_index * source_height / height;
        int to_y = y + row_index;
        if (to_y < 0 || to_y >= target->height || from_y < 0 || from_y >= source->height)
            continue;
        for (int column = 0; column < width; column++) {
            int from_x = source_x + column * source_width / width;
            int to_x = x + column;
            if (to_x >= 0 && to_x < target->width && from_x >= 0 && from_x < source->width)
                row(target, to_y)[to_x] = row(source, from_y)[from_x];
        }
    }
    return 1;
}

/* The game side's calls. */

void DesktopReset(void)
{
    for (intptr_t handle = 1; handle < MAX_OBJECTS; handle++)
        destroy(handle);
    foreground = 0;
}

intptr_t DesktopOpenWindow(uint32_t process_id, int visible, const char *title, const char *class_name,
    intptr_t parent, int width, int height, const uint32_t *pixels)
{
    intptr_t handle = create(WINDOW);
    if (!handle)
        return 0;
    struct object *window = &objects[handle];
    window->process_id = process_id;
    window->visible = visible;
    copy_text(title, window->title, sizeof window->title);
    copy_text(class_name, window->class_name, sizeof window->class_name);
    window->parent = parent;
    window->width = width;
    window->height = height;
    window->pixels = malloc((size_t)width * height * 4);
    memcpy(window->pixels, pixels, (size_t)width * height * 4);
    return handle;
}

/* Gives the window a new picture of the same size, as when its page changes. */
void DesktopPaint(intptr_t window, const uint32_t *pixels)
{
    struct object *found = get(window, WINDOW);
    if (found)
        memcpy(found->pixels, pixels, (size_t)found->width * found->height * 4);
}

int DesktopKeys(intptr_t window, uint8_t *keys, int size)
{
    struct object *found = get(window, WINDOW);
    int count = found ? (found->key_count < size ? found->key_count : size) : 0;
    if (count)
        memcpy(keys, found->keys, count);
    return count;
}

/* The DCs and bitmaps alive, so the game side can see that the mod gave back all it made. */
int DesktopGdiObjects(void)
{
    int count = 0;
    for (intptr_t handle = 1; handle < MAX_OBJECTS; handle++)
        count += objects[handle].kind == DC || objects[handle].kind == BITMAP;
    return count;
}
