/*
 * Stand-in for Windows' shell32.dll on Linux, where there is no taskbar: the two tray functions the
 * program imports. Shell_NotifyIconW accepts every icon and prints to stderr, as UTF-8, what a
 * person would see: the tooltip whenever it changes and each balloon's title and text.
 * Shell_NotifyIconGetRect gives a fixed square where the stand-in's taskbar would be, at the
 * bottom right of a 1280x1024 screen. When the icon is added with a callback message, one thread
 * reads lines from the program's standard input, each a person's gesture on the icon: hover, leave,
 * click or menu (a right click). Like the shell, it posts the callback message, as
 * NOTIFYICON_VERSION_4 gives it, through Mono's Windows Forms (System.Windows.Forms.XplatUI),
 * after moving the pointer into the icon's square (to the middle of the screen for leave); another
 * word gets a hint on stderr. The thread never holds the program back at exit, and ends with the
 * input. Built as libshell32.so beside the program (Mono finds it there for shell32.dll); never
 * built on Windows.
 */
#include <pthread.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>
#include "xplat.h"

enum { NIM_ADD = 0, NIM_MODIFY = 1, NIF_MESSAGE = 0x01, NIF_TIP = 0x04, NIF_INFO = 0x10 };

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } guid;

/* NOTIFYICONDATAW, laid out as the program's NotifyIconData. */
typedef struct {
    uint32_t size;
    void *window;
    uint32_t id, flags, callback_message;
    void *icon;
    uint16_t tip[128];
    uint32_t state, state_mask;
    uint16_t info[256];
    uint32_t version_or_timeout;
    uint16_t info_title[64];
    uint32_t info_flags;
    guid item;
    void *balloon_icon;
} notify_icon_data;

typedef struct { uint32_t size; void *window; uint32_t id; guid item; } notify_icon_identifier;
typedef struct { int32_t left, top, right, bottom; } rect;

extern void *mono_get_root_domain(void);
extern void *mono_thread_attach(void *domain);
extern void mono_thread_set_manage_callback(void *thread, int (*wait_for_it)(void *thread));
extern void *mono_threads_enter_gc_safe_region(void **stack);
extern void mono_threads_exit_gc_safe_region(void *cookie, void **stack);

static const rect icon_square = { 1240, 984, 1264, 1008 };
static uint16_t last_tip[128];
static void *icon_window;
static uint32_t icon_id, icon_message;

static void print_utf16(const char *label, const uint16_t *text, size_t capacity)
{
    fputs(label, stderr);
    for (size_t i = 0; i < capacity && text[i]; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < capacity && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) fputc((int)c, stderr);
        else if (c < 0x800) fprintf(stderr, "%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else if (c < 0x10000) fprintf(stderr, "%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
        else fprintf(stderr, "%c%c%c%c", 0xF0 | c >> 18, 0x80 | (c >> 12 & 0x3F), 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    }
    fputc('\n', stderr);
}

/* Asked at exit whether to wait for the gesture thread: never, like a background thread. */
static int never(void *thread)
{
    (void)thread;
    return 0;
}

static void *read_gestures(void *unused)
{
    static const struct { const char *word; int32_t event, inside; } gestures[] = {
        { "hover", 0x406, 1 }, { "leave", 0x407, 0 }, { "click", 0x202, 1 }, { "menu", 0x7B, 1 } };
    const size_t count_of_gestures = sizeof gestures / sizeof *gestures;
    mono_thread_set_manage_callback(mono_thread_attach(mono_get_root_domain()), never);
    void *post = xplat_method("PostMessage", 4), *move = xplat_method("SetCursorPos", 3);
    char line[64], c;
    size_t length = 0;
    for (;;) {
        void *stack, *cookie = mono_threads_enter_gc_safe_region(&stack);
        ssize_t count = read(0, &c, 1);
        mono_threads_exit_gc_safe_region(cookie, &stack);
        if (count <= 0) return unused;
        if (c != '\n') {
            if (length < sizeof line - 1) line[length++] = c;
            continue;
        }
        line[length] = 0;
        length = 0;
        size_t i = 0;
        while (i < count_of_gestures && strcmp(line, gestures[i].word)) i++;
        if (i == count_of_gestures) {
            fputs("[tray] type hover, leave, click or menu\n", stderr);
            continue;
        }
        intptr_t none = 0;
        int32_t x = (icon_square.left + icon_square.right) / 2, y = (icon_square.top + icon_square.bottom) / 2;
        if (!gestures[i].inside) x = 640, y = 512;
        void *to[] = { &none, &x, &y };
        mono_runtime_invoke(move, 0, to, 0);
        intptr_t w_param = x | y << 16, l_param = gestures[i].event | icon_id << 16;
        int32_t message = (int32_t)icon_message;
        void *parameters[] = { &icon_window, &message, &w_param, &l_param };
        mono_runtime_invoke(post, 0, parameters, 0);
    }
}

int Shell_NotifyIconW(uint32_t message, notify_icon_data *data)
{
    if (message == NIM_ADD && (data->flags & NIF_MESSAGE) && !icon_window) {
        icon_window = data->window;
        icon_id = data->id;
        icon_message = data->callback_message;
        pthread_t thread;
        pthread_create(&thread, 0, read_gestures, 0);
    }
    if ((message == NIM_ADD || message == NIM_MODIFY) && (data->flags & NIF_TIP) && memcmp(last_tip, data->tip, sizeof last_tip)) {
        memcpy(last_tip, data->tip, sizeof last_tip);
        print_utf16("[tray] tooltip:\n", data->tip, 128);
    }
    if (message == NIM_MODIFY && (data->flags & NIF_INFO) && data->info[0]) {
        print_utf16("[tray] notification: ", data->info_title, 64);
        print_utf16("", data->info, 256);
    }
    fflush(stderr);
    return 1;
}

int32_t Shell_NotifyIconGetRect(const notify_icon_identifier *identifier, rect *bounds)
{
    (void)identifier;
    *bounds = icon_square;
    return 0;
}
