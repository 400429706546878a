/*
 * Stand-in for the thermal camera and its vendor's native SDK library (QuarerenSDK.dll), which
 * can't be had here. Built as libQuarerenSDK.so, it exports the calls that ElvaTor's QuarerenSDK
 * declares, with the struct layouts ElvaTor marshals, and simulates the cameras:
 * - they answer at the IPv4 addresses listed, comma-separated, in the environment variable
 *   QUAREREN_CAMERAS (127.0.0.1, this machine, when unset);
 * - each has a 384x288 sensor that sees a warm gradient with a hot spot circling it;
 * - a preview thread makes a frame about 25 times a second, hands it to the callback and draws it
 *   into the window it was given (an X11 window id);
 * - SaveFrame writes a JPEG (stb_image_write), BeginSave an MP4 through the ffmpeg program or a
 *   .stream file: two int32s, width and height, then one float array of temperatures a frame.
 */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <fcntl.h>
#include <math.h>
#include <pthread.h>
#include <signal.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#define STB_IMAGE_WRITE_IMPLEMENTATION
#include <stb/stb_image_write.h>

#define EXPORT __attribute__((visibility("default")))

#define SENSOR_W 384
#define SENSOR_H 288
#define MAX_CAMERAS 64
#define MAX_USERS 64
#define MAX_PREVIEWS 16
#define TEMPLATE_SIZE 2872
#define FRAME_NS 40000000L

/* Negative results. */
#define QE_HANDLE (-1)  /* no such user or preview handle */
#define QE_CAMERA (-2)  /* no camera answers at that address */
#define QE_ARG    (-3)  /* a type, transform or size the call does not take */
#define QE_FILE   (-4)  /* the file could not be written */
#define QE_STATE  (-5)  /* nothing to end, already recording, or no free handle */
#define QE_LOST   (-6)  /* the preview's user was logged out: the connection is gone */

/* The structs as ElvaTor marshals them. */
typedef struct { uint32_t CameraIp; } DiscoverCameraResp2;
typedef struct { const char *CameraAddr; } QuarerenLoginInfo;
typedef struct { int DataWidth, DataHeight, VideoWidth, VideoHeight; } CameraBasicInfo;
typedef struct { void *Head, *Temp, *Bmp, *H264; } DataFrame;
typedef void (*QuarerenPreviewCallback)(int errorCode, DataFrame *dataFrame, void *customData);
typedef struct {
    int DataType;
    void *CustomData;
    QuarerenPreviewCallback CustomCallback;
    unsigned long Hwnd;
    int OutputWidth, OutputHeight;
} QuarerenPreviewInfo;
typedef struct { int Type; } Ctl;
typedef struct { int Width, Height, ShieldFlags, LMOFlags; } MeasureTemplateHead;

/* The stand-in's own frame header, at DataFrame.Head. */
typedef struct { int Width, Height; unsigned Index; float MinTemp, MaxTemp; } FrameHead;

typedef struct {
    int used;
    uint32_t ip;
    unsigned char template[TEMPLATE_SIZE];
} User;

typedef struct {
    pthread_t thread;
    pthread_mutex_t lock;
    pthread_cond_t cond;
    int stop, lost, reported, orphan;
    int in_callback;            /* 1 in a frame callback, 2 in the error callback */
    int user, slot, type, transform, width, height;
    uint32_t ip;
    QuarerenPreviewCallback callback;
    void *custom;
    unsigned long window;
    int mp4_fd;
    pid_t mp4_pid;
    FILE *stream;
} Preview;

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static User g_users[MAX_USERS];
static Preview *g_previews[MAX_PREVIEWS];
/* A preview handle's buffers outlive the preview, since frames queued to a UI may still read them. */
static float g_temp[MAX_PREVIEWS][SENSOR_W * SENSOR_H];
static uint32_t g_bmp[MAX_PREVIEWS][SENSOR_W * SENSOR_H];
static FrameHead g_head[MAX_PREVIEWS];

/* The cameras' addresses, in network byte order; returns how many. */
static int list_cameras(uint32_t *ips, int max)
{
    const char *env = getenv("QUAREREN_CAMERAS");
    char *list = strdup(env ? env : "127.0.0.1");
    int count = 0;
    for (char *save, *tok = strtok_r(list, ", ", &save); tok && count < max; tok = strtok_r(NULL, ", ", &save)) {
        struct in_addr addr;
        if (inet_pton(AF_INET, tok, &addr) == 1) ips[count++] = addr.s_addr;
    }
    free(list);
    return count;
}

static int camera_at(const char *text, uint32_t *ip)
{
    uint32_t ips[MAX_CAMERAS];
    struct in_addr addr;
    if (!text || inet_pton(AF_INET, text, &addr) != 1) return 0;
    int count = list_cameras(ips, MAX_CAMERAS);
    for (int i = 0; i < count; i++) {
        if (ips[i] == addr.s_addr) { *ip = addr.s_addr; return 1; }
    }
    return 0;
}

static double now(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

/* The temperature the camera at ip sees at sensor pixel (x, y) at time t. */
static float scene(uint32_t ip, double t, int x, int y)
{
    double a = t + (ip >> 24) * 0.7;
    double cx = SENSOR_W / 2 + SENSOR_W / 4 * cos(a), cy = SENSOR_H / 2 + SENSOR_H / 4 * sin(a);
    double d2 = (x - cx) * (x - cx) + (y - cy) * (y - cy);
    return (float)(20 + 10.0 * y / SENSOR_H + 40 * exp(-d2 / (2 * 24 * 24)));
}

/*
 * Renders the scene at width x height, turned by transform (0 none, 1 clockwise 90, 2
 * anticlockwise 90): temperatures into temp, where not NULL, and a Bgr32 picture into bmp, in
 * colour for temperature or grey for video.
 */
static void render(uint32_t ip, int transform, int video, int width, int height, float *temp, uint32_t *bmp, FrameHead *head)
{
    double t = now();
    float lo = 1e9f, hi = -1e9f;
    for (int oy = 0; oy < height; oy++) {
        for (int ox = 0; ox < width; ox++) {
            int x = ox, y = oy;
            if (transform == 1) { x = oy; y = SENSOR_H - 1 - ox; }
            if (transform == 2) { x = SENSOR_W - 1 - oy; y = ox; }
            float v = scene(ip, t, x, y);
            double n = (v - 20) / 50;
            int r, g, b;
            if (video) {
                r = g = b = (int)(fmin(fmax(n, 0), 1) * 255);
            } else {
                r = (int)(fmin(fmax(n * 3, 0), 1) * 255);
                g = (int)(fmin(fmax(n * 3 - 1, 0), 1) * 255);
                b = (int)(fmin(fmax(n * 3 - 2, 0), 1) * 255);
            }
            bmp[oy * width + ox] = 0xff000000u | (uint32_t)r << 16 | (uint32_t)g << 8 | (uint32_t)b;
            if (temp) temp[oy * width + ox] = v;
            if (v < lo) lo = v;
            if (v > hi) hi = v;
        }
    }
    if (head) {
        head->Width = width;
        head->Height = height;
        head->Index++;
        head->MinTemp = lo;
        head->MaxTemp = hi;
    }
}

/* The file name with '\' turned into '/', its folder created; free it after use. */
static char *native_path(const char *name)
{
    char *path = strdup(name);
    for (char *c = path; *c; c++) {
        if (*c == '\\') *c = '/';
    }
    for (char *c = path + 1; *c; c++) {
        if (*c == '/') { *c = 0; mkdir(path, 0777); *c = '/'; }
    }
    return path;
}

static void write_all(int fd, const void *data, size_t size)
{
    const char *p = data;
    while (size > 0) {
        ssize_t n = write(fd, p, size);
        if (n <= 0) return;
        p += n;
        size -= n;
    }
}

/* Ends the .mp4 recording: ffmpeg finishes the file once its input closes. */
static void end_mp4(Preview *p)
{
    close(p->mp4_fd);
    waitpid(p->mp4_pid, NULL, 0);
    p->mp4_fd = -1;
}

static void end_stream(Preview *p)
{
    fclose(p->stream);
    p->stream = NULL;
}

static __thread Display *t_display;
static int (*g_next_xerror)(Display *, XErrorEvent *);

/* A preview's window may be gone at any time: errors on the preview's own connection are ignored. */
static int on_xerror(Display *display, XErrorEvent *event)
{
    if (display == t_display || !g_next_xerror) return 0;
    return g_next_xerror(display, event);
}

static void set_xerror(void)
{
    g_next_xerror = XSetErrorHandler(on_xerror);
}

/* Draws the preview's picture into its window, scaled to the window's size. */
static void draw(Preview *p, GC gc, uint32_t **scaled)
{
    XWindowAttributes wa;
    if (!XGetWindowAttributes(t_display, p->window, &wa) || wa.width < 1 || wa.height < 1 || wa.depth < 24) return;
    *scaled = realloc(*scaled, (size_t)wa.width * wa.height * 4);
    const uint32_t *bmp = g_bmp[p->slot];
    for (int y = 0; y < wa.height; y++) {
        for (int x = 0; x < wa.width; x++) {
            (*scaled)[y * wa.width + x] = bmp[(y * p->height / wa.height) * p->width + x * p->width / wa.width];
        }
    }
    XImage *image = XCreateImage(t_display, wa.visual, wa.depth, ZPixmap, 0, (char *)*scaled, wa.width, wa.height, 32, wa.width * 4);
    if (!image) return;
    XPutImage(t_display, p->window, gc, image, 0, 0, 0, 0, wa.width, wa.height);
    image->data = NULL;
    XDestroyImage(image);
    XFlush(t_display);
}

static void free_preview(Preview *p)
{
    pthread_mutex_destroy(&p->lock);
    pthread_cond_destroy(&p->cond);
    free(p);
}

/*
 * The preview thread. Its lock is never held during a callback: StopPreview, called on a UI
 * thread, waits for a frame callback to return, but never for the error callback, which may wait
 * on that UI thread.
 */
static void *preview_main(void *arg)
{
    Preview *p = arg;
    sigset_t pipe_signal;
    sigemptyset(&pipe_signal);
    sigaddset(&pipe_signal, SIGPIPE);
    pthread_sigmask(SIG_BLOCK, &pipe_signal, NULL);

    GC gc = NULL;
    uint32_t *scaled = NULL;
    if (p->window && (t_display = XOpenDisplay(NULL))) {
        static pthread_once_t once = PTHREAD_ONCE_INIT;
        pthread_once(&once, set_xerror);
        XGCValues values = { .subwindow_mode = IncludeInferiors };
        gc = XCreateGC(t_display, p->window, GCSubwindowMode, &values);
    }

    DataFrame frame = { 0 }, none = { 0 };
    frame.Bmp = g_bmp[p->slot];
    if (p->type == 2) {
        frame.Temp = g_temp[p->slot];
        frame.Head = &g_head[p->slot];
    }
    struct timespec next;
    clock_gettime(CLOCK_MONOTONIC, &next);
    pthread_mutex_lock(&p->lock);
    while (!p->stop) {
        if (p->lost && !p->reported) {
            p->reported = 1;
            p->in_callback = 2;
            pthread_mutex_unlock(&p->lock);
            if (p->callback) p->callback(QE_LOST, &none, p->custom);
            pthread_mutex_lock(&p->lock);
            p->in_callback = 0;
        } else if (!p->lost) {
            render(p->ip, p->transform, p->type == 3, p->width, p->height, frame.Temp, frame.Bmp, frame.Head);
            size_t pixels = (size_t)p->width * p->height;
            if (p->mp4_fd >= 0) write_all(p->mp4_fd, frame.Bmp, pixels * 4);
            if (p->stream) fwrite(frame.Temp, sizeof(float), pixels, p->stream);
            if (t_display) draw(p, gc, &scaled);
            if (p->callback) {
                p->in_callback = 1;
                pthread_mutex_unlock(&p->lock);
                p->callback(0, &frame, p->custom);
                pthread_mutex_lock(&p->lock);
                p->in_callback = 0;
                pthread_cond_broadcast(&p->cond);
            }
        }
        next.tv_nsec += FRAME_NS;
        if (next.tv_nsec >= 1000000000L) { next.tv_sec++; next.tv_nsec -= 1000000000L; }
        if (!p->stop) pthread_cond_timedwait(&p->cond, &p->lock, &next);
    }
    int orphan = p->orphan;
    pthread_mutex_unlock(&p->lock);

    if (t_display) {
        XFreeGC(t_display, gc);
        XCloseDisplay(t_display);
        t_display = NULL;
    }
    free(scaled);
    if (orphan) free_preview(p);
    return NULL;
}

/* Stops a preview already taken out of g_previews, and closes its recordings. */
static void stop_preview(Preview *p)
{
    pthread_mutex_lock(&p->lock);
    p->stop = 1;
    if (p->mp4_fd >= 0) end_mp4(p);
    if (p->stream) end_stream(p);
    pthread_cond_broadcast(&p->cond);
    while (p->in_callback == 1) pthread_cond_wait(&p->cond, &p->lock);
    pthread_t thread = p->thread;
    if (p->in_callback == 2) {
        /* The thread frees the preview once its error callback returns. */
        p->orphan = 1;
        pthread_mutex_unlock(&p->lock);
        pthread_detach(thread);
        return;
    }
    pthread_mutex_unlock(&p->lock);
    pthread_join(thread, NULL);
    free_preview(p);
}

static int valid_user(int user)
{
    return user >= 0 && user < MAX_USERS && g_users[user].used;
}

/* The preview behind a handle, or NULL; call with g_lock held. */
static Preview *preview_at(int preview)
{
    return preview >= 0 && preview < MAX_PREVIEWS ? g_previews[preview] : NULL;
}

/* The preview behind a handle, locked, with g_lock held: unlock both after use. */
static Preview *lock_preview(int preview)
{
    pthread_mutex_lock(&g_lock);
    Preview *p = preview_at(preview);
    if (p) pthread_mutex_lock(&p->lock);
    else pthread_mutex_unlock(&g_lock);
    return p;
}

static void unlock_preview(Preview *p)
{
    pthread_mutex_unlock(&p->lock);
    pthread_mutex_unlock(&g_lock);
}

static int start_preview(int user, QuarerenPreviewInfo *info, int transform)
{
    if (info->DataType != 2 && info->DataType != 3) return QE_ARG;
    if (transform < 0 || transform > 2) return QE_ARG;
    pthread_mutex_lock(&g_lock);
    int slot = 0;
    while (slot < MAX_PREVIEWS && g_previews[slot]) slot++;
    int ret = !valid_user(user) ? QE_HANDLE : slot == MAX_PREVIEWS ? QE_STATE : slot;
    if (ret >= 0) {
        Preview *p = calloc(1, sizeof(Preview));
        p->user = user;
        p->slot = slot;
        p->type = info->DataType;
        p->transform = transform;
        p->width = transform ? SENSOR_H : SENSOR_W;
        p->height = transform ? SENSOR_W : SENSOR_H;
        p->ip = g_users[user].ip;
        p->callback = info->CustomCallback;
        p->custom = info->CustomData;
        p->window = info->Hwnd;
        p->mp4_fd = -1;
        pthread_mutex_init(&p->lock, NULL);
        pthread_condattr_t attr;
        pthread_condattr_init(&attr);
        pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
        pthread_cond_init(&p->cond, &attr);
        pthread_condattr_destroy(&attr);
        g_previews[slot] = p;
        info->OutputWidth = p->width;
        info->OutputHeight = p->height;
        pthread_create(&p->thread, NULL, preview_main, p);
    }
    pthread_mutex_unlock(&g_lock);
    return ret;
}

EXPORT int Quareren_InitSDK(void)
{
    return 0;
}

EXPORT int Quareren_StopPreview(int preview)
{
    pthread_mutex_lock(&g_lock);
    Preview *p = preview_at(preview);
    if (p) g_previews[preview] = NULL;
    pthread_mutex_unlock(&g_lock);
    if (!p) return QE_HANDLE;
    stop_preview(p);
    return 0;
}

EXPORT int Quareren_FreeSDK(void)
{
    for (int i = 0; i < MAX_PREVIEWS; i++) Quareren_StopPreview(i);
    pthread_mutex_lock(&g_lock);
    memset(g_users, 0, sizeof g_users);
    pthread_mutex_unlock(&g_lock);
    return 0;
}

/* The cameras answer at once, so no more of timeout is waited. */
EXPORT int Quareren_DiscoverCameras2(int timeout, DiscoverCameraResp2 *resps, int maxCount)
{
    uint32_t ips[MAX_CAMERAS];
    int count = list_cameras(ips, maxCount < MAX_CAMERAS ? maxCount : MAX_CAMERAS);
    for (int i = 0; i < count; i++) resps[i].CameraIp = ips[i];
    return count;
}

EXPORT int Quareren_Login(QuarerenLoginInfo *loginInfo, CameraBasicInfo *cameraBasicInfo)
{
    uint32_t ip;
    if (!camera_at(loginInfo->CameraAddr, &ip)) return QE_CAMERA;
    pthread_mutex_lock(&g_lock);
    int user = 0;
    while (user < MAX_USERS && g_users[user].used) user++;
    if (user < MAX_USERS) {
        memset(&g_users[user], 0, sizeof(User));
        g_users[user].used = 1;
        g_users[user].ip = ip;
        cameraBasicInfo->DataWidth = cameraBasicInfo->VideoWidth = SENSOR_W;
        cameraBasicInfo->DataHeight = cameraBasicInfo->VideoHeight = SENSOR_H;
    }
    pthread_mutex_unlock(&g_lock);
    return user < MAX_USERS ? user : QE_STATE;
}

/* A preview of the user still running reports QE_LOST once and sends no more frames. */
EXPORT int Quareren_Logout(int user)
{
    pthread_mutex_lock(&g_lock);
    int ret = valid_user(user) ? 0 : QE_HANDLE;
    if (ret == 0) {
        g_users[user].used = 0;
        for (int i = 0; i < MAX_PREVIEWS; i++) {
            Preview *p = g_previews[i];
            if (!p || p->user != user || p->lost) continue;
            pthread_mutex_lock(&p->lock);
            p->lost = 1;
            pthread_cond_broadcast(&p->cond);
            pthread_mutex_unlock(&p->lock);
        }
    }
    pthread_mutex_unlock(&g_lock);
    return ret;
}

EXPORT int Quareren_StartPreview(int user, QuarerenPreviewInfo *previewInfo)
{
    return start_preview(user, previewInfo, 0);
}

EXPORT int Quareren_StartPreviewTempTransform(int user, QuarerenPreviewInfo *previewInfo, int transformType)
{
    if (previewInfo->DataType != 2) return QE_ARG;
    return start_preview(user, previewInfo, transformType);
}

/* fileType 1: a JPEG of what the camera sees now. */
EXPORT int Quareren_SaveFrame(int user, const char *fileName, int fileType)
{
    if (fileType != 1) return QE_ARG;
    pthread_mutex_lock(&g_lock);
    int ret = valid_user(user) ? 0 : QE_HANDLE;
    uint32_t ip = ret == 0 ? g_users[user].ip : 0;
    pthread_mutex_unlock(&g_lock);
    if (ret < 0) return ret;

    static uint32_t bmp[SENSOR_W * SENSOR_H];
    static unsigned char rgb[SENSOR_W * SENSOR_H * 3];
    static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
    pthread_mutex_lock(&lock);
    render(ip, 0, 0, SENSOR_W, SENSOR_H, NULL, bmp, NULL);
    for (int i = 0; i < SENSOR_W * SENSOR_H; i++) {
        rgb[i * 3] = bmp[i] >> 16;
        rgb[i * 3 + 1] = bmp[i] >> 8;
        rgb[i * 3 + 2] = bmp[i];
    }
    char *path = native_path(fileName);
    ret = stbi_write_jpg(path, SENSOR_W, SENSOR_H, 3, rgb, 90) ? 0 : QE_FILE;
    free(path);
    pthread_mutex_unlock(&lock);
    return ret;
}

static int begin_mp4(Preview *p, const char *path)
{
    int fds[2];
    if (pipe2(fds, O_CLOEXEC) != 0) return QE_FILE;
    char size[32];
    snprintf(size, sizeof size, "%dx%d", p->width, p->height);
    char *argv[] = { "ffmpeg", "-loglevel", "error", "-y", "-f", "rawvideo", "-pixel_format", "bgr0",
                     "-video_size", size, "-framerate", "25", "-i", "pipe:0", "-pix_fmt", "yuv420p",
                     (char *)path, NULL };
    posix_spawn_file_actions_t actions;
    posix_spawn_file_actions_init(&actions);
    posix_spawn_file_actions_adddup2(&actions, fds[0], 0);
    int failed = posix_spawnp(&p->mp4_pid, "ffmpeg", &actions, NULL, argv, environ);
    posix_spawn_file_actions_destroy(&actions);
    close(fds[0]);
    if (failed) {
        close(fds[1]);
        return QE_FILE;
    }
    p->mp4_fd = fds[1];
    return 0;
}

static int begin_stream(Preview *p, const char *path)
{
    if (p->type != 2) return QE_ARG;
    if (!(p->stream = fopen(path, "wbe"))) return QE_FILE;
    int32_t size[2] = { p->width, p->height };
    fwrite(size, sizeof size, 1, p->stream);
    return 0;
}

/* fileType 3: an .mp4 of the pictures; 2: a .stream of the temperatures. */
EXPORT int Quareren_BeginSave(int preview, const char *fileName, int fileType)
{
    if (fileType != 2 && fileType != 3) return QE_ARG;
    Preview *p = lock_preview(preview);
    if (!p) return QE_HANDLE;
    int ret = QE_STATE;
    if (fileType == 3 ? p->mp4_fd < 0 : !p->stream) {
        char *path = native_path(fileName);
        ret = fileType == 3 ? begin_mp4(p, path) : begin_stream(p, path);
        free(path);
    }
    unlock_preview(p);
    return ret;
}

EXPORT int Quareren_EndSave(int preview, int fileType)
{
    Preview *p = lock_preview(preview);
    if (!p) return QE_HANDLE;
    int ret = QE_STATE;
    if (fileType == 3 && p->mp4_fd >= 0) {
        end_mp4(p);
        ret = 0;
    }
    if (fileType == 2 && p->stream) {
        end_stream(p);
        ret = 0;
    }
    unlock_preview(p);
    return ret;
}

/* targetType 0: a measure template in the camera's data size, kept for the camera. */
EXPORT int Quareren_UploadMem(int user, int targetType, const void *data, int length)
{
    if (targetType != 0 || length != TEMPLATE_SIZE || !data) return QE_ARG;
    const MeasureTemplateHead *head = data;
    if (head->Width != SENSOR_W || head->Height != SENSOR_H) return QE_ARG;
    pthread_mutex_lock(&g_lock);
    int ret = valid_user(user) ? 0 : QE_HANDLE;
    if (ret == 0) memcpy(g_users[user].template, data, TEMPLATE_SIZE);
    pthread_mutex_unlock(&g_lock);
    return ret;
}

/* Type 0, manual FFC, is the one control the cameras take. */
EXPORT int Quareren_SendControl(int user, Ctl *ctl)
{
    pthread_mutex_lock(&g_lock);
    int ret = !valid_user(user) ? QE_HANDLE : ctl->Type != 0 ? QE_ARG : 0;
    pthread_mutex_unlock(&g_lock);
    return ret;
}
