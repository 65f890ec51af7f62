/*
 * Stand-in for Windows' shell32.dll on Linux, where there is no taskbar: the two tray functions the
 * program imports. Shell_NotifyIconW accepts every icon and prints to stderr, as UTF-8, what a
 * person would see: the tooltip whenever it changes and each balloon's title and text.
 * Shell_NotifyIconGetRect gives a fixed square where the stand-in's taskbar would be, at the
 * bottom right of a 1280x1024 screen. Built as libshell32.so beside the program (Mono finds it
 * there for shell32.dll); never built on Windows.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

enum { NIM_ADD = 0, NIM_MODIFY = 1, NIF_TIP = 0x04, NIF_INFO = 0x10 };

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

static uint16_t last_tip[128];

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

int Shell_NotifyIconW(uint32_t message, notify_icon_data *data)
{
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
    *bounds = (rect){ 1240, 984, 1264, 1008 };
    return 0;
}
