/*
 * Stand-in for Windows' user32.dll on Linux: the functions the program imports. SendMessageW hands
 * the message to the window at once, as Windows does, through Mono's own Windows Forms
 * (System.Windows.Forms.XplatUI.SendMessage), reached through xplat.h. SetForegroundWindow has no
 * foreground to change here and reports success. Built as libuser32.so beside the program (Mono
 * finds it there for user32.dll); never built on Windows.
 */
#include "xplat.h"

extern void *mono_object_unbox(mono_object *object);

intptr_t SendMessageW(intptr_t window, uint32_t message, intptr_t w_param, intptr_t l_param)
{
    static void *send;
    if (!send && !(send = xplat_method("SendMessage", 4))) return 0;
    int32_t msg = (int32_t)message;
    void *parameters[] = { &window, &msg, &w_param, &l_param };
    mono_object *exception = 0;
    mono_object *result = mono_runtime_invoke(send, 0, parameters, &exception);
    return exception || !result ? 0 : *(intptr_t *)mono_object_unbox(result);
}

int SetForegroundWindow(intptr_t window)
{
    (void)window;
    return 1;
}
