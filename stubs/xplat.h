/*
 * Shared by the stand-ins in stubs/: the part of Mono's embedding API they call, which the mono
 * program exports, and the lookup of a static method of System.Windows.Forms.XplatUI, Mono's own
 * Windows Forms back end, through which they reach the program's windows.
 */
#include <stdint.h>

typedef struct mono_object mono_object;
extern void *mono_image_loaded(const char *name);
extern void *mono_class_from_name(void *image, const char *name_space, const char *name);
extern void *mono_class_get_method_from_name(void *klass, const char *name, int parameter_count);
extern mono_object *mono_runtime_invoke(void *method, void *target, void **parameters, mono_object **exception);

/* Null while Windows Forms is not loaded. */
static inline void *xplat_method(const char *name, int parameter_count)
{
    void *image = mono_image_loaded("System.Windows.Forms");
    void *xplat = image ? mono_class_from_name(image, "System.Windows.Forms", "XplatUI") : 0;
    return xplat ? mono_class_get_method_from_name(xplat, name, parameter_count) : 0;
}
